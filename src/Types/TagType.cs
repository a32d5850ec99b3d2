/*
 * Catalogue of tag chips as static singletons, each with byte-level layout figures: total size,
 * user and NDEF capacity, and start and end indexes of the user and config areas. Entries filled
 * with zeros have no layout recorded, and Unknown uses -1 in every field. Two methods list the
 * types supported by the PC/SC and uFR backends.
 */
namespace SelviTor.Types
{
    public sealed class TagType
    {
        private TagType(string chipName, int size, int userDataSize, int ndefDataSize, int userDataStartIndex, int userDataEndIndex, int configDataStartIndex, int configDataEndIndex)
        {
            ChipName = chipName;
            Size = size;
            UserDataSize = userDataSize;
            NdefDataSize = ndefDataSize;
            UserDataStartIndex = userDataStartIndex;
            UserDataEndIndex = userDataEndIndex;
            ConfigDataStartIndex = configDataStartIndex;
            ConfigDataEndIndex = configDataEndIndex;
        }

        public string ChipName { get; }
        public int Size { get; }
        public int UserDataSize { get; }
        public int NdefDataSize { get; }
        public int UserDataStartIndex { get; }
        public int UserDataEndIndex { get; }
        public int ConfigDataStartIndex { get; }
        public int ConfigDataEndIndex { get; }

        /// <summary>
        /// Example: NTAG213 has 180 bytes in all and 144 each of user and NDEF capacity; its user
        /// data runs from index 16 to 156 and its config area from 164 to 180.
        /// </summary>
        public static TagType NTag203 { get; } = new("NTAG203", 168, 144, 144, 16, 99, 99, 99);
        public static TagType NTag213 { get; } = new("NTAG213", 180, 144, 144, 16, 156, 164, 180);
        public static TagType NTag215 { get; } = new("NTAG215", 540, 504, 496, 16, 516, 524, 540);
        public static TagType NTag216 { get; } = new("NTAG216", 924, 888, 872, 16, 900, 908, 924);
        public static TagType NTag413 { get; } = new("NTAG413", 0, 0, 0, 0, 0, 0, 0);
        public static TagType NTag424 { get; } = new("NTAG424", 416, 256, 0, 0, 0, 0, 0);
        public static TagType NTag213TT { get; } = new("NTag213TT", 0, 0, 0, 0, 0, 0, 0);
        public static TagType TagNT3H { get; } = new("NT3H_1101", 0, 0, 0, 0, 0, 0, 0);
        public static TagType Topaz { get; } = new("Topaz", 500, 488, 456, 30, 99, 99, 99);
        public static TagType Ultralight { get; } = new("Ultralight", 80, 48, 48, 16, 99, 99, 99);
        public static TagType UltralightC { get; } = new("Ultralight C", 172, 144, 144, 16, 156, 99, 99);
        public static TagType UltralightEV1 { get; } = new("Ultralight EV1 11", 0, 48, 0, 0, 0, 0, 0);
        public static TagType Desfire { get; } = new("Desfire EV1 1K", 172, 144, 144, 16, 156, 99, 99);
        /// <summary>
        /// Using -1 everywhere keeps Unknown apart from the zero-filled entries.
        /// </summary>
        public static TagType Unknown { get; } = new("Unknown", -1, -1, -1, -1, -1, -1, -1);

        /// <summary>
        /// Eight types; each call returns a new array, so a caller's changes do not affect later
        /// calls.
        /// </summary>
        public static TagType[] AllSupportedTagTypes_PCSC()
        {
            return new[]
            {
                NTag203, NTag213, NTag215, NTag216, Topaz, Ultralight, UltralightC, Desfire
            };
        }

        /// <summary>
        /// The PC/SC list plus UltralightEV1, NTag424 and NTag413, again as a new array per call.
        /// </summary>
        public static TagType[] AllSupportedTagTypes_UFR()
        {
            return new[]
            {
                NTag203, NTag213, NTag215, NTag216, Topaz, Ultralight, UltralightC, UltralightEV1, Desfire, NTag424, NTag413
            };
        }
    }
}
