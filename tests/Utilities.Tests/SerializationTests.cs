using System;
using System.Collections.Generic;
using CallaTec.Filter.Commons;
using CallaTec.Filter.SocketMessages;
using Xunit;

namespace CallaTec.Filter.Utilities.Tests
{
    public class SerializationTests
    {
        // As ServerModel.SendMessage writes a payload and Listener_DataReceived reads it.
        static T Carry<T>(object message)
        {
            // The payload is serialised through object, as a sender with no static type writes it;
            // only the reader names the type.
            return Extensions.Serialize<object>(message).DeSerialize<T>();
        }

        [Fact]
        public void SocketPayloadsRoundTrip()
        {
            var identity = Carry<ClientIdentity>(new ClientIdentity { MasaNo = 4, ClientName = "PC4", MacAddress = "00-11-22-33-44-55", Version = "1.0" });
            Assert.Equal(4, identity.MasaNo);
            Assert.Equal("PC4", identity.ClientName);
            // A string that was never set stays null after the round trip.
            Assert.Null(identity.IPAddress);

            var guid = Guid.NewGuid();
            // The enum, the Guid and the flag must all survive the trip.
            var query = Carry<BlackListQuery>(new BlackListQuery { QueryType = BlackListQueryTypeEnum.URL, Url = "a.com/x", Response = UrlCheckResposeEnum.Allowed, Guid = guid, AddUrlLog = true });
            Assert.Equal(guid, query.Guid);
            Assert.Equal(UrlCheckResposeEnum.Allowed, query.Response);
            Assert.True(query.AddUrlLog);

            // Nested lists, nested objects and a decimal travel in one message; 1.5m must come
            // back exact.
            var response = Carry<ClientResponse>(new ClientResponse
            {
                ClientPassword = "242424".ToMD5(),
                NetworkUploadLimit = 1.5m,
                BlockedWords = new List<BlockedWordMessage> { new BlockedWordMessage { ID = 1, Word = "kumar", MatchWholeWord = true } },
                Processes = new List<ProcessModel> { new ProcessModel { ProcessName = "chrome", Behavior = ProcessBehaviors.Blocked } },
                ServerControlledItem = new ServerControlledItems { ExcludedCerts = new List<string> { "bank" } },
                BlockedTLDs = new List<string> { "xxx" },
                DefaultProcessBehavior = ProcessBehaviors.Allowed
            });
            Assert.Equal("242424".ToMD5(), response.ClientPassword);
            Assert.Equal(1.5m, response.NetworkUploadLimit);
            Assert.Equal("kumar", response.BlockedWords[0].Word);
            Assert.Equal(ProcessBehaviors.Blocked, response.Processes[0].Behavior);
            Assert.Equal("bank", response.ServerControlledItem.ExcludedCerts[0]);
            Assert.Equal(new[] { "xxx" }, response.BlockedTLDs);
            // An unset list stays null, not empty, so readers must check for null.
            Assert.Null(response.AllowedTLDs);
            Assert.Equal(ProcessBehaviors.Allowed, response.DefaultProcessBehavior);
        }
    }
}
