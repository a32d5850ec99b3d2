/*
 * Runs both backends side by side with a default reader config. Each backend gets console handlers
 * for its events, has its readers listed and monitored, and the process then stays alive for the
 * given seconds or until Enter. The text after "write" sits in one shared field and goes out as a
 * UTF-8 payload to the first tag read by either backend. The field is then empty.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using SelviTor.Exceptions;
using SelviTor.Model;

namespace SelviTor.Example
{
    /// <summary>
    /// Usage: dotnet run --project example -- [SECONDS] [online] [write TEXT]
    /// </summary>
    public static class Program
    {
        private static string _text;

        public static void Main(string[] args)
        {
            var write = Array.IndexOf(args, "write");
            _text = write >= 0 ? args[write + 1] : null;
            using var pcsc = new PcscApi(new ReaderConfig());
            using var ufr = new UfrApi(new ReaderConfig());
            Watch(pcsc, false);
            Watch(ufr, args.Contains("online"));
            // Only the first argument is tried as seconds. When it is "online" or "write", or
            // there are no arguments, the program waits for a line on stdin instead.
            if (int.TryParse(args.FirstOrDefault(), out var seconds))
            {
                Thread.Sleep(seconds * 1000);
            }
            else
            {
                Console.ReadLine();
            }
        }

        private static void Watch(INfcApi api, bool nanoOnline)
        {
            api.OnTagRead += (sender, e) =>
            {
                var tag = e.Tag;
                Console.WriteLine($"Tag on {e.Device.ReaderName}: {tag.Uid} {tag.UidType} {tag.TagType.ChipName} locked: {tag.IsLocked} {Convert.ToHexString(tag.Payload ?? [])}");
                // Exchange takes the text and clears it in one atomic step. Handlers of both
                // backends, and of every reader, run on separate monitor threads, so only the
                // first tag read writes the text.
                if (Interlocked.Exchange(ref _text, null) is { } text)
                {
                    Console.WriteLine($"Written: {api.WriteTag(e.Device, new NfcTag(tag.TagType, Encoding.UTF8.GetBytes(text)))}");
                }
            };
            api.OnTagRemoved += (sender, e) => Console.WriteLine($"Tag removed from {e.Device.ReaderName}");
            api.OnErrorWhileTagReading += (sender, e) => Console.WriteLine($"Reading error on {e.Device.ReaderName}");
            api.OnErrorWhileTagWriting += (sender, e) => Console.WriteLine($"Writing error on {e.Device.ReaderName}");
            try
            {
                var readers = api.GetReaders(nanoOnline);
                readers.ForEach(reader => Console.WriteLine($"Reader: {reader.ReaderName} ({reader.ReaderType.Label})"));
                api.StartMonitoring(readers);
            }
            catch (NfcDeviceException e)
            {
                Console.WriteLine(e.Message);
            }
        }
    }
}
