using System;
using Microsoft.AspNet.SignalR.Client;

namespace CallaTec.Filter.SignalR.Core
{
    public class SignalRClientForClient:SignalRClientBase
    {

        public System.Action AppExit;

        public SignalRClientForClient(string licenceID,string machineName,string version) : base("https://www.hub.example/SignalR/Hubs", "FilterHub", licenceID,"client",machineName,version) 
        {
            
        }

        public void Connect()
        {
            base.Connect();           
        }
        

        internal override void OnConnected(IHubProxy hub)
        {
            Hub.On("ExitClient", AppExit);
        }
    }
}
