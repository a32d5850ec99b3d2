using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using PCSC;
using PCSC.Iso7816;
using SelviTor.Model;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SelviTor.Tests
{
    /// <summary>
    /// A stubs/virtual_tag.py process laid on a reader's tag port for one test, with its own image.
    /// </summary>
    internal sealed class VirtualTag : IDisposable
    {
        public const string PcscReader = "ACS ACR122U PICC Interface 00 00";
        public const int PcscPort = 35963;
        public static readonly byte[] Uid = { 0x04, 0x11, 0x22, 0x33, 0x44, 0x55, 0x66 };

        private readonly Process _process;

        public VirtualTag(int port, byte[] image)
        {
            if (image == null)
            {
                File.Delete(Image);
            }
            else
            {
                File.WriteAllBytes(Image, image);
            }
            var script = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(script, "stubs", "virtual_tag.py")))
            {
                script = Path.GetDirectoryName(script);
            }
            _process = Process.Start("python3", $"{Path.Combine(script, "stubs", "virtual_tag.py")} {port} {Image}");
        }

        public string Image { get; } = Path.GetTempFileName();

        /// <summary>
        /// A new NTAG21x image of the given size: UID 04 11 22 33 44 55 66, CC, an empty NDEF
        /// message, AUTH0 FF and password FF FF FF FF.
        /// </summary>
        public static byte[] Ntag(int size)
        {
            var image = new byte[size];
            new byte[] { 0x04, 0x11, 0x22, 0xBF, 0x33, 0x44, 0x55, 0x66, 0x44 }.CopyTo(image, 0);
            new byte[] { 0xE1, 0x10, 0x12, 0x00, 0x03, 0x00, 0xFE }.CopyTo(image, 12);
            image[size - 13] = 0xFF;
            new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0x12, 0x34 }.CopyTo(image, size - 8);
            return image;
        }

        /// <summary>
        /// Connects to the PC/SC reader once this tag answers on it, not a tag taken off before.
        /// </summary>
        public static IsoReader Connect(ISCardContext context)
        {
            for (var attempt = 0; ; attempt++)
            {
                IsoReader reader = null;
                try
                {
                    reader = new IsoReader(context, PcscReader, SCardShareMode.Shared, SCardProtocol.Any);
                    reader.Transmit(NfcDevice.ReadUidApdu(reader));
                    return reader;
                }
                catch (PCSCException) when (attempt < 100)
                {
                    reader?.Dispose();
                    Thread.Sleep(100);
                }
            }
        }

        public void Dispose()
        {
            _process.Kill();
            _process.WaitForExit();
            File.Delete(Image);
        }
    }
}
