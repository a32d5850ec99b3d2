using System.IO;
using PCSC;
using PCSC.Iso7816;
using SelviTor.Model;
using SelviTor.Types;
using Xunit;

namespace SelviTor.Tests
{
    public class PcscStubTests
    {
        [Theory]
        [InlineData("ACS ACR122U PICC Interface 00 00", "acr122")]
        [InlineData("ACS ACR1252 Dual Reader PICC 00 00", "acr1252")]
        [InlineData("ACS ACR1581 1S Dual Reader PICC 00 00", "acr1581")]
        [InlineData("ACS ACR1581 1S Dual Reader ICC 00 00", "ICC")]
        [InlineData("SpringCard springcard-ccid-0 Contactless", "springcard-ccid-0")]
        [InlineData("SpringCard Prox'N'Roll Contactless", "springcard")]
        [InlineData("Identiv uTrust SAM 00 00", "sam")]
        [InlineData("Some PC/SC NFC Reader", "SC")]
        [InlineData("Gemalto Card Reader", "unknown")]
        public void IdentifyReaderTakesTheFirstMatchingModel(string readerName, string shortname)
        {
            Assert.Equal(shortname, ReaderType.IdentifyReader(readerName).Shortname);
        }

        [Fact]
        public void ApdusReadTheUidAndReadAndUpdatePages()
        {
            using var tag = new VirtualTag(VirtualTag.PcscPort, null);
            using var context = ContextFactory.Instance.Establish(SCardScope.System);
            using var reader = VirtualTag.Connect(context);
            var image = File.ReadAllBytes(tag.Image);

            var uid = reader.Transmit(NfcDevice.ReadUidApdu(reader));
            Assert.Equal(new byte[] { image[0], image[1], image[2], image[4], image[5], image[6], image[7] }, uid.GetData());
            Assert.Equal(0x04, uid.GetData()[0]);

            var cc = reader.Transmit(NfcDevice.ReadByteBlockApdu(reader, null, 3, 8));
            Assert.Equal(new byte[] { 0xE1, 0x10, 0x12, 0x00, 0x03, 0x00, 0xFE, 0x00 }, cc.GetData());
            Assert.Equal((0x90, 0x00), (cc.SW1, cc.SW2));

            var update = reader.Transmit(NfcDevice.UpdateByteBlockApdu(reader, new byte[] { 1, 2, 3, 4 }, 5));
            Assert.Equal((0x90, 0x00), (update.SW1, update.SW2));
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, reader.Transmit(NfcDevice.ReadByteBlockApdu(reader, null, 5, 4)).GetData());
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, File.ReadAllBytes(tag.Image)[20..24]);
        }

        [Fact]
        public void AuthenticateApduAnswersThePackOnlyForThePassword()
        {
            using var tag = new VirtualTag(VirtualTag.PcscPort, VirtualTag.Ntag(180));
            using var context = ContextFactory.Instance.Establish(SCardScope.System);
            using var reader = VirtualTag.Connect(context);

            var right = reader.Transmit(NfcDevice.AuthenticateApdu(reader, new byte[] { 0xD4, 0x42, 0x1B, 0xFF, 0xFF, 0xFF, 0xFF }));
            Assert.Equal(new byte[] { 0xD5, 0x43, 0x00, 0x12, 0x34 }, right.GetData());
            var wrong = reader.Transmit(NfcDevice.AuthenticateApdu(reader, new byte[] { 0xD4, 0x42, 0x1B, 1, 2, 3, 4 }));
            Assert.Equal((0x63, 0x00), (wrong.SW1, wrong.SW2));
        }
    }
}
