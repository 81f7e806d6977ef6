/*
 * Shows one top-level-domain rule as a notification and lets the user delete it or flip it between
 * the allowed and blocked lists. The rule is fetched by suffix in the constructor and kept; Header
 * and the switch caption are computed from its Allowed flag on each read. Both commands write
 * through a new repository and then raise OperationComplate.
 */
using System;
using CallaTec.Filter.Server.Data.Repository;
using CallaTec.Filter.Server.Data.Surrogates;
using CallaTec.Filter.Server.MVVMLibrary.MVVM;
using CallaTec.MVVM;

namespace CallaTec.Filter.Server.MVVMLibrary.ViewModels.Notifications
{
    public class TLDNotificationViewModel : NotificationDetailsViewModelBase
    {
        private TLDRuleSurrogate _surrogate;

        private RelayCommand _RemoveFromList;

        private RelayCommand _SwitchFromList;

        /// <summary>
        /// Overrides the base event, so subscriptions made through either type land in this class's
        /// handler list, which the commands raise.
        /// </summary>
        public override event EventHandler OperationComplate;

        public TLDNotificationViewModel(string tldSuffix)
        {
            TLDRuleRepository repo = new TLDRuleRepository();
            // The loaded rule supplies the display name, and the ID and Allowed flag that the
            // commands use.
            _surrogate = repo.Get(tldSuffix);
            DisplayName = _surrogate.Name;
        }

        public string Header
        {
            get
            {
                if (!_surrogate.Allowed)
                {
                    return $"{_surrogate.Name} uzantısı engellendi!";
                }
                else
                {
                    return $"{_surrogate.Name} uzantısına izin verildi!";
                }
            }
        }

        public RelayCommand RemoveFromList
        {
            get
            {
                if (_RemoveFromList == null)
                {
                    _RemoveFromList = new RelayCommand(
                        param => OnRemoveFromList(param),
                        param => CanRemoveFromList(param));
                }
                return _RemoveFromList;
            }
        }

        private bool CanRemoveFromList(object param)
        {
            return true;
        }

        private void OnRemoveFromList(object param)
        {
            var repo = new TLDRuleRepository();
            // Deletes by ID only; the held surrogate is unchanged, so Header still describes the
            // deleted rule.
            repo.Delete(_surrogate.ID);

            if (OperationComplate != null)
            {
                OperationComplate(this, EventArgs.Empty);
            }
        }

        public RelayCommand SwitchFromList
        {
            get
            {
                if (_SwitchFromList == null)
                {
                    _SwitchFromList = new RelayCommand(
                        param => OnSwitchFromList(param));
                }

                return _SwitchFromList;
            }
        }

        private void OnSwitchFromList(object param)
        {
            TLDRuleRepository repo = new TLDRuleRepository();

            // Flipped in memory before saving, so later reads follow the new state: a blocked rule
            // becomes allowed and its caption then offers moving it to the blocked list.
            _surrogate.Allowed = !_surrogate.Allowed;
            repo.Save(_surrogate);

            if (OperationComplate != null)
            {
                OperationComplate(this, EventArgs.Empty);
            }
        }

        public string SwitchCommandCaption
        {
            get
            {
                if (!_surrogate.Allowed)
                {
                    return "Uzantıyı izinliler listesine taşı";
                }
                else
                {
                    return "Uzantıyı yasaklılar listesine taşı";
                }
            }
        }
    }
}
