/*
 * Carries one blocked word with its id and whole-word flag, written and read under the keys ID,
 * Word and MatchWholeWord. Both methods must use the same keys.
 */
using System;
using System.Runtime.Serialization;

namespace CallaTec.Filter.SocketMessages
{
    [Serializable]
    public class BlockedWordMessage : ISerializable
    {
        public int ID { get; set; }
        public string Word { get; set; }
        public bool MatchWholeWord { get; set; }

        public BlockedWordMessage()
        {

        }

        public BlockedWordMessage(SerializationInfo info, StreamingContext context)
        {
            this.ID = info.GetInt32("ID");
            // A null Word is stored and read back as null, so consumers must allow for it.
            this.Word = info.GetString("Word");
            this.MatchWholeWord = info.GetBoolean("MatchWholeWord");
        }

        public void GetObjectData(SerializationInfo info,StreamingContext context)
        {
            info.AddValue("ID", this.ID);
            info.AddValue("Word", this.Word);
            info.AddValue("MatchWholeWord", this.MatchWholeWord);
        }
    }
}
