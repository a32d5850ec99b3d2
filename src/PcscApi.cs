/*
 * PC/SC backend that keeps the service's readers whose identified type belongs to PC/SC and drives
 * tags with commands built by NfcDevice. One IsoReader per reader name opens on first use and is
 * reused, so the card session, and with it PWD_AUTH, lasts across polls. Any PC/SC failure
 * discards that connection, and the next command reconnects. Only status 90 00 succeeds; anything
 * else becomes a reading or writing exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PCSC;
using PCSC.Iso7816;
using SelviTor.Exceptions;
using SelviTor.Model;
using SelviTor.Types;

namespace SelviTor
{
    /// <summary>
    /// The PC/SC backend. A connection stays open while its tag is there, so that PWD_AUTH holds.
    /// </summary>
    public class PcscApi : NfcApi
    {
        private readonly Dictionary<string, IsoReader> _readers = new();
        private ISCardContext _context;

        public PcscApi(ReaderConfig config) : base(config, ApiType.PCSC, TagType.AllSupportedTagTypes_PCSC())
        {
        }

        public override List<NfcDevice> GetReaders(bool nanoOnline = false)
        {
            try
            {
                // The context is made once and kept until Dispose. GetReaders must run before
                // monitoring, because Transmit connects through _context.
                _context ??= ContextFactory.Instance.Establish(SCardScope.System);
                return _context.GetReaders().Select(name => new NfcDevice(name, ReaderType.IdentifyReader(name)))
                    .Where(device => device.ReaderType.ApiType == ApiType.PCSC).ToList();
            }
            catch (PCSCException e)
            {
                throw new NfcDeviceException($"No PC/SC service: {e.Message}");
            }
        }

        protected override byte[] ReadUid(NfcDevice device)
        {
            try
            {
                // A refused or failed UID command, no tag present included, counts as no tag.
                return Transmit(device, NfcDevice.ReadUidApdu);
            }
            catch (NfcReadingException)
            {
                return null;
            }
        }

        protected override byte[] ReadPage(NfcDevice device, int page, int length)
        {
            return Transmit(device, reader => NfcDevice.ReadByteBlockApdu(reader, null, (ushort)page, length));
        }

        protected override void WritePage(NfcDevice device, int page, byte[] data)
        {
            Transmit(device, reader => NfcDevice.UpdateByteBlockApdu(reader, data, (ushort)page), true);
        }

        protected override void Authenticate(NfcDevice device, byte[] password)
        {
            // The prefix D4 42 1B plus a 4-byte password makes the same 7-byte payload the uFR
            // stub sends.
            Transmit(device, reader => NfcDevice.AuthenticateApdu(reader, new byte[] { 0xD4, 0x42, 0x1B }.Concat(password).ToArray()));
        }

        public override void Dispose()
        {
            base.Dispose();
            // Runs after base.Dispose cancelled the monitors. Their check after taking Sync keeps
            // them from reopening a reader once this block has cleared the cache.
            lock (Sync)
            {
                foreach (var reader in _readers.Values)
                {
                    reader.Dispose();
                }
                _readers.Clear();
                _context?.Dispose();
                _context = null;
            }
        }

        private byte[] Transmit(NfcDevice device, Func<IsoReader, CommandApdu> apdu, bool writing = false)
        {
            string error;
            try
            {
                if (!_readers.TryGetValue(device.ReaderName, out var reader))
                {
                    reader = _readers[device.ReaderName] = new IsoReader(_context, device.ReaderName, SCardShareMode.Shared, SCardProtocol.Any);
                }
                var response = reader.Transmit(apdu(reader));
                if (response.SW1 == 0x90 && response.SW2 == 0x00)
                {
                    return response.GetData();
                }
                error = $"{device.ReaderName} answered {response.SW1:X2} {response.SW2:X2}";
            }
            catch (PCSCException e)
            {
                // After a PC/SC error such as a removed tag, the cached connection is disposed, so
                // the next poll opens a fresh one.
                _readers.Remove(device.ReaderName, out var reader);
                reader?.Dispose();
                error = e.Message;
            }
            throw writing ? new NfcWritingException(error) : new NfcReadingException(error);
        }
    }
}
