using System;
using System.Collections.Generic;
using Microsoft.AspNet.SignalR.Client;
using System.Threading;
using CallaTec.Filter.SignalR.Commons;
namespace CallaTec.Filter.SignalR.Core
{
    public abstract class SignalRClientBase   
    {
        public IHubProxy Hub { get; set; }

        public HubConnection Connection { get; set; }

        public string Url { get; set; }

        private string _hubName;

        private Timer connectTimer = null;

        Dictionary<string, string> qs = new Dictionary<string,string>();
        
        public SignalRClientBase(string url, string hubName, string licenceID,string clientType,string machineName,string version)
        {
            connectTimer = new Timer(new TimerCallback(connectCallback), null, Timeout.Infinite, Timeout.Infinite);
            _hubName = hubName;
            Url = url;
            qs.Add("name", licenceID);
            qs.Add("clienttype", clientType);
            qs.Add("machinename", machineName);
            qs.Add("version", version);
        }

        void connectCallback(object state)
        {
            Connect();
        }


        public void Connect()
        {
            connectTimer.Change(Timeout.Infinite, Timeout.Infinite);

            if (Connection != null)
            {
                Connection.Dispose();
            }

            Connection = new HubConnection(Url,qs);
            Connection.TransportConnectTimeout = TimeSpan.FromMinutes(1);
            Connection.Closed += new Action(connection_Closed);
            Connection.Error += new Action<Exception>(Connection_Error);
            Connection.Reconnected += new Action(Connection_Reconnected);
            Connection.StateChanged += new Action<StateChange>(Connection_StateChanged);
            Hub = Connection.CreateHubProxy(_hubName);
            try
            {
                Connection.Start();
            }
            catch
            {
                
            }
          
        }


        void Connection_StateChanged(StateChange obj)
        {
            if (obj.NewState == ConnectionState.Connected && obj.OldState == ConnectionState.Connecting)
            {
                OnConnected(Hub);
            }
        }

        void Connection_Reconnected()
        {
        }

        void Connection_Error(Exception obj)
        {
            Console.WriteLine(obj.Message);
        }

        void connection_Closed()
        {
            connectTimer.Change(2000, 2000);
        }

        internal abstract void OnConnected(IHubProxy hub);

        public bool Connected
        {
            get
            {
                if (Connection != null)
                    return Connection.State == ConnectionState.Connected;
                else
                    return false;

            }
        }
    }
}
