// Stand-in for the pcsc-sharp package (namespace PCSC), which no registry here serves: only the
// members that SelviTor calls, handed on to the machine's PC/SC service through libpcsclite.
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace PCSC
{
    [Flags]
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
    /// A non-zero PC/SC result code, kept in HResult.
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

        private sealed class SCardContext : ISCardContext
        {
            private const long NoReadersAvailable = 0x8010002E;

            public SCardContext(nint handle)
            {
                Handle = handle;
            }

            public nint Handle { get; }

            public string[] GetReaders()
            {
                nint length = 0;
                var result = Native.SCardListReaders(Handle, null, null, ref length);
                if (result == NoReadersAvailable)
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
    }

    /// <summary>
    /// pcsc-lite on 64-bit Linux: DWORD and LONG, so handles and lengths, are 8 bytes.
    /// </summary>
    internal static class Native
    {
        private const string Library = "libpcsclite.so.1";

        [DllImport(Library)]
        public static extern nint SCardEstablishContext(nint scope, nint reserved1, nint reserved2, out nint context);

        [DllImport(Library)]
        public static extern nint SCardReleaseContext(nint context);

        [DllImport(Library)]
        public static extern nint SCardListReaders(nint context, string groups, byte[] readers, ref nint length);

        [DllImport(Library)]
        public static extern nint SCardConnect(nint context, string reader, nint shareMode, nint protocols, out nint card, out nint activeProtocol);

        [DllImport(Library)]
        public static extern nint SCardDisconnect(nint card, nint disposition);

        [DllImport(Library)]
        public static extern nint SCardTransmit(nint card, nint[] sendPci, byte[] send, nint sendLength, nint receivePci, byte[] receive, ref nint receiveLength);
    }
}
