/*
 * Runs one background thread per reader that polls the UID every 100 ms and raises read, removal
 * and error events. Reads and writes of byte ranges become whole-page commands of the backend
 * subclass. Every tag exchange, polls and WriteTag alike, takes the shared Sync lock. Handlers
 * therefore run inside it: a handler may call WriteTag because the lock is reentrant, but polling
 * of every reader of this instance waits meanwhile. The chip type is found by probing sizes from
 * largest down. The monitor dictionary has a lock of its own, and Dispose stops all threads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using NLog;
using SelviTor.Exceptions;
using SelviTor.Model;
using SelviTor.Types;

namespace SelviTor
{
    /// <summary>
    /// Monitoring, reading and writing shared by the backends, which supply the readers and the
    /// commands on 4-byte pages below, throwing an NfcException when refused.
    /// </summary>
    public abstract class NfcApi : INfcApi
    {
        protected static readonly Logger Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Serialises tag access across all readers of this instance. Subclasses also take it in
        /// Dispose so the backend is not closed in the middle of a command.
        /// </summary>
        protected readonly object Sync = new();
        private readonly ReaderConfig _config;
        private readonly ApiType _apiType;
        private readonly TagType[] _tagTypes;
        /// <summary>
        /// Maps a reader name to the token that stops its thread. An entry lives from
        /// StartMonitoring until StopMonitoring removes it, which keeps a second thread from
        /// starting for the same name.
        /// </summary>
        private readonly Dictionary<string, CancellationTokenSource> _monitors = new();

        protected NfcApi(ReaderConfig config, ApiType apiType, TagType[] tagTypes)
        {
            _config = config;
            _apiType = apiType;
            // Types without a size cannot be probed and are dropped. Largest comes first because a
            // bigger chip also answers on the last page of every smaller type. Only the first
            // readable last page identifies the chip: probing 540 bytes reads page 134, which a
            // 180-byte chip lacks.
            _tagTypes = tagTypes.Where(type => type.Size > 0).OrderByDescending(type => type.Size).ToArray();
        }

        public event INfcApi.OnTagReadHandler OnTagRead;
        public event INfcApi.OnTagRemovedHandler OnTagRemoved;
        public event INfcApi.OnErrorWhileTagReadingHandler OnErrorWhileTagReading;
        public event INfcApi.OnErrorWhileTagWritingHandler OnErrorWhileTagWriting;

        public abstract List<NfcDevice> GetReaders(bool nanoOnline = false);

        /// <summary>
        /// Null when no tag is on the device.
        /// </summary>
        protected abstract byte[] ReadUid(NfcDevice device);
        /// <summary>
        /// The result may be longer than length (UfrApi always gives 4 bytes), and callers slice
        /// it. CanRead depends on a failure surfacing as NfcReadingException.
        /// </summary>
        protected abstract byte[] ReadPage(NfcDevice device, int page, int length);
        protected abstract void WritePage(NfcDevice device, int page, byte[] data);
        protected abstract void Authenticate(NfcDevice device, byte[] password);

        public bool StartMonitoring(List<NfcDevice> devices)
        {
            // The password is checked before any thread starts, so a bad config fails at once
            // rather than as one reading error per tag. A null AuthPw fails too, since
            // null?.Length is not 4.
            if (_config.AuthAccess && _config.AuthPw?.Length != 4)
            {
                throw new MalformedDataException("AuthPw must be 4 bytes");
            }
            // A list with any reader of the other backend is refused as a whole, and nothing
            // starts.
            if (devices.Count == 0 || devices.Any(device => device.ReaderType.ApiType != _apiType))
            {
                return false;
            }
            lock (_monitors)
            {
                // Where is evaluated lazily per item, so a name already monitored, or repeated
                // later in the same list, never gets a second thread.
                foreach (var device in devices.Where(device => !_monitors.ContainsKey(device.ReaderName)))
                {
                    var stop = _monitors[device.ReaderName] = new CancellationTokenSource();
                    new Thread(() => Monitor(device, stop.Token)) { IsBackground = true }.Start();
                }
            }
            return true;
        }

        public bool StopMonitoring()
        {
            lock (_monitors)
            {
                // The keys are copied first because the overload removes entries while looping.
                // Taking the lock again inside is fine, since it is reentrant.
                return StopMonitoring(_monitors.Keys.ToList());
            }
        }

        public bool StopMonitoring(List<NfcDevice> devices)
        {
            return StopMonitoring(devices.Select(device => device.ReaderName).ToList());
        }

        private bool StopMonitoring(List<string> readerNames)
        {
            // True when at least one of the names was monitored. Names without a monitor are
            // ignored.
            var stopped = false;
            lock (_monitors)
            {
                foreach (var readerName in readerNames)
                {
                    if (_monitors.Remove(readerName, out var stop))
                    {
                        // Cancelling only signals and does not wait. The thread ends within 100 ms
                        // at WaitOne, or at the check after Sync if it was waiting for that lock.
                        stop.Cancel();
                        stopped = true;
                    }
                }
            }
            return stopped;
        }

        public virtual void Dispose()
        {
            StopMonitoring();
        }

        /// <summary>
        /// A tag that failed to read is tried again once taken off.
        /// </summary>
        private void Monitor(NfcDevice device, CancellationToken stop)
        {
            byte[] present = null;
            Tag tag = null;
            // WaitOne returns true once cancelled, so each pass first sleeps up to 100 ms and the
            // loop ends on stop.
            while (!stop.WaitHandle.WaitOne(100))
            {
                lock (Sync)
                {
                    // Checked again after taking Sync, since Dispose may have cancelled and begun
                    // closing the backend while this thread waited.
                    if (stop.IsCancellationRequested)
                    {
                        return;
                    }
                    var uid = ReadUid(device);
                    // present is set before ReadTag, so an unchanged UID is skipped even when its
                    // read failed. That is how a failed tag waits until it is taken off.
                    if (uid != null && present != null && uid.SequenceEqual(present))
                    {
                        continue;
                    }
                    // The UID changed or vanished. A removal is raised only for a successfully
                    // read tag and carries that same object. Swapping one tag directly for another
                    // gives removed, then read, in one pass.
                    if (tag != null)
                    {
                        OnTagRemoved?.Invoke(this, new INfcApi.NfcApiEventArgs(device, tag));
                    }
                    present = uid;
                    tag = null;
                    if (uid == null)
                    {
                        continue;
                    }
                    try
                    {
                        tag = ReadTag(device, uid);
                    }
                    catch (NfcException e)
                    {
                        Log.Error(e, "Reading the tag on {0} failed", device.ReaderName);
                        // No tag is passed because none was built.
                        OnErrorWhileTagReading?.Invoke(this, new INfcApi.NfcApiEventArgs(device, null));
                        continue;
                    }
                    OnTagRead?.Invoke(this, new INfcApi.NfcApiEventArgs(device, tag));
                }
            }
        }

        private Tag ReadTag(NfcDevice device, byte[] uid)
        {
            if (_config.AuthAccess)
            {
                Authenticate(device, _config.AuthPw);
            }
            // The probed page holds the type's last 4 bytes: Size 540 gives page 134. CanRead
            // turns only NfcReadingException into false, so other failures propagate.
            var tagType = _tagTypes.FirstOrDefault(type => CanRead(device, type.Size / 4 - 1))
                ?? throw new TagUnknownException($"No known chip on {device.ReaderName}");
            // NONE and any other mode leave the payload null.
            var tag = new NfcTag(tagType, _config.ReadMode switch
            {
                ReadMode.FULL => ReadBytes(device, 0, tagType.Size),
                ReadMode.DATA => ReadBytes(device, tagType.UserDataStartIndex, tagType.UserDataSize),
                ReadMode.LIMITED => ReadBytes(device, tagType.UserDataStartIndex, _config.ReadLength),
                _ => null
            });
            if (_config.ReadUid)
            {
                tag.Uid = Convert.ToHexString(uid);
                // A UID of 4 bytes is single and 7 is double. Any other length, 10 included,
                // counts as triple.
                tag.UidType = uid.Length switch { 4 => UidType.SINGLE, 7 => UidType.DOUBLE, _ => UidType.TRIPLE };
            }
            if (_config.ReadConfig)
            {
                // The end index is exclusive: the length read is end minus start.
                tag.ConfigData = ReadBytes(device, tagType.ConfigDataStartIndex, tagType.ConfigDataEndIndex - tagType.ConfigDataStartIndex);
            }
            // Bytes 10 and 11 are the two page-2 bytes that WriteTag sets with writeLockTag. Any
            // non-zero bit marks the tag locked, and they are read whatever ReadMode says.
            tag.IsLocked = ReadBytes(device, 10, 2).Any(lockByte => lockByte != 0);
            return tag;
        }

        private bool CanRead(NfcDevice device, int page)
        {
            try
            {
                ReadPage(device, page, 4);
                return true;
            }
            catch (NfcReadingException)
            {
                return false;
            }
        }

        private byte[] ReadBytes(NfcDevice device, int start, int length)
        {
            var bytes = new List<byte>();
            // Reads whole pages from start's page until the buffer covers the offset within that
            // page plus length, then trims. For start 18 and length 6, the offset is 2, so pages
            // from 4 on are read until 8 bytes are held, and bytes 2 to 7 are returned. Each call
            // advances by bytes held divided by 4, so a reader answering 16 bytes steps 4 pages. A
            // length of 0 reads nothing.
            while (length > 0 && bytes.Count < start % 4 + length)
            {
                bytes.AddRange(ReadPage(device, start / 4 + bytes.Count / 4, device.MaxReadSize()));
            }
            return bytes.Skip(start % 4).Take(length).ToArray();
        }

        public bool WriteTag(NfcDevice device, Tag tag, bool writeLockTag = false,
            bool overrideTag = true, bool writePayload = true,
            bool writeCC = false, bool writeConfiguration = false, bool authWrite = false)
        {
            var tagType = tag.TagType;
            // A null payload passes here and Write then writes nothing. The check is outside the
            // try, so an oversized payload throws instead of returning false.
            if (tag.Payload?.Length > tagType.UserDataSize)
            {
                throw new MalformedDataException($"The payload is longer than the user data of {tagType.ChipName}");
            }
            lock (Sync)
            {
                try
                {
                    if (authWrite)
                    {
                        Authenticate(device, _config.AuthPw);
                    }
                    // 0x03 followed by a non-zero byte is an NDEF TLV with a length, such as 03
                    // 01. 03 00, or any other start, counts as free to overwrite.
                    if (!overrideTag && ReadBytes(device, tagType.UserDataStartIndex, 2) is [0x03, not 0x00])
                    {
                        throw new NfcWritingException("The tag holds an NDEF message already");
                    }
                    // The CC's third byte is NdefDataSize in 8-byte units: 144 bytes gives 0x12.
                    // Locking comes last among the steps because set lock bits make pages
                    // read-only, which would refuse the writes before it.
                    if (writeCC)
                    {
                        WritePage(device, 3, new byte[] { 0xE1, 0x10, (byte)(tagType.NdefDataSize / 8), 0x00 });
                    }
                    if (writePayload)
                    {
                        Write(device, tag, WriteMode.DATA);
                    }
                    if (writeConfiguration)
                    {
                        Write(device, tag, WriteMode.CONFIG);
                    }
                    if (writeLockTag)
                    {
                        WritePage(device, 2, new byte[] { 0x00, 0x00, 0xFF, 0xFF });
                    }
                    return true;
                }
                catch (NfcException e)
                {
                    Log.Error(e, "Writing the tag on {0} failed", device.ReaderName);
                    // The event carries the tag that was to be written.
                    OnErrorWhileTagWriting?.Invoke(this, new INfcApi.NfcApiEventArgs(device, tag));
                    return false;
                }
            }
        }

        private void Write(NfcDevice device, Tag tag, WriteMode mode)
        {
            var start = mode == WriteMode.DATA ? tag.TagType.UserDataStartIndex : tag.TagType.ConfigDataStartIndex;
            // Config data exists only on NfcTag. Other Tag kinds, like a null payload, write
            // nothing.
            var data = (mode == WriteMode.DATA ? tag.Payload : (tag as NfcTag)?.ConfigData) ?? Array.Empty<byte>();
            for (var offset = 0; offset < data.Length; offset += 4)
            {
                var page = new byte[4];
                // The last partial page is padded with zeros. A payload of 03 01 00 writes 03 01
                // 00 00, overwriting the whole page.
                Array.Copy(data, offset, page, 0, Math.Min(4, data.Length - offset));
                // Pages are addressed as (start + offset) / 4, so data lands at the page boundary
                // at or below start.
                WritePage(device, (start + offset) / 4, page);
            }
        }
    }
}
