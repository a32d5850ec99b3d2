/*
 * Serializable NfcException subtype with a message-only constructor, so a catch of NfcException
 * also catches it.
 */
using System;

namespace SelviTor.Exceptions
{
    [Serializable]
    public class NfcWritingException : NfcException
    {
        public NfcWritingException(string message) : base(message)
        {
        }
    }
}
