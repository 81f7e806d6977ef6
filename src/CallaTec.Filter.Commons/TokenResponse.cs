/*
 * Wraps a single new token string for transfer under the NewToken key, which must exist on read or
 * GetString throws.
 */
using System;
using System.Runtime.Serialization;
using System.Text;

namespace CallaTec.Filter.Commons
{
    [Serializable]
    public class TokenResponse : ISerializable
    {
        public string NewToken { get; set; }
        public TokenResponse()
        {

        }
        public TokenResponse(SerializationInfo info, StreamingContext context)
        {
            NewToken = (string)info.GetString("NewToken");
            

        }
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("NewToken", NewToken);
        }
    }
}
