/*
 * Holds one recommended-site record and serializes it by hand: GetObjectData stores each of the
 * nine properties under a key matching its property name, and the special constructor reads them
 * back by the same keys.
 */
using System;
using System.Runtime.Serialization;

namespace CallaTec.Filter.SignalR.Commons {
    [Serializable]
    public class SignalRRecommendedSite : ISerializable {
        public int ID { get; set; }

        public string Address { get; set; }

        public string CafeName { get; set; }

        public int LicenceID { get; set; }

        public bool IsNotVoted { get; set; }

        public int TotalDecided { get; set; }

        public int RightDecided { get; set; }

        public DateTime RecomendedDate { get; set; }

        public int SiteType { get; set; }

        public SignalRRecommendedSite() {}

        /// <summary>
        /// Every key read here must have been written by GetObjectData, because a Get call for a
        /// missing key throws SerializationException; renaming a key on only one side breaks round
        /// trips.
        /// </summary>
        public SignalRRecommendedSite(SerializationInfo info, StreamingContext context) {
            ID = info.GetInt32("ID");
            Address = info.GetString("Address");
            CafeName = info.GetString("CafeName");
            LicenceID = info.GetInt32("LicenceID");
            IsNotVoted = info.GetBoolean("IsNotVoted");
            TotalDecided = info.GetInt32("TotalDecided");
            RightDecided = info.GetInt32("RightDecided");
            RecomendedDate = info.GetDateTime("RecomendedDate");
            SiteType = info.GetInt32("SiteType");
        }

        /// <summary>
        /// The write order differs from the read order, which is harmless because SerializationInfo
        /// looks values up by name. Key spellings such as "RecomendedDate" must stay identical in
        /// both methods.
        /// </summary>
        public void GetObjectData(SerializationInfo info, StreamingContext context) {
            info.AddValue("Address", Address);
            info.AddValue("ID", ID);
            info.AddValue("LicenceID", LicenceID);
            info.AddValue("CafeName", CafeName);
            info.AddValue("IsNotVoted", IsNotVoted);
            info.AddValue("TotalDecided", TotalDecided);
            info.AddValue("RightDecided", RightDecided);
            info.AddValue("RecomendedDate", RecomendedDate);
            info.AddValue("SiteType", SiteType);
        }
    }
}
