/*
 * Bundles several lists and a flag: ad regular-expression rules, excluded process names,
 * per-process rules, excluded certificates and excluded ad websites, plus WithAd. Each AdRegExp
 * holds a pattern, a replacement and a replace-group string. Both classes serialize by key, and
 * the lists hold nested serializable objects, so each AdRegExp and ProcessModel inside runs its
 * own constructor on read. Only Processes and ReplaceGroup may be missing from the data.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Text;

namespace CallaTec.Filter.Commons
{
    [Serializable]
    public class AdRegExp : ISerializable
    {
        public string RegExp { get; set; }

        public string Replace { get; set; }

        public string ReplaceGroup { get; set; }

        public AdRegExp()
        {             
        }


        public AdRegExp(SerializationInfo info, StreamingContext context)
        {
            RegExp = info.GetString("RegExp");
            Replace = info.GetString("Replace");
            // Data without a ReplaceGroup key leaves it null.
            try
            {
                ReplaceGroup = info.GetString("ReplaceGroup");
            }
            catch
            {

            }
        }

        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("RegExp", RegExp);
            info.AddValue("Replace", Replace);
            info.AddValue("ReplaceGroup", ReplaceGroup); 

        }
    }
    [Serializable]
    public class ServerControlledItems : ISerializable
    {
        public List<AdRegExp> AdRegExps { get; set; }

        public List<string> ExcludedProcess { get; set; }

        public List<ProcessModel> Processes { get; set; }

        public List<string> ExcludedCerts { get; set; }

        public bool WithAd { get; set; }
        /// <summary>
        /// The default constructor leaves every list null, so callers must assign the lists before
        /// using them.
        /// </summary>
        public ServerControlledItems()
        {
             
        }
        public ServerControlledItems(SerializationInfo info, StreamingContext context)
        {

             
            AdRegExps = (List<AdRegExp>)info.GetValue("AdRegExps", typeof(List<AdRegExp>));
            ExcludedProcess = (List<string>)info.GetValue("ExcludedProcess", typeof(List<string>));
            // A missing Processes key is swallowed and Processes stays null; every other key must
            // be present, or reading throws.
            try
            {

                Processes = (List<ProcessModel>)info.GetValue("Processes", typeof(List<ProcessModel>));
            }
            catch (Exception)
            {
                 
            }
             
            ExcludedCerts = (List<string>)info.GetValue("ExcludedCerts", typeof(List<string>));
            ExcludedAdsWebsites= (List<string>)info.GetValue("ExcludedAdsWebsites", typeof(List<string>));
            WithAd = info.GetBoolean("WithAd");
        }
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("ExcludedCerts", ExcludedCerts);
            info.AddValue("ExcludedProcess", ExcludedProcess);
            info.AddValue("Processes", Processes);
            info.AddValue("AdRegExps", AdRegExps);
            info.AddValue("ExcludedAdsWebsites", ExcludedAdsWebsites);
            info.AddValue("WithAd", WithAd);
        }

        /// <summary>
        /// Declared after the serialization members, but it is read and written just like the other
        /// lists.
        /// </summary>
        public List<string> ExcludedAdsWebsites { get; set; }
    }
}
