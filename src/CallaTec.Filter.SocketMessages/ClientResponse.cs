/*
 * Bundles the settings a client receives into one serializable object: filter and ad flags, user
 * id and token, blocked words, process models, ad regular expressions, TLD allow and block lists,
 * network limits, USB-related flags and a raw byte array of sites. GetObjectData writes all 25
 * properties under their own names, and the deserializing constructor reads the same 25 keys back.
 * Adding a property therefore means adding it in both places with an identical key string. Lists
 * may be null; SerializationInfo keeps the null and the casts pass it through.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using CallaTec.Filter.Commons;

namespace CallaTec.Filter.SocketMessages
{
    [Serializable]
    public class ClientResponse : ISerializable
    {
        public bool FilterActive { get; set; }
        public bool WithAds { get; set; }
        public int UserID { get; set; }
        public string Token { get; set; }
        public bool ClearChache { get; set; }

        public System.Collections.Generic.List<BlockedWordMessage> BlockedWords { get; set; }
        public System.Collections.Generic.List<ProcessModel> Processes { get; set; }
        /// <summary>
        /// Kept as an opaque byte array; this class neither reads nor checks its contents.
        /// </summary>
        public byte[] AllSites { get; set; }
        public bool WordBlock { get; set; }
        public bool ContentFilterBlock { get; set; }
        public string ClientPassword { get; set; }
        public string BlockedPageContent { get; set; }
        /// <summary>
        /// NetworkLimit and its timer are plain ints. This class applies no range checks, so zero
        /// or negative values pass through exactly as sent.
        /// </summary>
        public int NetworkLimit { get; set; }
        public int NetworkLimitTimer { get; set; }
        /// <summary>
        /// Unlike the other limits this one is a decimal, so it is written and read with the
        /// decimal overloads, AddValue(decimal) and GetDecimal.
        /// </summary>
        public decimal NetworkUploadLimit { get; set; }
        public int NetworkUploadLimitTimer { get; set; }
        public bool SendUsbChanges { get; set; }
        public bool DeclineRemovable { get; set; }
        public ServerControlledItems ServerControlledItem { get; set; }
        public System.Collections.Generic.List<AdRegExp> AdRegExps { get; set; }
        public bool NetworkStopped { get; set; }
        public string DNS { get; set; }
        public System.Collections.Generic.List<string> AllowedTLDs { get; set; }
        public System.Collections.Generic.List<string> BlockedTLDs { get; set; }
        public ProcessBehaviors DefaultProcessBehavior { get; set; }

        #region ISerializable Members
        public ClientResponse()
        {

        }

        public ClientResponse(SerializationInfo info, StreamingContext context)
        {
            // Reads are keyed, not positional, so their order can differ from GetObjectData. Each
            // GetX call throws SerializationException when its key is absent.
            UserID = info.GetInt32("UserID");
            Token = info.GetString("Token");
            ClearChache = info.GetBoolean("ClearChache");
            WordBlock = info.GetBoolean("WordBlock");
            ContentFilterBlock = info.GetBoolean("ContentFilterBlock");
            ClientPassword = info.GetString("ClientPassword");
            // GetValue converts to the requested type, and the cast narrows object back to the
            // list. A null list written by the sender comes back as null.
            BlockedWords = (System.Collections.Generic.List<BlockedWordMessage>)info.GetValue("BlockedWords", typeof(System.Collections.Generic.List<BlockedWordMessage>));
            BlockedPageContent = info.GetString("BlockedPageContent");
            NetworkLimit = info.GetInt32("NetworkLimit");
            NetworkLimitTimer = info.GetInt32("NetworkLimitTimer");
            AllSites = (byte[])info.GetValue("AllSites", typeof(byte[]));
            NetworkUploadLimit = info.GetDecimal("NetworkUploadLimit");
            NetworkUploadLimitTimer = info.GetInt32("NetworkUploadLimitTimer");
            DeclineRemovable = info.GetBoolean("DeclineRemovable");
            SendUsbChanges = info.GetBoolean("SendUsbChanges");
            WithAds = info.GetBoolean("WithAds");
            ServerControlledItem = (ServerControlledItems)info.GetValue("ServerControlledItem", typeof(ServerControlledItems));
            AdRegExps = (System.Collections.Generic.List<AdRegExp>)(info.GetValue("AdRegExps", typeof(System.Collections.Generic.List<AdRegExp>)));
            FilterActive = info.GetBoolean("FilterActive");
            NetworkStopped = info.GetBoolean("NetworkStopped");
            // The last five entries are read inside a try. Any failure among them, such as a
            // missing key or a type that cannot be converted, reaches the caller as a plain
            // Exception rather than the original exception type.
            try
            {
                Processes = (System.Collections.Generic.List<ProcessModel>)info.GetValue("Processes", typeof(System.Collections.Generic.List<ProcessModel>));
                AllowedTLDs = (System.Collections.Generic.List<string>)info.GetValue("AllowedTLDs", typeof(System.Collections.Generic.List<string>));
                BlockedTLDs = (System.Collections.Generic.List<string>)info.GetValue("BlockedTLDs", typeof(System.Collections.Generic.List<string>));
                DNS = info.GetString("DNS");
                DefaultProcessBehavior = (ProcessBehaviors)info.GetValue("DefaultProcessBehavior", typeof(ProcessBehaviors));
            }
            catch
            {
                throw new Exception("df");
            }

        }

        /// <summary>
        /// Writes each property once. The key strings here must match the constructor exactly,
        /// including the spelling ClearChache, or the reading side throws.
        /// </summary>
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("AllSites", AllSites);
            info.AddValue("UserID", UserID);
            info.AddValue("Token", Token);
            info.AddValue("ClearChache", ClearChache);
            info.AddValue("BlockedWords", BlockedWords);
            info.AddValue("WordBlock", WordBlock);
            info.AddValue("ContentFilterBlock", ContentFilterBlock);
            info.AddValue("ClientPassword", ClientPassword);
            info.AddValue("BlockedPageContent", BlockedPageContent);
            info.AddValue("NetworkLimit", NetworkLimit);
            info.AddValue("NetworkLimitTimer", NetworkLimitTimer);
            info.AddValue("NetworkUploadLimit", NetworkUploadLimit);
            info.AddValue("NetworkUploadLimitTimer", NetworkUploadLimitTimer);
            info.AddValue("SendUsbChanges", SendUsbChanges);
            info.AddValue("DeclineRemovable", DeclineRemovable);
            info.AddValue("WithAds", WithAds);
            info.AddValue("ServerControlledItem", ServerControlledItem);
            info.AddValue("AdRegExps", AdRegExps);
            info.AddValue("NetworkStopped", NetworkStopped);
            info.AddValue("Processes", Processes);
            info.AddValue("AllowedTLDs", AllowedTLDs);
            info.AddValue("BlockedTLDs", BlockedTLDs);
            info.AddValue("DNS", DNS);
            info.AddValue("FilterActive", FilterActive);
            info.AddValue("DefaultProcessBehavior", DefaultProcessBehavior);
        }
        #endregion
    }
}
