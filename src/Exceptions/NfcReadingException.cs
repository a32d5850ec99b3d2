/*
 * Serializable NfcException subtype with a message-only constructor, so a catch of NfcException
 * also catches it.
 */
using System;

namespace SelviTor.Exceptions
{
    [Serializable]
    public class NfcReadingException : NfcException
    {
        public NfcReadingException(string message) : base(message)
        {
        }
    }
}
