// Stand-in for D-Logic's uFCoder library, served by no registry here: only the calls SelviTor makes.
// It plays a uFR Nano, or the Nano Online opened with its type, whose tag is stubs/virtual_tag.py on
// localhost port 35965 (Nano Online 35966), sent the same pseudo-APDUs as by the PC/SC reader.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace uFR
{
    public enum DL_STATUS
    {
        UFR_OK = 0,
        UFR_COMMUNICATION_ERROR = 1,
        UFR_NO_CARD = 8,
        UFR_AUTH_ERROR = 10
    }

    public static class uFCoder
    {
        public const byte T2T_NO_PWD_AUTH = 0;
        public const byte T2T_WITH_PWD_AUTH = 1;

        private const uint Nano = 2;
        private const uint NanoOnline = 3;

        private static TcpListener _listener;
        private static NetworkStream _tag;
        private static uint _readerType;

        /// <summary>
        /// Opening never fails here: it only starts a loopback listener and returns UFR_OK. The
        /// uFCoder library reports an error when no reader is attached, so with this stub
        /// GetReaders always yields a device.
        /// </summary>
        public static DL_STATUS ReaderOpen()
        {
            return ReaderOpenEx(Nano, "", 0, "");
        }

        public static DL_STATUS ReaderOpenEx(uint readerType, string portName, uint portInterface, string arg)
        {
            ReaderClose();
            _readerType = readerType == NanoOnline ? NanoOnline : Nano;
            _listener = new TcpListener(IPAddress.Loopback, _readerType == Nano ? 35965 : 35966);
            _listener.Start();
            return DL_STATUS.UFR_OK;
        }

        public static DL_STATUS ReaderClose()
        {
            _tag?.Dispose();
            _listener?.Stop();
            _tag = null;
            _listener = null;
            return DL_STATUS.UFR_OK;
        }

        public static DL_STATUS GetReaderType(out uint readerType)
        {
            readerType = _readerType;
            return DL_STATUS.UFR_OK;
        }

        public static DL_STATUS GetReaderSerialDescription(byte[] description)
        {
            Encoding.ASCII.GetBytes($"UN{_readerType:D6}").CopyTo(description, 0);
            return DL_STATUS.UFR_OK;
        }

        public static DL_STATUS GetCardIdEx(out byte sak, byte[] uid, out byte uidSize)
        {
            var status = Send([0xFF, 0xCA, 0x00, 0x00, 0x00], uid, out var length);
            // The SAK is always 0x00 here, whereas the library reports the tag's own; UfrApi
            // discards it.
            sak = 0x00;
            uidSize = (byte)length;
            return status;
        }

        public static DL_STATUS BlockRead_PK(byte[] data, byte blockAddress, byte authMode, byte[] key)
        {
            return Authenticate(authMode, key) ?? Send([0xFF, 0xB0, 0x00, blockAddress, 0x04], data, out _);
        }

        public static DL_STATUS BlockWrite_PK(byte[] data, byte blockAddress, byte authMode, byte[] key)
        {
            return Authenticate(authMode, key) ?? Send([0xFF, 0xD6, 0x00, blockAddress, 0x04, .. data], null, out _);
        }

        // Null when PWD_AUTH passed or was not asked for.
        private static DL_STATUS? Authenticate(byte authMode, byte[] key)
        {
            if (authMode != T2T_WITH_PWD_AUTH || Send([0xFF, 0x00, 0x00, 0x00, 0x07, 0xD4, 0x42, 0x1B, .. key], null, out _) == DL_STATUS.UFR_OK)
            {
                return null;
            }
            return DL_STATUS.UFR_AUTH_ERROR;
        }

        // One APDU in vpcd's frames.
        private static DL_STATUS Send(byte[] apdu, byte[] data, out int length)
        {
            length = 0;
            if (_tag == null && _listener?.Pending() == true)
            {
                _tag = new NetworkStream(_listener.AcceptSocket(), true);
            }
            if (_tag == null)
            {
                return DL_STATUS.UFR_NO_CARD;
            }
            var answer = new byte[2];
            try
            {
                _tag.Write([(byte)(apdu.Length >> 8), (byte)apdu.Length, .. apdu]);
                _tag.ReadExactly(answer);
                answer = new byte[answer[0] << 8 | answer[1]];
                _tag.ReadExactly(answer);
            }
            catch (IOException)
            {
                _tag.Dispose();
                _tag = null;
                return DL_STATUS.UFR_NO_CARD;
            }
            if (answer is not [.., 0x90, 0x00])
            {
                return DL_STATUS.UFR_COMMUNICATION_ERROR;
            }
            length = answer.Length - 2;
            Array.Copy(answer, data ?? answer, length);
            return DL_STATUS.UFR_OK;
        }
    }
}
