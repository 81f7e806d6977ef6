using CallaTec.Filter.Server.MVVMLibrary.ViewModels.RecommendedSites;
using CallaTec.Filter.SignalR.Core;
using Xunit;

namespace ServerViewModels.Tests
{
    public class HubClientTests
    {
        [Fact]
        public void AddSiteWaitsForTheHubClient()
        {
            // The null argument is enough here, since only CanExecute is exercised.
            var vm = new RecommendedSiteWorkspaceViewModel(null) { Address = "example.com" };
            // A valid address alone does not enable AddSite; the hub client must be set as well.
            Assert.False(vm.AddSiteCommand.CanExecute(null));
            vm.SignalRClient = new SignalRClientForServer("1", "pc", "1.0");
            Assert.True(vm.AddSiteCommand.CanExecute(null));
        }
    }
}
