// Stand-in for the pcsc-sharp package (namespaces PCSC, PCSC.Iso7816), which no registry here serves:
// only the members that SelviTor calls, handed on to the PC/SC service through libpcsclite, whose
// DWORD and LONG, so handles and lengths, are 8 bytes on 64-bit Linux.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace PCSC
{
    public enum SCardProtocol
    {
        T0 = 1,
        T1 = 2,
        Any = 3
    }

    public enum SCardShareMode
    {
        Shared = 2
    }

    public enum SCardScope
    {
        System = 2
    }

    /// <summary>
    /// Every failed call here throws this one class, with the bare result code in its message.
    /// pcsc-sharp instead throws PCSCException subclasses per error, with a described message.
    /// PcscApi catches the base class, so either way reaches the same handler.
    /// </summary>
    public class PCSCException : Exception
    {
        public PCSCException(nint result) : base($"PC/SC error 0x{result:X8}")
        {
            HResult = (int)result;
        }

        internal static void Check(nint result)
        {
            if (result != 0)
            {
                throw new PCSCException(result);
            }
        }
    }

    public interface ISCardContext : IDisposable
    {
        nint Handle { get; }
        string[] GetReaders();
    }

    public class ContextFactory
    {
        public static ContextFactory Instance { get; } = new();

        public ISCardContext Establish(SCardScope scope)
        {
            PCSCException.Check(Native.SCardEstablishContext((nint)scope, 0, 0, out var handle));
            return new SCardContext(handle);
        }
    }

    internal sealed class SCardContext(nint handle) : ISCardContext
    {
        public nint Handle => handle;

        public string[] GetReaders()
        {
            nint length = 0;
            var result = Native.SCardListReaders(Handle, null, null, ref length);
            if (result == 0x8010002E) // SCARD_E_NO_READERS_AVAILABLE
            {
                return Array.Empty<string>();
            }
            PCSCException.Check(result);
            var names = new byte[length];
            PCSCException.Check(Native.SCardListReaders(Handle, null, names, ref length));
            return Encoding.UTF8.GetString(names).Split('\0', StringSplitOptions.RemoveEmptyEntries);
        }

        public void Dispose()
        {
            Native.SCardReleaseContext(Handle);
        }
    }

    internal static class Native
    {
        [DllImport("libpcsclite.so.1")]
        public static extern nint SCardEstablishContext(nint scope, nint reserved1, nint reserved2, out nint context);

        [DllImport("libpcsclite.so.1")]
        public static extern nint SCardReleaseContext(nint context);

        [DllImport("libpcsclite.so.1")]
        public static extern nint SCardListReaders(nint context, string groups, byte[] readers, ref nint length);

        [DllImport("libpcsclite.so.1")]
        public static extern nint SCardConnect(nint context, string reader, nint shareMode, nint protocols, out nint card, out nint activeProtocol);

        [DllImport("libpcsclite.so.1")]
        public static extern nint SCardDisconnect(nint card, nint disposition);

        [DllImport("libpcsclite.so.1")]
        public static extern nint SCardTransmit(nint card, nint[] sendPci, byte[] send, nint sendLength, nint receivePci, byte[] receive, ref nint receiveLength);
    }
}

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

#pragma warning disable CS9113 // a short APDU is the same for both protocols
    public class CommandApdu(IsoCase isoCase, SCardProtocol protocol)
    {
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
            if (isoCase != IsoCase.Case2Short)
            {
                apdu.Add((byte)Data.Length);
                apdu.AddRange(Data);
            }
            if (isoCase != IsoCase.Case3Short)
            {
                apdu.Add((byte)Le);
            }
            return apdu.ToArray();
        }
    }

    public class Response(byte[] bytes)
    {
        public byte SW1 => bytes[^2];
        public byte SW2 => bytes[^1];

        public byte[] GetData()
        {
            return bytes[..^2];
        }
    }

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
            Native.SCardDisconnect(_card, 0); // SCARD_LEAVE_CARD
        }
    }
}
