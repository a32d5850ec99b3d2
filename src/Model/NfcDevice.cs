/*
 * Describes one attached reader by name and ReaderType, and builds the PC/SC command APDUs sent to
 * it, all with class byte 0xFF. Read and update commands split a 16-bit offset into P1 (high byte)
 * and P2 (low byte). MaxReadSize gives how many bytes to request per read, which depends on the
 * reader type.
 */
using System;
using PCSC;
using PCSC.Iso7816;
using SelviTor.Types;

namespace SelviTor.Model
{
    public class NfcDevice
    {
        public NfcDevice(string readerName, ReaderType readerType)
        {
            ReaderName = readerName;
            ReaderType = readerType;
        }

        public string ReaderName { get; }
        public ReaderType ReaderType { get; }

        public string SerialNb { get; set; }

        /// <summary>
        /// Case 2 means no command data and an expected response. Example: offset 300 gives P1 = 1
        /// and P2 = 44, and Le is the requested length as one byte.
        /// </summary>
        public static CommandApdu ReadByteBlockApdu(IsoReader reader, byte[] data, UInt16 offset, int length)
        {
            var apdu = new CommandApdu(IsoCase.Case2Short, reader.ActiveProtocol)
            {
                CLA = 0xFF,
                Instruction = InstructionCode.ReadBinary,
                P1 = (byte)(offset / 256),
                P2 = (byte)(offset % 256),
                Le = (byte)length
            };
            return apdu;
        }

        /// <summary>
        /// Case 4 sends the data bytes and expects a response; Le is fixed at 7.
        /// </summary>
        public static CommandApdu AuthenticateApdu(IsoReader reader, byte[] data)
        {
            var apdu = new CommandApdu(IsoCase.Case4Short, reader.ActiveProtocol)
            {
                CLA = 0xFF,
                INS = 0x00,
                P1 = 0x00,
                P2 = 0x00,
                Le = 0x07,
                Data = data
            };
            return apdu;
        }

        /// <summary>
        /// Case 3 sends the data bytes with no expected response; the offset is split into P1 and
        /// P2 as in ReadByteBlockApdu.
        /// </summary>
        public static CommandApdu UpdateByteBlockApdu(IsoReader reader, byte[] data, UInt16 offset)
        {
            var apdu = new CommandApdu(IsoCase.Case3Short, reader.ActiveProtocol)
            {
                CLA = 0xFF,
                Instruction = InstructionCode.UpdateBinary,
                P1 = (byte)(offset / 256),
                P2 = (byte)(offset % 256),
                Data = data
            };
            return apdu;
        }

        /// <summary>
        /// INS 0xCA with P1 and P2 zero is the PC/SC Get Data request for the card UID, and Le 0
        /// asks for all available bytes.
        /// </summary>
        public static CommandApdu ReadUidApdu(IsoReader reader)
        {
            var apdu = new CommandApdu(IsoCase.Case2Short, reader.ActiveProtocol)
            {
                CLA = 0xFF,
                INS = 0xCA,
                P1 = 0x00,
                P2 = 0x00,
                Le = 0
            };

            return apdu;
        }

        /// <summary>
        /// Types are compared by Shortname, so only a PR533 reader gets 16 bytes; every other type,
        /// including Unknown, gets 4.
        /// </summary>
        public int MaxReadSize()
        {
            if (ReaderType.Shortname.Equals(ReaderType.Pr533.Shortname))
            {
                return 16;
            }

            return 4;
        }
    }
}
