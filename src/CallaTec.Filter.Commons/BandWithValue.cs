/*
 * Carries a pair of sent and received length counts and round-trips them through ISerializable by
 * key name, so the constructor's read order need not match the write order.
 */
using System;
using System.Runtime.Serialization;

namespace CallaTec.Filter.Commons
{
    [Serializable]
    public class BandWithValue : ISerializable
    {
        public BandWithValue()
        {

        }
        public int ReceivedLen { get; set; }

        public int SentLen { get; set; }

        /// <summary>
        /// Both keys must be present, or GetInt32 throws for the missing one.
        /// </summary>
        public BandWithValue(SerializationInfo info, StreamingContext context)
        {
            SentLen = info.GetInt32("SentLen");
            ReceivedLen = info.GetInt32("ReceivedLen");  
           
        }
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("ReceivedLen", ReceivedLen);
            info.AddValue("SentLen", SentLen);
            
        }
    }
}
