using System.Collections.Generic;
using CallaTec.Filter.Client.MVVMLibrary.Models;
using CallaTec.Filter.Client.MVVMLibrary.ViewModels;
using Xunit;

namespace Client.Tests
{
    public class SetupViewModelTests
    {
        [Fact]
        public void SetupValidatesItsFieldsAndOkCompletesTheSetup()
        {
            var setting = new ClientSetting() { ServerName = "server", Port = 23456, MasaNo = 1, ClientName = "Masa-1" };
            var setup = new SetupViewModel(setting);
            var events = new List<string>();
            setup.SetupComplete += (s, e) => events.Add("complete");
            setup.CloseWindow += (s, e) => events.Add("close");

            // Above 65535 is rejected: the setting's port drops to 0 and OK is disabled.
            setup.Port = "70000";
            Assert.Equal(0, setting.Port);
            Assert.False(setup.OkayCommand.CanExecute(null));
            setup.Port = "23460";
            setup.MasaNo = "7";
            Assert.True(setup.OkayCommand.CanExecute(null));
            // Setting the table number renames the client to "Masa-" plus that number.
            Assert.Equal("Masa-7", setting.ClientName);

            // A server name of only whitespace disables OK.
            setup.ServerName = " ";
            Assert.False(setup.OkayCommand.CanExecute(null));
            setup.ServerName = "10.0.0.5";
            setup.OkayCommand.Execute(null);
            // SetupComplete is raised before CloseWindow.
            Assert.Equal(new[] { "complete", "close" }, events);
            Assert.Equal(23460, setting.Port);

            // Fresh settings have no client name yet.
            var fresh = new SetupViewModel(new ClientSetting() { ServerName = "server" });
            // Must work without a client name already set.
            fresh.MasaNo = "3";
            Assert.Equal(3, fresh.clientSetting.MasaNo);
        }
    }
}
