/*
 * Exercises PcscApi end to end against VirtualTag images served on port 35963, with Events waiting
 * for the API's events. The cases cover the reader list and what each ReadMode puts in the
 * payload, alongside UID, lock and config data. They also check that an unprobeable size or a
 * wrong password gives a reading error, and that writing sets CC, payload, config and lock bytes.
 * After that, the tests check that an override, a write to the locked tag and an oversized payload
 * are refused.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SelviTor.Exceptions;
using SelviTor.Model;
using SelviTor.Types;
using Xunit;

namespace SelviTor.Tests
{
    public class PcscApiTests
    {
        [Fact]
        public void ListsTheVirtualReaders()
        {
            using var api = new PcscApi(new ReaderConfig());
            var readers = api.GetReaders();

            Assert.Equal(new[] { "ACS ACR122U PICC Interface 00 00", "ACS ACR122U PICC Interface 00 01" }, readers.Select(reader => reader.ReaderName));
            Assert.All(readers, reader => Assert.Same(ReaderType.Acr122, reader.ReaderType));
        }

        [Theory]
        [InlineData(ReadMode.FULL, 0, 540)]
        [InlineData(ReadMode.DATA, 16, 504)]
        [InlineData(ReadMode.LIMITED, 16, 6)]
        [InlineData(ReadMode.NONE, 0, -1, 924)]
        public void ReadsTheTagAsTheReadModeSaysAndRemovesItWhenTakenOff(ReadMode readMode, int start, int length, int size = 540)
        {
            var image = VirtualTag.Ntag(size);
            // Byte 11 is a lock byte, so the tag reads as locked. Byte 520 is the first after the
            // 504 user-data bytes from 16, so it shows under FULL but must not under DATA.
            image[11] = 0x01;
            image[520] = 0x42;
            var tag = new VirtualTag(35963, image);
            // The password is taken from the image's own bytes, so authentication passes.
            // ReadConfig makes the last 16 bytes the expected config.
            using var api = new PcscApi(new ReaderConfig { ReadMode = readMode, ReadLength = 6, ReadConfig = true, AuthAccess = true, AuthPw = image[^8..^4] });
            var events = new Events(api);
            var read = events.Next("read");

            // A 7-byte UID gives DOUBLE.
            Assert.Equal(("04112233445566", UidType.DOUBLE, size == 540 ? TagType.NTag215 : TagType.NTag216, true), (read.Uid, read.UidType, read.TagType, read.IsLocked));
            Assert.Equal(length < 0 ? null : image.Skip(start).Take(length), read.Payload);
            Assert.Equal(image[^16..], ((NfcTag)read).ConfigData);
            tag.Dispose();
            // The removal carries the very object that was read.
            Assert.Same(read, events.Next("removed"));
            Assert.True(api.StopMonitoring(new List<NfcDevice> { events.Device }));
            // Nothing is left to stop, so the second call is false.
            Assert.False(api.StopMonitoring());
        }

        [Theory]
        [InlineData(60, null)]
        [InlineData(180, new byte[] { 1, 2, 3, 4 })]
        public void AnUnknownChipOrAWrongPasswordIsAReadingError(int size, byte[] password)
        {
            using var tag = new VirtualTag(35963, VirtualTag.Ntag(size));
            using var api = new PcscApi(new ReaderConfig { AuthAccess = password != null, AuthPw = password });

            Assert.Null(new Events(api).Next("reading error"));
        }

        [Fact]
        public void WritesTheTagThenRefusesToOverrideItsNdefMessageOrToWriteItLocked()
        {
            var image = VirtualTag.Ntag(180);
            // The CC size byte is cleared so the check below proves writeCC set it.
            image[14] = 0x00;
            using var tag = new VirtualTag(35963, image);
            using var api = new PcscApi(new ReaderConfig());
            var events = new Events(api);
            var config = image[164..180];
            // One config byte is changed so the comparison proves the config was written.
            config[5] = 0x05;
            var written = new NfcTag(events.Next("read").TagType, new byte[] { 0x03, 0x01, 0x00 }) { ConfigData = config };

            Assert.True(api.WriteTag(events.Device, written, writeLockTag: true, writeCC: true, writeConfiguration: true));
            image = File.ReadAllBytes(tag.Image);
            // Bytes 10 to 11 are the lock FF FF, 12 to 15 the CC E1 10 12 00, and 16 to 19 the
            // payload 03 01 00 padded with 00.
            Assert.Equal(new byte[] { 0xFF, 0xFF, 0xE1, 0x10, 0x12, 0x00, 0x03, 0x01, 0x00, 0x00 }, image[10..20]);
            Assert.Equal(config, image[164..180]);
            // User data now starts 03 01, so a write without override is refused.
            Assert.False(api.WriteTag(events.Device, written, overrideTag: false));
            Assert.Same(written, events.Next("writing error"));
            // Once locked, a plain write fails and leaves the image byte for byte unchanged.
            Assert.False(api.WriteTag(events.Device, new NfcTag(TagType.NTag213, new byte[] { 0x01 })));
            Assert.Equal(image, File.ReadAllBytes(tag.Image));
            // 145 bytes exceed the NTag213 user data, so WriteTag throws before sending any
            // command.
            Assert.Throws<MalformedDataException>(() => api.WriteTag(events.Device, new NfcTag(TagType.NTag213, new byte[145])));
        }
    }
}
