/*
 * Two modes, PUSH and PULL; ReaderConfig starts in PUSH.
 */
namespace SelviTor.Model
{
    public enum ApiMode
    {
        PUSH,
        PULL
    }
}
