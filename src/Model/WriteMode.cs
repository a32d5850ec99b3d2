/*
 * Two write targets, DATA and CONFIG.
 */
namespace SelviTor.Model
{
    public enum WriteMode
    {
        DATA,
        CONFIG,
    }
}
