/*
 * Which API drives a ReaderType; NONE marks the unknown and filtered entries.
 */
namespace SelviTor.Types
{
    public enum ApiType
    {
        NONE,
        PCSC,
        UFR
    }
}
