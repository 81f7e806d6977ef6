using CallaTec.Filter.Models;
using CallaTec.Filter.Server.Data.Surrogates;
using CallaTec.Filter.Server.MVVMLibrary.Libraries;
using CallaTec.Filter.Server.MVVMLibrary.MVVM;
using CallaTec.Filter.Server.MVVMLibrary.ViewModels.Settings.Tabs;
using CallaTec.Filter.SignalR.Callbacks;
using Resources = CallaTec.Filter.Server.MVVMLibrary.Resources;

namespace CallaTec.Filter.Server.MVVMLibrary.ViewModels.Settings
{
    /// <summary>
    /// Raised when the settings screen switches to another page, passing that page's view model.
    /// </summary>
    public delegate void WorkspaceChanged(SettingsWorkspaceViewModelBase Workspace);
}
