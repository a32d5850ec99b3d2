using SelviTor.Types;

namespace SelviTor.Model
{
    /// <summary>
    /// A tag made from its chip and payload, with its config area.
    /// </summary>
    public class NfcTag : Tag
    {
        public NfcTag(TagType tagType, byte[] payload)
        {
            this.tagType = tagType;
            this.payload = payload;
        }

        public override TagType TagType
        {
            get => tagType;
            set => tagType = value;
        }

        public byte[] ConfigData { get; set; }
    }
}
