/*
 * Backs a password prompt. The constructor loads the general settings once. OkCommand compares the
 * MD5 of the typed password with the stored ClientPassword and passes true to the constructor's
 * callback on a match. A mismatch makes no call, and CancelCommand passes false.
 */
using CallaTec.Filter.Server.Data.Repository;
using CallaTec.Filter.Server.Data.Surrogates;
using CallaTec.Filter.Utilities;
using CallaTec.MVVM;
using System;
using System.Windows;

namespace CallaTec.Filter.Server.MVVMLibrary.ViewModels
{
    public class PasswordViewModel : ViewModelBase
    {
        readonly Action<bool> _callBack;
        GeneralSettingSurrogate _generalSetting;
        public PasswordViewModel(Action<bool> callBack)
        {
            _callBack = callBack;
            GeneralSettingRepository generalSettingRepository = new GeneralSettingRepository();
            // The settings are read only here, so a password changed later is not seen by this
            // instance.
            _generalSetting = generalSettingRepository.GetGeneralSetting();
        }

        private string _Password;
        public string Password
        {
            get { return _Password; }
            set { _Password = value; OnPropertyChanged("Password"); }
        }

        private RelayCommand _OkCommand;
        public RelayCommand OkCommand
        {
            get
            {
                if (_OkCommand == null)
                {
                    _OkCommand = new RelayCommand(
                        param =>
                        {
                            OnOk(param);
                        },
                        param =>
                        {
                            return CanOk(param);
                        }
                        );
                }
                return _OkCommand;
            }
            set { _OkCommand = value; OnPropertyChanged("OkCommand"); }
        }

        private void OnOk(object param)
        {
            // The comparison is a plain string equality, so ToMD5 must produce the same format and
            // letter case as the stored ClientPassword.
            if (_generalSetting.ClientPassword == Password.ToMD5())
            {
                _callBack?.Invoke(true);
            }
        }

        private bool CanOk(object param)
        {
            // Disables OK for null, empty or whitespace-only input, which also keeps OnOk from
            // calling ToMD5 on a null Password.
            return !string.IsNullOrWhiteSpace(Password);
        }

        private RelayCommand _CancelCommand;
        public RelayCommand CancelCommand
        {
            get
            {
                if (_CancelCommand == null)
                {
                    _CancelCommand = new RelayCommand(
                        param =>
                        {
                            OnCancel(param);
                        }
                        );
                }
                return _CancelCommand;
            }
            set { _CancelCommand = value; OnPropertyChanged("CancelCommand"); }
        }

        private void OnCancel(object param)
        {
            // A null callback makes both commands do nothing.
            _callBack?.Invoke(false);
        }
    }
}
