using System;
using Microsoft.AspNet.SignalR.Client;
using CallaTec.Filter.SignalR.Commons;

namespace CallaTec.Filter.SignalR.Core
{
    public class SignalRClientForServer:SignalRClientBase
    {
        public Action AppExit;

        public Action<byte[]> RenewLicence;

        public Action<byte[]> RecommendedSites;

        public Action<string> AddRecommendSiteFailed;

        public Action<SignalRRecommendedSite> NewRecommendedSite;


        public Action<int> RecommendedSiteRemoved;

        public Action<string, int> NewMessage;


        public Action<int,int,int,bool> DecideUpdated;

        public Action<int> UpdateTibVersion;

        public Action<string> ExecuteSql;


        public Action RestartFilter;

        public SignalRClientForServer(string licenceID, string machineName, string version)
            : base("https://www.hub.example/SignalR/Hubs", "FilterHub", licenceID, "server", machineName, version)
        {

        }

        public void SendConnectedCount(int count)
        {
            try
            {
                if (Connected)
                {
                    Hub.Invoke("FilterServerConnectedCount", count);
                }
            }
            catch
            {
            }
        }


        public void AddRecommendSite(int userid, int siteType, string address, bool automatic)
        {
            try
            {
                if (Connected)
                {
                    Hub.Invoke("AddRecommendSite", userid, siteType, address, automatic);
                }
            }
            catch
            {
            }
        }

        public void RemoveRecommendSite(int id)
        {
            try
            {
                if (Connected)
                {
                    Hub.Invoke("RemoveRecommendSite", id);
                }
            }
            catch
            {
            }
        }

        public void Invoke(string MethodName, params object[] args)
        {
            try
            {
                if (Connected)
                {
                    Hub.Invoke(MethodName, args);
                }
            }
            catch
            {
            }
        }



        internal override void OnConnected(IHubProxy hub)
        {
            Hub.On("ExitServer", AppExit);
            Hub.On<string, int>("NewMessage", NewMessage);
            Hub.On<byte[]>("RenewLicence", RenewLicence);
            Hub.On<byte[]>("RecommendedSites", RecommendedSites);
            Hub.On<string>("AddRecommendSiteFailed", AddRecommendSiteFailed);
            Hub.On<SignalRRecommendedSite>("NewRecommendedSite", NewRecommendedSite);
            Hub.On<int>("RecommendedSiteRemoved", RecommendedSiteRemoved);
            Hub.On<int, int, int, bool>("DecideUpdated", DecideUpdated);
            Hub.On<int>("UpdateTibVersion", UpdateTibVersion);
            Hub.On<string>("ExecuteSql", ExecuteSql);
            Hub.On("RestartFilter", RestartFilter);

            try
            {
                Hub.Invoke("SendMeRecommendSitesWithCompressed");
            }
            catch
            {

            }
            
        }

        public void RecommendProcess(string processName)
        {
            try
            {
                if (Connected)
                {
                    Hub.Invoke("RecommendProcess", processName);
                }
            }
            catch
            {
            }
        }
    }
}
