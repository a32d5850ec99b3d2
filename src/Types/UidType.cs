namespace SelviTor.Types
{
    public enum UidType
    {
        SINGLE, // 4 Byte sized UID
        DOUBLE, // 7 Byte sized UID
        TRIPLE, // 10 Byte sized UID
    }
}
