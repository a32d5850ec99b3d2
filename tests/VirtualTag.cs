/*
 * VirtualTag writes a tag image to a temporary file and runs a Python script that serves it on a
 * port until disposed. Events queues an INfcApi's tag events from its first reader so tests can
 * take them in order. Tests in this assembly run one at a time.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using SelviTor.Model;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SelviTor.Tests
{
    internal sealed class VirtualTag : IDisposable
    {
        private readonly Process _process;

        public VirtualTag(int port, byte[] image)
        {
            // The initializer assigns Image before the constructor body runs, so the path already
            // exists here.
            File.WriteAllBytes(Image, image);
            _process = Process.Start("python3", $"{AppContext.BaseDirectory}../../../../stubs/virtual_tag.py {port} {Image}");
        }

        public string Image { get; } = Path.GetTempFileName();

        // UID 04 11 22 33 44 55 66, CC, AUTH0 FF, password FF FF FF FF, PACK 12 34.
        public static byte[] Ntag(int size)
        {
            var image = new byte[size];
            new byte[] { 0x04, 0x11, 0x22, 0xBF, 0x33, 0x44, 0x55, 0x66, 0x44, 0, 0, 0, 0xE1, 0x10, 0x12 }.CopyTo(image, 0);
            // The 11-byte trailer starts at size minus 13, which leaves the final two bytes zero.
            new byte[] { 0xFF, 0, 0, 0, 0, 0xFF, 0xFF, 0xFF, 0xFF, 0x12, 0x34 }.CopyTo(image, size - 13);
            return image;
        }

        public void Dispose()
        {
            // The script is stopped and waited on before its image file is deleted.
            _process.Kill();
            _process.WaitForExit();
            File.Delete(Image);
        }
    }

    // Monitors the API's first reader.
    internal sealed class Events
    {
        private readonly BlockingCollection<(string Kind, Tag Tag)> _events = new();

        public Events(INfcApi api)
        {
            api.OnTagRead += (sender, e) => _events.Add(("read", e.Tag));
            api.OnTagRemoved += (sender, e) => _events.Add(("removed", e.Tag));
            api.OnErrorWhileTagReading += (sender, e) => _events.Add(("reading error", e.Tag));
            api.OnErrorWhileTagWriting += (sender, e) => _events.Add(("writing error", e.Tag));
            // The handlers are attached before monitoring starts, so early events are not missed.
            Device = api.GetReaders()[0];
            Assert.True(api.StartMonitoring(new List<NfcDevice> { Device }));
        }

        public NfcDevice Device { get; }

        public Tag Next(string kind)
        {
            // Waits up to ten seconds, then fails if the oldest queued event is of a different
            // kind.
            Assert.True(_events.TryTake(out var next, 10000), $"No {kind}");
            Assert.Equal(kind, next.Kind);
            return next.Tag;
        }
    }
}
