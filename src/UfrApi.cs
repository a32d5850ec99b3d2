/*
 * uFR backend driving a reader through uFCoder's global, static state, so the device argument goes
 * unused by the commands. Authenticate only stores the password, and every later page read or
 * write passes it in the password mode. A failed UID poll clears it, so a new tag is read without
 * a password until Authenticate runs again.
 */
using System.Collections.Generic;
using System.Text;
using SelviTor.Exceptions;
using SelviTor.Model;
using SelviTor.Types;
using uFR;

namespace SelviTor
{
    /// <summary>
    /// The uFR backend: the password goes with each page read and written until the tag is taken off.
    /// </summary>
    public class UfrApi : NfcApi
    {
        private byte[] _password;

        public UfrApi(ReaderConfig config) : base(config, ApiType.UFR, TagType.AllSupportedTagTypes_UFR())
        {
        }

        public override List<NfcDevice> GetReaders(bool nanoOnline = false)
        {
            var serial = new byte[8];
            // nanoOnline opens with type code 3, which the switch below maps to the Nano Online.
            // Otherwise the plain open is used.
            var opened = nanoOnline ? uFCoder.ReaderOpenEx(3, "", 0, "") : uFCoder.ReaderOpen();
            uFCoder.GetReaderType(out var code);
            uFCoder.GetReaderSerialDescription(serial);
            var readerType = code switch
            {
                1 => ReaderType.DLogicUfrClassic,
                2 => ReaderType.DLogicUfrNano,
                3 => ReaderType.DLogicUfrNanoOnline,
                4 => ReaderType.DLogicUfrXl,
                _ => null
            };
            // At most one device comes back. A failed open or an unknown type code yields an empty
            // list, not an error. The serial is all 8 bytes ASCII-decoded, any zero bytes
            // included.
            return opened != DL_STATUS.UFR_OK || readerType == null ? new List<NfcDevice>()
                : new List<NfcDevice> { new(readerType.Fullname, readerType) { SerialNb = Encoding.ASCII.GetString(serial) } };
        }

        protected override byte[] ReadUid(NfcDevice device)
        {
            var uid = new byte[10];
            if (uFCoder.GetCardIdEx(out _, uid, out var uidSize) == DL_STATUS.UFR_OK)
            {
                // The reader's uidSize trims the 10-byte buffer, giving 7 bytes for a double UID.
                return uid[..uidSize];
            }
            // Any failed poll is taken as the tag being gone, and the password is dropped.
            _password = null;
            return null;
        }

        protected override byte[] ReadPage(NfcDevice device, int page, int length)
        {
            // Always 4 bytes, whatever length asks. ReadBytes copes by stepping one page per call.
            var data = new byte[4];
            var status = uFCoder.BlockRead_PK(data, (byte)page, AuthMode(), _password);
            return status == DL_STATUS.UFR_OK ? data : throw new NfcReadingException($"Reading page {page}: {status}");
        }

        protected override void WritePage(NfcDevice device, int page, byte[] data)
        {
            var status = uFCoder.BlockWrite_PK(data, (byte)page, AuthMode(), _password);
            if (status != DL_STATUS.UFR_OK)
            {
                throw new NfcWritingException($"Writing page {page}: {status}");
            }
        }

        protected override void Authenticate(NfcDevice device, byte[] password)
        {
            _password = password;
        }

        public override void Dispose()
        {
            base.Dispose();
            lock (Sync)
            {
                // Closed under Sync after the monitors were cancelled, so no poll runs against a
                // closed reader.
                uFCoder.ReaderClose();
            }
        }

        private byte AuthMode()
        {
            return _password == null ? uFCoder.T2T_NO_PWD_AUTH : uFCoder.T2T_WITH_PWD_AUTH;
        }
    }
}
