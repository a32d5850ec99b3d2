/*
 * Serializable base class for the NFC exception subtypes, adding nothing beyond a message-only
 * constructor.
 */
using System;

namespace SelviTor.Exceptions
{
    [Serializable]
    public class NfcException : Exception
    {
        public NfcException(string message)
            : base(message)
        {
        }
    }
}
