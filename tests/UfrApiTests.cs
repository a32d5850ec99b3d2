/*
 * Tests UfrApi's reader listing, and a password-authenticated read and write against a tag image
 * served by VirtualTag.
 */
using System.IO;
using SelviTor.Model;
using SelviTor.Types;
using Xunit;

namespace SelviTor.Tests
{
    public class UfrApiTests
    {
        [Theory]
        [InlineData(false, "d-logic-nano")]
        [InlineData(true, "d-logic-nano-online")]
        public void ListsTheOpenedReader(bool nanoOnline, string shortname)
        {
            using var api = new UfrApi(new ReaderConfig());
            var reader = Assert.Single(api.GetReaders(nanoOnline));

            // One tuple comparison checks the shortname, that the reader name equals the type's
            // full name, and that the serial has eight characters.
            Assert.Equal((shortname, reader.ReaderType.Fullname, 8), (reader.ReaderType.Shortname, reader.ReaderName, reader.SerialNb.Length));
        }

        [Fact]
        public void ReadsAndWritesAPasswordProtectedTag()
        {
            var image = VirtualTag.Ntag(180);
            // With size 180 the trailer block starts at 167, so these lines change its first two
            // bytes, and the copy below sets bytes 172 to 175 to the AuthPw password.
            image[167] = 0x04;
            image[168] = 0x80;
            new byte[] { 1, 2, 3, 4 }.CopyTo(image, 172);
            using var tag = new VirtualTag(35965, image);
            using var api = new UfrApi(new ReaderConfig { AuthAccess = true, AuthPw = new byte[] { 1, 2, 3, 4 } });
            var events = new Events(api);
            var read = events.Next("read");

            Assert.Equal(("04112233445566", TagType.NTag213, false), (read.Uid, read.TagType, read.IsLocked));
            Assert.Equal(image, read.Payload);
            Assert.True(api.WriteTag(events.Device, new NfcTag(TagType.NTag213, new byte[] { 0x68, 0x69 })));
            // The two payload bytes land at offsets 16 to 19 of the image file, padded with zeros
            // to four bytes.
            Assert.Equal(new byte[] { 0x68, 0x69, 0x00, 0x00 }, File.ReadAllBytes(tag.Image)[16..20]);
        }
    }
}
