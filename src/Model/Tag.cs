/*
 * Base tag model with a shared class logger and a TagType that subclasses may override.
 */
using SelviTor.Types;
using NLog;

namespace SelviTor.Model
{
    public class Tag
    {
        protected static readonly Logger Log = LogManager.GetCurrentClassLogger();
        
        protected TagType tagType;
        protected byte[] payload;
        protected bool isLocked;


        public string Uid { get; set; }
        public UidType UidType { get; set; }
        public bool IsLocked { get; set; }

        /// <summary>
        /// Returns the protected payload field, which only subclasses can assign; callers get the
        /// array itself.
        /// </summary>
        public byte[] Payload => payload;

        public virtual TagType TagType { get; set; }

    }
}
