/*
 * Mutable reader settings whose constructor sets the defaults: push mode, UID read, full read, no
 * config read, no authentication and no fuzzing.
 */
namespace SelviTor.Model
{
    public class ReaderConfig
    {
        public bool ReadUid { get; set; }
        public bool ReadConfig { get; set; }
        public ReadMode ReadMode { get; set; }
        /// <summary>
        /// ReadLength and AuthPw are not set by the constructor, so they start as 0 and null.
        /// </summary>
        public int ReadLength { get; set; }
        public bool AuthAccess { get; set; }
        public byte[] AuthPw { get; set; }
        public bool FuzzingMode { get; set; }
        public ApiMode ApiMode { get; set; }

        public ReaderConfig()
        {
            FuzzingMode = false;
            ApiMode = ApiMode.PUSH;
            ReadUid = true;
            ReadConfig = false;
            ReadMode = ReadMode.FULL;
            AuthAccess = false;
        }
    }
}
