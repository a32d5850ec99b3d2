/*
 * Serializable exception with a message-only constructor, deriving straight from Exception rather
 * than from NfcException.
 */
using System;

namespace SelviTor.Exceptions
{
    [Serializable]
    public class MalformedDataException : Exception
    {
        public MalformedDataException(string message) : base(message)
        {
        }
    }
}
