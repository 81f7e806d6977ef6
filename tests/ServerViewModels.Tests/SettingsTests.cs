using System.Linq;
using System.Threading.Tasks;
using CallaTec.Filter.Server.Data.Surrogates;
using CallaTec.Filter.Server.MVVMLibrary.ViewModels.RecommendedSites;
using CallaTec.Filter.Server.MVVMLibrary.ViewModels.Settings;
using CallaTec.Filter.Utilities;
using Xunit;

namespace ServerViewModels.Tests
{
    /// <summary>
    /// The settings view models' own rules, on the paths that reach no database and no WPF type.
    /// </summary>
    public class SettingsTests
    {
        [Fact]
        public void GeneralSettingsCheckPortAndClientPassword()
        {
            var surrogate = new GeneralSettingSurrogate { Port = 23456, ClientPassword = "oldpass".ToMD5() };
            var vm = new GeneralSettingsViewModel(surrogate, null);

            // 70000 lies outside the TCP port range. It is refused, and the surrogate then holds
            // 0, not the earlier 23456.
            vm.Port = "70000";
            Assert.False(vm.IsValid);
            Assert.Equal(0, surrogate.Port);
            vm.Port = "8080";
            Assert.True(vm.IsValid);
            Assert.Equal(8080, surrogate.Port);

            // A short password is refused and shown, but the stored one stays, so saving may go on.
            vm.ClientPassword = "123";
            Assert.Single(vm.GetErrors("ClientPassword").Cast<string>());
            Assert.Equal("oldpass".ToMD5(), surrogate.ClientPassword);
            Assert.True(vm.IsValid);
            vm.ClientPassword = "newpass1";
            Assert.Empty(vm.GetErrors("ClientPassword").Cast<string>());
            // The surrogate keeps only the MD5 of an accepted password.
            Assert.Equal("newpass1".ToMD5(), surrogate.ClientPassword);
        }

        [Fact]
        public void CancellingTheSettingsRestoresGeneralSettings()
        {
            var surrogate = new GeneralSettingSurrogate { Port = 23456 };
            var vm = new GeneralSettingsViewModel(surrogate, null);
            vm.Port = "8080";
            Assert.True(vm.IsChanged);

            // Each settings session disposes the shared view model, some more than once.
            vm.Dispose();
            vm.Dispose();
            // Dispose puts back the value from before the edit, and a second Dispose leaves it so.
            Assert.Equal(23456, surrogate.Port);
        }

        [Fact]
        public void CancelledSettingsReopenValidWithTheStoredDns()
        {
            var surrogate = new GeneralSettingSurrogate { Port = 23456, IPLogExportPath = @"C:\IP Log" };
            var vm = new GeneralSettingsViewModel(surrogate, null);
            var page = new GeneralSettingsWorkspaceViewModel(vm);
            // An invalid DNS, port 0 and an empty export path all make the page invalid until it
            // is disposed.
            vm.DNS = "8.8.8";
            vm.Port = "0";
            vm.IPLogExportPath = "";

            page.Dispose();
            page = new GeneralSettingsWorkspaceViewModel(vm);
            // The surrogate never had a DNS, so the restored value is null.
            Assert.Null(vm.DNS);
            Assert.True(page.IsValid);
        }

        [Fact]
        public void SavedSettingsReopenUnchanged()
        {
            var surrogate = new GeneralSettingSurrogate { Port = 23456 };
            var vm = new GeneralSettingsViewModel(surrogate, null);
            var page = new GeneralSettingsWorkspaceViewModel(vm);
            vm.Port = "8080";

            // OK: the repository writes the row and raises Saved (no SQL Server here), then the
            // page is disposed.
            surrogate.RaiseSaved();
            page.Dispose();
            page = new GeneralSettingsWorkspaceViewModel(vm);
            Assert.Equal(8080, surrogate.Port);
            // After Saved, disposing no longer reverts. The new port stays, and a reopened page
            // reports nothing changed.
            Assert.False(page.IsWorkspaceChanged);
        }

        [Fact]
        public void EditingAWordMarksItChangedSelectingDoesNot()
        {
            var vm = new WordSettingViewModel(new BlockedWordSurrogate { Word = "kumar" });
            bool selected = false;
            vm.Selected += (s, e) => selected = true;

            // Selecting raises Selected but does not count as an edit.
            vm.IsSelected = true;
            Assert.True(selected);
            Assert.False(vm.IsChanged);

            // A word of only whitespace counts as a change and is invalid.
            vm.Word = " ";
            Assert.True(vm.IsChanged);
            Assert.False(vm.IsValid);
        }

        [Fact]
        public void SiteAddressValidationRefusesNonAddressesAtOnce()
        {
            var vm = new WebSiteSettingViewModel(new WebSiteSurrogate());
            vm.Address = "no address";
            Assert.False(vm.IsValid);

            // A long run of letters with no suffix used to backtrack without end.
            var site = new WebSiteSettingViewModel(new WebSiteSurrogate());
            var set = Task.Run(() => site.Address = new string('a', 40) + ".1");
            // The five-second bound turns a hung validation into a failure instead of a blocked
            // test run.
            Assert.True(set.Wait(5000));
            Assert.False(site.IsValid);
        }

        [Fact]
        public void RecommendedSiteAddressIsAcceptedOrRefused()
        {
            // With the hub client set, only the address decides whether AddSite can run.
            var workspace = new RecommendedSiteWorkspaceViewModel(null) { SignalRClient = new CallaTec.Filter.SignalR.Core.SignalRClientForServer("1", "pc", "1.0") };
            workspace.Address = "www.example.com/page";
            Assert.True(workspace.AddSiteCommand.CanExecute(null));
            // A bare name without a suffix is refused.
            workspace.Address = "example";
            Assert.False(workspace.AddSiteCommand.CanExecute(null));
        }
    }
}
