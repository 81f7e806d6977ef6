/*
 * A data contract with a MasaNo's amount, status, connection flag and timing values, each
 * serialized as a data member.
 */
using System;
using System.Runtime.Serialization;

namespace CallaTec.Commons
{
    [DataContract]
    public class PortableMasa
    {
        [DataMember]
        public int MasaNo { get; set; }
        /// <summary>
        /// Amount is serialized as a string, not a number.
        /// </summary>
        [DataMember]
        public string Amount { get; set; }
        [DataMember]
        public int RemaningTimePercent { get; set; }
        [DataMember]
        public MasaStatus Status { get; set; }
        [DataMember]
        public bool Connected { get; set; }
        [DataMember]
        public TimeSpan ElapsedTime { get; set; }
        [DataMember]
        public DateTime EndTime { get; set; }
        /// <summary>
        /// RemainingTime and TimeLimit are nullable and may be sent with no value.
        /// </summary>
        [DataMember]
        public TimeSpan? RemainingTime { get; set; }
        [DataMember]
        public DateTime StartTime { get; set; }
        [DataMember]
        public TimeSpan? TimeLimit { get; set; }
    }
}
