/*
 * Defines a serializable query message and its kind enum. GetObjectData writes the six properties
 * into SerializationInfo under fixed string keys, and the special constructor reads the same keys
 * back. Renaming a key on only one side breaks deserialization.
 */
using System;
using System.Data;
using System.Runtime.Serialization;
using CallaTec.Filter.Commons;

namespace CallaTec.Filter.SocketMessages
{
    /// <summary>
    /// Members are numbered from 0 in order (URL = 0, WORD = 1), so reordering them changes the
    /// value a sent query carries.
    /// </summary>
    public enum BlackListQueryTypeEnum
    {
        URL,
        WORD
    }
    /// <summary>
    /// A blacklist lookup; the same object carries the server's answer back in Response,
    /// matched by Guid.
    /// </summary>
    [Serializable]
    public class BlackListQuery: ISerializable
    {
        public BlackListQueryTypeEnum QueryType { get; set; }
        public string Content { get; set; }
        public string Url { get; set; }
        public bool AddUrlLog { get; set; }
        public UrlCheckResposeEnum Response { get; set; }
        public Guid Guid { get; set; }

        #region ISerializable Members
        public BlackListQuery()
        {

        }

        public BlackListQuery(SerializationInfo info, StreamingContext context)
        {

            // Enums are stored boxed, so GetValue with the enum type gets them back. A missing key
            // throws SerializationException.
            this.QueryType = (BlackListQueryTypeEnum)info.GetValue("QueryType", typeof(BlackListQueryTypeEnum));
            this.Content = info.GetString("Content");
            this.Url = info.GetString("Url");
            this.Response = (UrlCheckResposeEnum)info.GetValue("Response", typeof(UrlCheckResposeEnum));
            this.Guid = (Guid)info.GetValue("Guid", typeof(Guid));
            try
            {
                // AddUrlLog is read last. A payload without it throws, and the catch rethrows that
                // same exception unchanged.
                this.AddUrlLog = info.GetBoolean("AddUrlLog");
            }
            catch (Exception)
            {
                throw;
            }

        }

        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("QueryType", this.QueryType);
            info.AddValue("Content", this.Content);
            info.AddValue("Url", this.Url);
            info.AddValue("Response", this.Response);
            info.AddValue("Guid", this.Guid);
            info.AddValue("AddUrlLog", this.AddUrlLog);
        }
        #endregion
    }
}
