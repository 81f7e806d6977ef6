/*
 * Describes one site's change as a name plus deleted and blocked flags, serialized by key. All
 * three keys are required when reading, so a missing one throws.
 */
using System;
using System.Runtime.Serialization;
using System.Text;

namespace CallaTec.Filter.Commons
{
    [Serializable]
    public class ChangedSite : ISerializable
    {
        public string Site { get; set; }

        public bool Deleted { get; set; }

        public bool Blocked { get; set; }
        public ChangedSite()
        {

        }
        /// <summary>
        /// Deleted and Blocked are independent flags, and nothing stops both from being true at
        /// once.
        /// </summary>
        public ChangedSite(SerializationInfo info, StreamingContext context)
        {
            Site = info.GetString("Site");
            Deleted = info.GetBoolean("Deleted");
            Blocked = info.GetBoolean("Blocked");
        }
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("Site", Site);
            info.AddValue("Deleted", Deleted);
            info.AddValue("Blocked", Blocked);
        }
    }
}
