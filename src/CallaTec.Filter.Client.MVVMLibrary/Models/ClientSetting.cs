/*
 * ClientSetting holds one client's connection, filter, bandwidth and device options, and carries
 * them through ISerializable serialization. GetObjectData writes every property except Processes
 * under a fixed key name, and the serialization constructor reads those keys back. The first five
 * keys must be present. The rest are read in try groups, each with its own fallback values, so
 * data written without the later keys still loads. Within a group, one missing or mistyped key
 * discards the whole group, including values that were already read.
 */
using System.Runtime.Serialization;
using System.Collections.Generic;
using System;
using CallaTec.Filter.Commons;
namespace CallaTec.Filter.Client.MVVMLibrary.Models
{

    /// <summary>
    /// Serializable together with ISerializable makes the formatter call GetObjectData when writing
    /// and the (SerializationInfo, StreamingContext) constructor when reading.
    /// </summary>
    [Serializable]
    public class ClientSetting : ISerializable
    {
        /// <summary>
        /// Leaves every property at its type default, so Processes, AllowedTlds and BlockedTlds
        /// stay null until they are set.
        /// </summary>
        public ClientSetting() { }
        public ClientSetting(SerializationInfo info, StreamingContext context)
        {
            // Set first, so it stays Monitor if the last group fails before reaching
            // DefaultProcessBehavior.
            DefaultProcessBehavior = ProcessBehaviors.Monitor;

            // MasaNo, Port, ClientName, ServerName and ClientPassword have no fallback: a missing
            // key makes SerializationInfo throw, and the whole deserialization fails.
            MasaNo = info.GetInt32("MasaNo");
            Port = info.GetInt32("Port");

            ClientName = info.GetString("ClientName");
            ServerName = info.GetString("ServerName");
            ClientPassword = info.GetString("ClientPassword");
            try
            {
                UserID = info.GetInt32("UserID");
                Token = info.GetString("Token");
                ContentFilterActive = info.GetBoolean("ContentFilterActive");
                ContentFilterBlockDefault = info.GetBoolean("ContentFilterBlockDefault");
                BlockedPageHtml = info.GetString("BlockedPageHtml");
                ServerControlledItem = (byte[])info.GetValue("ServerControlledItem", typeof(byte[]));
            }
            catch (Exception)
            {
                // Reached when any key of the group fails. For example, a stream that holds UserID
                // and Token but no ContentFilterActive still loses both and gets 0 and an empty
                // token. Both content filter flags default to on.
                UserID = 0;
                Token = "";
                ContentFilterActive = true;
                ContentFilterBlockDefault = true;
                BlockedPageHtml = "<html><head><title>Örnek Bilişim - Sayfa Engellendi</title></head><body>Sayfa Engellenmiştir.<body></html>";
                ServerControlledItem = null;
            }



            try
            {
                NetworkLimit = info.GetInt32("NetworkLimit");
                NetworkLimitTimer = info.GetInt32("NetworkLimitTimer");
            }
            catch
            {
                // Both values fall back to 0 when either key is missing, and the upload group
                // below follows the same rule with a decimal limit.
                NetworkLimit = 0;
                NetworkLimitTimer = 0;
            }

            try
            {
                NetworkUploadLimit = info.GetDecimal("NetworkUploadLimit");
                NetworkUploadLimitTimer = info.GetInt32("NetworkUploadLimitTimer");
            }
            catch
            {
                NetworkUploadLimit = 0M;
                NetworkUploadLimitTimer = 0;
            }

            try
            {
                DeclineRemovable = info.GetBoolean("DeclineRemovable");
                SendUsbChanges = info.GetBoolean("SendUsbChanges");

            }
            catch
            {
                // DeclineRemovable falls back to false and SendUsbChanges to true, the only true
                // default outside the content filter group.
                DeclineRemovable = false;
                SendUsbChanges = true;
            }
            try
            {
                WithAds = info.GetBoolean("WithAds");
            }
            catch
            {
                WithAds = false;

            }

            try
            {
                // GetValue passes a stored null through unchanged, so these lists can still be
                // null after a successful read.
                AllowedTlds = (List<string>)info.GetValue("AllowedTlds", typeof(List<string>));
                BlockedTlds = (List<string>)info.GetValue("BlockedTlds", typeof(List<string>));
                DNS = info.GetString("DNS");
                FilterActive = info.GetBoolean("FilterActive");
                DefaultProcessBehavior = (ProcessBehaviors)(info.GetValue("DefaultProcessBehavior", typeof(ProcessBehaviors)));
            }
            catch (Exception)
            {
                // Only the lists are reset here. DNS stays null, FilterActive false and
                // DefaultProcessBehavior Monitor.
                AllowedTlds = new List<string>();
                BlockedTlds = new List<string>();
            }
        }
        public int NetworkLimit { get; set; }
        public int NetworkLimitTimer { get; set; }
        public int MasaNo { get; set; }

        public string ClientName { get; set; }

        public string ServerName { get; set; }
        public string ClientPassword { get; set; }
        public List<string> AllowedTlds { get; set; }
        public List<string> BlockedTlds { get; set; }

        /// <summary>
        /// Writes the same key names that the serialization constructor reads. Renaming a key here
        /// but not there sends that value, or its whole group, to the fallback on the next load.
        /// </summary>
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("MasaNo", MasaNo);
            info.AddValue("ClientName", ClientName);
            info.AddValue("ServerName", ServerName);
            info.AddValue("ClientPassword", ClientPassword);
            info.AddValue("Port", Port);
            info.AddValue("ContentFilterActive", ContentFilterActive);
            info.AddValue("ContentFilterBlockDefault", ContentFilterBlockDefault);
            info.AddValue("Token", Token);
            info.AddValue("UserID", UserID);
            info.AddValue("BlockedPageHtml", BlockedPageHtml);
            info.AddValue("ServerControlledItem", ServerControlledItem);
            info.AddValue("NetworkLimit", NetworkLimit);
            info.AddValue("NetworkLimitTimer", NetworkLimitTimer);
            info.AddValue("NetworkUploadLimit", NetworkUploadLimit);
            info.AddValue("NetworkUploadLimitTimer", NetworkUploadLimitTimer);
            info.AddValue("SendUsbChanges", SendUsbChanges);
            info.AddValue("DeclineRemovable", DeclineRemovable);
            info.AddValue("WithAds", WithAds);
            info.AddValue("AllowedTlds", AllowedTlds);
            info.AddValue("BlockedTlds", BlockedTlds);
            info.AddValue("DNS", DNS);
            info.AddValue("FilterActive", FilterActive);
            info.AddValue("DefaultProcessBehavior", DefaultProcessBehavior);

        }



        public int Port { get; set; }

        public bool ContentFilterActive { get; set; }
        public bool ContentFilterBlockDefault { get; set; }

        public string Token { get; set; }

        public int UserID { get; set; }

        public string BlockedPageHtml { get; set; }

        public byte[] ServerControlledItem { get; set; }

        public int NetworkUploadLimitTimer { get; set; }
        /// <summary>
        /// The upload limit is the only decimal setting; it is written with AddValue(decimal) and
        /// read with GetDecimal.
        /// </summary>
        public decimal NetworkUploadLimit { get; set; }
        public bool SendUsbChanges { get; set; }
        public bool DeclineRemovable { get; set; }

        public bool WithAds { get; set; }
        /// <summary>
        /// Neither written nor read by the serialization code, so a deserialized instance has it
        /// null.
        /// </summary>
        public List<ProcessModel> Processes { get; set; }
        public string DNS { get; set; }
        public bool FilterActive { get; set; }
        public ProcessBehaviors DefaultProcessBehavior { get; set; }

    }

}
