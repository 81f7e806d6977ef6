/*
 * Abstract contract for a settings page: subclasses report whether it changed and is valid, expose
 * its current setting object, and save it.
 */
using CallaTec.MVVM;

namespace CallaTec.Filter.Server.MVVMLibrary.MVVM
{
    public abstract class SettingsWorkspaceViewModelBase : ViewModelBase
    {
        public abstract bool IsWorkspaceChanged { get; }

        public abstract object CurrentSetting { get; set; }
        public abstract void SaveChanges();
        public abstract bool IsValid { get; }
    }
}
