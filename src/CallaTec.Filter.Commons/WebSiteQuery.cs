/*
 * Pairs a URL with a check result and serializes both by key. Unlike ProcessModel, the result enum
 * is stored as the enum value itself and read back with its own type.
 */
using System;
using System.Runtime.Serialization;
using System.Text;

namespace CallaTec.Filter.Commons
{
    [Serializable]
    public class WebSiteQuery : ISerializable
    {
        public string Url { get; set; }

        public UrlCheckResposeEnum Response { get; set; }
        public WebSiteQuery()
        {

        }
        public WebSiteQuery(SerializationInfo info, StreamingContext context)
        {
            Url = info.GetString("Url");
            Response = (UrlCheckResposeEnum)info.GetValue("Response", typeof(UrlCheckResposeEnum));

        }
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("Url", Url);
            info.AddValue("Response", Response);

        }

    }

    /// <summary>
    /// The values are fixed explicitly, so any new member needs its own new number to keep stored
    /// results meaningful.
    /// </summary>
    public enum UrlCheckResposeEnum
    {
        Blocked=0,
        NotFound=1,
        Allowed=2,
        LicenceExpired=3,
        FoundWithSubLink=4
    }
}
