namespace CallaTec.Filter.Server.Core.WebServiceProxy {
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="WebServiceProxy.IFilterWebService")]
    public interface IFilterWebService {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IFilterWebService/GetLastVersion", ReplyAction="http://tempuri.org/IFilterWebService/GetLastVersionResponse")]
        byte[] GetLastVersion(int userid, string token);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IFilterWebService/GetCallaTecFilterLastVersion", ReplyAction="http://tempuri.org/IFilterWebService/GetCallaTecFilterLastVersionResponse")]
        int GetCallaTecFilterLastVersion();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IFilterWebService/GetUpdates", ReplyAction="http://tempuri.org/IFilterWebService/GetUpdatesResponse")]
        byte[] GetUpdates(long VersionID, int userid, string token);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IFilterWebService/GetUpdatesV2", ReplyAction="http://tempuri.org/IFilterWebService/GetUpdatesV2Response")]
        byte[] GetUpdatesV2(long Version, int userid, string token);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IFilterWebService/UpdateMyVersion", ReplyAction="http://tempuri.org/IFilterWebService/UpdateMyVersionResponse")]
        void UpdateMyVersion(long version, int userid, string token);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IFilterWebService/CheckSite", ReplyAction="http://tempuri.org/IFilterWebService/CheckSiteResponse")]
        byte[] CheckSite(string site, int userid, string token);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IFilterWebService/GetUyariSayfasi", ReplyAction="http://tempuri.org/IFilterWebService/GetUyariSayfasiResponse")]
        byte[] GetUyariSayfasi(System.DateTime zaman);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IFilterWebService/LicenceActivation", ReplyAction="http://tempuri.org/IFilterWebService/LicenceActivationResponse")]
        byte[] LicenceActivation(string username, string productkey);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IFilterWebService/LicenceActivationV2", ReplyAction="http://tempuri.org/IFilterWebService/LicenceActivationV2Response")]
        byte[] LicenceActivationV2(string username, string productkey);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IFilterWebService/CheckToken", ReplyAction="http://tempuri.org/IFilterWebService/CheckTokenResponse")]
        byte[] CheckToken(int userid, string token);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IFilterWebService/AddUsersBlockedList", ReplyAction="http://tempuri.org/IFilterWebService/AddUsersBlockedListResponse")]
        void AddUsersBlockedList(string url, int userid, string token);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IFilterWebService/GetCallaTecFilterUpdates", ReplyAction="http://tempuri.org/IFilterWebService/GetCallaTecFilterUpdatesResponse")]
        byte[] GetCallaTecFilterUpdates(int Version, int userid, string token);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IFilterWebService/GetBulkUpdate", ReplyAction="http://tempuri.org/IFilterWebService/GetBulkUpdateResponse")]
        byte[] GetBulkUpdate(int userid, string token);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IFilterWebService/GetExcludedProgress", ReplyAction="http://tempuri.org/IFilterWebService/GetExcludedProgressResponse")]
        byte[] GetExcludedProgress(int userid, string token);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IFilterWebService/GetAdRegExps", ReplyAction="http://tempuri.org/IFilterWebService/GetAdRegExpsResponse")]
        byte[] GetAdRegExps();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IFilterWebService/SendError", ReplyAction="http://tempuri.org/IFilterWebService/SendErrorResponse")]
        void SendError(string error, int userid);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IFilterWebService/GetServerControlledItems", ReplyAction="http://tempuri.org/IFilterWebService/GetServerControlledItemsResponse")]
        byte[] GetServerControlledItems(int userid, string token);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IFilterWebService/GetAdRegExpsV2", ReplyAction="http://tempuri.org/IFilterWebService/GetAdRegExpsV2Response")]
        byte[] GetAdRegExpsV2();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IFilterWebService/GetMyIP", ReplyAction="http://tempuri.org/IFilterWebService/GetMyIPResponse")]
        string GetMyIP();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IFilterWebService/GetCurrentVersionProcesses", ReplyAction="http://tempuri.org/IFilterWebService/GetCurrentVersionProcessesResponse")]
        int GetCurrentVersionProcesses();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IFilterWebService/GetProcesses", ReplyAction="http://tempuri.org/IFilterWebService/GetProcessesResponse")]
        byte[] GetProcesses(int version);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IFilterWebService/GetProcessesV2", ReplyAction="http://tempuri.org/IFilterWebService/GetProcessesV2Response")]
        byte[] GetProcessesV2(int version);
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public class FilterWebServiceClient : System.ServiceModel.ClientBase<IFilterWebService>, IFilterWebService {
        
        public FilterWebServiceClient() {
        }
        
        public FilterWebServiceClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        public FilterWebServiceClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public FilterWebServiceClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public FilterWebServiceClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        public byte[] GetLastVersion(int userid, string token) {
            return base.Channel.GetLastVersion(userid, token);
        }
        
        public int GetCallaTecFilterLastVersion() {
            return base.Channel.GetCallaTecFilterLastVersion();
        }
        
        public byte[] GetUpdates(long VersionID, int userid, string token) {
            return base.Channel.GetUpdates(VersionID, userid, token);
        }
        
        public byte[] GetUpdatesV2(long Version, int userid, string token) {
            return base.Channel.GetUpdatesV2(Version, userid, token);
        }
        
        public void UpdateMyVersion(long version, int userid, string token) {
            base.Channel.UpdateMyVersion(version, userid, token);
        }
        
        public byte[] CheckSite(string site, int userid, string token) {
            return base.Channel.CheckSite(site, userid, token);
        }
        
        public byte[] GetUyariSayfasi(System.DateTime zaman) {
            return base.Channel.GetUyariSayfasi(zaman);
        }
        
        public byte[] LicenceActivation(string username, string productkey) {
            return base.Channel.LicenceActivation(username, productkey);
        }
        
        public byte[] LicenceActivationV2(string username, string productkey) {
            return base.Channel.LicenceActivationV2(username, productkey);
        }
        
        public byte[] CheckToken(int userid, string token) {
            return base.Channel.CheckToken(userid, token);
        }
        
        public void AddUsersBlockedList(string url, int userid, string token) {
            base.Channel.AddUsersBlockedList(url, userid, token);
        }
        
        public byte[] GetCallaTecFilterUpdates(int Version, int userid, string token) {
            return base.Channel.GetCallaTecFilterUpdates(Version, userid, token);
        }
        
        public byte[] GetBulkUpdate(int userid, string token) {
            return base.Channel.GetBulkUpdate(userid, token);
        }
        
        public byte[] GetExcludedProgress(int userid, string token) {
            return base.Channel.GetExcludedProgress(userid, token);
        }
        
        public byte[] GetAdRegExps() {
            return base.Channel.GetAdRegExps();
        }
        
        public void SendError(string error, int userid) {
            base.Channel.SendError(error, userid);
        }
        
        public byte[] GetServerControlledItems(int userid, string token) {
            return base.Channel.GetServerControlledItems(userid, token);
        }
        
        public byte[] GetAdRegExpsV2() {
            return base.Channel.GetAdRegExpsV2();
        }
        
        public string GetMyIP() {
            return base.Channel.GetMyIP();
        }
        
        public int GetCurrentVersionProcesses() {
            return base.Channel.GetCurrentVersionProcesses();
        }
        
        public byte[] GetProcesses(int version) {
            return base.Channel.GetProcesses(version);
        }
        
        public byte[] GetProcessesV2(int version) {
            return base.Channel.GetProcessesV2(version);
        }
    }
}
