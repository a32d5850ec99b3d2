/*
 * Four read scopes; ReaderConfig uses FULL unless set otherwise.
 */
namespace SelviTor.Model
{
    public enum ReadMode
    {
        FULL,
        DATA,
        LIMITED,
        NONE,
    }
}
