/*
 * Reports blocked content with a URL, an allowed flag, the BlockedWordMessage list involved and a
 * second URL string, FindedURL. Each is stored under a key equal to its property name.
 */
using System;
using System.Runtime.Serialization;

namespace CallaTec.Filter.SocketMessages
{
    [Serializable]
    public class ContentBlocked : ISerializable
    {
        public string FindedURL { get; set; }
        public System.Collections.Generic.List<BlockedWordMessage> BlockedWords { get; set; }
        public string Url { get; set; }
        public bool Allowed { get; set; }

        #region ISerializable Members
        public ContentBlocked()
        {

        }

        public ContentBlocked(SerializationInfo info, StreamingContext context)
        {
            Url = info.GetString("Url");
            Allowed = info.GetBoolean("Allowed");
            // Each BlockedWordMessage in the list is rebuilt through its own serialization
            // constructor. A null list comes back as null.
            BlockedWords = (System.Collections.Generic.List<BlockedWordMessage>)info.GetValue("BlockedWords", typeof(System.Collections.Generic.List<BlockedWordMessage>));
            FindedURL = info.GetString("FindedURL");
        }


        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("BlockedWords", BlockedWords);
            info.AddValue("Url", Url);
            info.AddValue("Allowed", Allowed);
            info.AddValue("FindedURL", FindedURL);
        }
        #endregion
    }
}
