/*
 * Kinds of NDEF content: URL, text, vCard, MIME or UNKNOWN.
 */
namespace SelviTor.Types
{
    public enum NdefContentType
    {
        URL,
        TEXT,
        VCARD,
        MIME,
        UNKNOWN
    }
}
