using CallaTec.Filter.Server.Data.Repository;
using CallaTec.Filter.Server.MVVMLibrary.MVVM;

namespace CallaTec.Filter.Server.MVVMLibrary.ViewModels.Settings
{
    public class GeneralSettingsWorkspaceViewModel : SettingsWorkspaceViewModelBase
    {
        public GeneralSettingsWorkspaceViewModel(GeneralSettingsViewModel generalSettingViewModel)
        {
            this.CurrentSetting = generalSettingViewModel;
            // A window starts from the stored settings: the last OK saved them, a Cancel restored them.
            generalSettingViewModel.AcceptChanges();
        }

        #region Override methods

        public override bool IsWorkspaceChanged
        {
            get
            {
                var changed = false;

                GeneralSettingsViewModel viewModel = this.CurrentSetting as GeneralSettingsViewModel;
                if (viewModel != null)
                    changed = viewModel.IsChanged;

                return changed;
            }
        }

        object _CurrentSetting;

        public override object CurrentSetting
        {
            get
            {
                return _CurrentSetting;
            }
            set
            {
                _CurrentSetting = value;
                OnPropertyChanged("CurrentSetting");

            }
        }

        public override void SaveChanges()
        {
            var viewModel = this.CurrentSetting as GeneralSettingsViewModel;

            if (viewModel != null)
            {
                if (viewModel.IsChanged && viewModel.IsValid)
                    viewModel.Save();
            }
        }

        public override bool IsValid
        {
            get
            {
                return (this.CurrentSetting as GeneralSettingsViewModel).IsValid;
            }
        }

        protected override void OnDispose()
        {
            (this.CurrentSetting as GeneralSettingsViewModel).Dispose();
        }

        #endregion
    }
}
