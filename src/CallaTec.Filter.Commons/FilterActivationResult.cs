/*
 * Holds the outcome of a licence activation and serializes it by key: token bytes, user ID, client
 * count, last token check time, try count and an ads flag. An enum lists the possible activation
 * outcomes.
 */
using System;
using System.Runtime.Serialization;

namespace CallaTec.Filter.Commons
{
    [Serializable]
    public class FilterActivationResult : ISerializable
    {
        /// <summary>
        /// Neither GetObjectData nor the serialization constructor touches ActivationResult, so a
        /// deserialized instance holds ProductKeyOrUserName (0).
        /// </summary>
        public LicenceActivationResult ActivationResult { get; set; }

        public byte[] Token { get; set; }

        public int UserID { get; set; }
        public int ClientCount { get; set; }

        public DateTime LastTokenCheckTime { get; set; }

        public int TryCount { get; set; }

        public bool WithAds { get; set; }

        public FilterActivationResult()
        {

        }
        public FilterActivationResult(SerializationInfo info, StreamingContext context)
        {
            UserID = (int)info.GetInt32("UserID");
            Token = (byte[])info.GetValue("Token", typeof(byte[]));
            ClientCount = (int)info.GetInt32("ClientCount");
            LastTokenCheckTime = (DateTime)info.GetDateTime("LastTokenCheckTime");
            TryCount = (int)info.GetInt32("TryCount");
            // WithAds is optional on read: data without the key makes GetBoolean throw, the catch
            // swallows that, and WithAds stays false.
            try
            {
                WithAds = (bool)info.GetBoolean("WithAds");
            }
            catch
            {

            }
        }
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("UserID", UserID);
            info.AddValue("Token", Token);
            info.AddValue("ClientCount", ClientCount);
            info.AddValue("LastTokenCheckTime", LastTokenCheckTime);
            info.AddValue("TryCount", TryCount);

            info.AddValue("WithAds", WithAds);
        }



    }

    /// <summary>
    /// The numbers are set explicitly, so a stored integer keeps its meaning even if the members
    /// are reordered.
    /// </summary>
    public enum LicenceActivationResult
    {
        ProductKeyOrUserName=0,
        ActivationLimitExceeded=1,
        ActivationFound=2,
    }
}
