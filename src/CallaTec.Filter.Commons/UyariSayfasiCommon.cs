/*
 * Pairs a Zaman timestamp with a Sayfa string and round-trips both through ISerializable by key;
 * both keys are required on read.
 */
using System;
using System.Runtime.Serialization;
using System.Text;

namespace CallaTec.Filter.Commons
{ 
    [Serializable]
    public class UyariSayfasiCommon : ISerializable
    {
        public DateTime Zaman { get; set; }

        public string Sayfa { get; set; }

        /// <summary>
        /// A default instance holds DateTime.MinValue and a null Sayfa, and it serializes them as
        /// they are.
        /// </summary>
        public UyariSayfasiCommon()
        {

        }
        public UyariSayfasiCommon(SerializationInfo info, StreamingContext context)
        {
            Zaman = info.GetDateTime("Zaman");
            Sayfa = info.GetString("Sayfa");
        }
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("Zaman", Zaman);
            info.AddValue("Sayfa", Sayfa);
        }
    }
}
