// Stand-in for the pcsc-sharp package (namespace PCSC.Iso7816), which no registry here serves: only
// the members that SelviTor calls, handed on to the machine's PC/SC service through libpcsclite.
using System;
using System.Collections.Generic;

namespace PCSC.Iso7816
{
    public enum IsoCase
    {
        Case2Short,
        Case3Short,
        Case4Short
    }

    public enum InstructionCode : byte
    {
        ReadBinary = 0xB0,
        UpdateBinary = 0xD6
    }

    /// <summary>
    /// An ISO 7816-4 short command APDU; Instruction is the same byte as INS.
    /// </summary>
    public class CommandApdu
    {
        public CommandApdu(IsoCase isoCase, SCardProtocol protocol)
        {
            Case = isoCase;
        }

        public IsoCase Case { get; }
        public byte CLA { get; set; }
        public byte INS { get; set; }
        public byte P1 { get; set; }
        public byte P2 { get; set; }
        public byte[] Data { get; set; }
        public int Le { get; set; }

        public InstructionCode Instruction
        {
            get => (InstructionCode)INS;
            set => INS = (byte)value;
        }

        public byte[] ToArray()
        {
            var apdu = new List<byte> { CLA, INS, P1, P2 };
            if (Case != IsoCase.Case2Short)
            {
                apdu.Add((byte)Data.Length);
                apdu.AddRange(Data);
            }
            if (Case != IsoCase.Case3Short)
            {
                apdu.Add((byte)Le);
            }
            return apdu.ToArray();
        }
    }

    public class Response
    {
        private readonly byte[] _bytes;

        public Response(byte[] bytes)
        {
            _bytes = bytes;
        }

        public byte SW1 => _bytes[^2];
        public byte SW2 => _bytes[^1];

        public byte[] GetData()
        {
            return _bytes[..^2];
        }
    }

    /// <summary>
    /// A connection to the card on one reader; Dispose leaves the card as it is.
    /// </summary>
    public class IsoReader : IDisposable
    {
        private readonly nint _card;

        public IsoReader(ISCardContext context, string readerName, SCardShareMode mode, SCardProtocol protocol)
        {
            PCSCException.Check(Native.SCardConnect(context.Handle, readerName, (nint)mode, (nint)protocol, out _card, out var active));
            ActiveProtocol = (SCardProtocol)active;
        }

        public SCardProtocol ActiveProtocol { get; }

        public Response Transmit(CommandApdu apdu)
        {
            var send = apdu.ToArray();
            var receive = new byte[258];
            nint length = receive.Length;
            PCSCException.Check(Native.SCardTransmit(_card, new[] { (nint)ActiveProtocol, 16 }, send, send.Length, 0, receive, ref length));
            return new Response(receive[..(int)length]);
        }

        public void Dispose()
        {
            Native.SCardDisconnect(_card, 0);
        }
    }
}
