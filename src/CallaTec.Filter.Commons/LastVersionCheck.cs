/*
 * Answers a version check with the latest version number, an error message and an expired flag,
 * round-tripped through ISerializable by key.
 */
using System;
using System.Runtime.Serialization;
using System.Text;

namespace CallaTec.Filter.Commons
{
    [Serializable]
    public class LastVersionCheck : ISerializable
    {
        public LastVersionCheck()
        {

        }
        public long LastVersion { get; set; }

        public string ErrorMessage { get; set; }

        public bool Expired { get; set; }

        /// <summary>
        /// All three keys are required on read, and an ErrorMessage written as null reads back as
        /// null.
        /// </summary>
        public LastVersionCheck(SerializationInfo info, StreamingContext context)
        {
            ErrorMessage = (string)info.GetString("ErrorMessage");
            LastVersion = (long)info.GetInt64("LastVersion");
            Expired = (bool)info.GetBoolean("Expired");
        }
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("LastVersion", LastVersion);
            info.AddValue("ErrorMessage", ErrorMessage);
            info.AddValue("Expired", Expired);
        }
    }
}
