/*
 * Carries a MasaNo and the MasaStatus to give it, as a serializable data contract.
 */
using System.Runtime.Serialization;

namespace CallaTec.Commons
{
    [DataContract]
    public class ChangeStatusRequest
    {
        [DataMember]
        public int MasaNo { get; set; }
        [DataMember]
        public MasaStatus NewStatus { get; set; }
    }
}
