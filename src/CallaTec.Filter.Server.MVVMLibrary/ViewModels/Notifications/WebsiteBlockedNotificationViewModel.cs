/*
 * Presents a web address that was blocked or allowed and offers removing it from its list or
 * moving it to the other list. The view model changes no data itself: after a Yes/No confirmation,
 * each command raises its own event so that a subscriber performs the change, then raises
 * OperationComplate. Header and command captions pick their wording from the surrogate's Allowed
 * flag, read anew on each access.
 */
using System;
using CallaTec.Filter.Server.MVVMLibrary.MVVM;
using CallaTec.Filter.Server.Data.Surrogates;
using CallaTec.MVVM;
using System.Windows;

namespace CallaTec.Filter.Server.MVVMLibrary.ViewModels.Notifications
{
    public class WebsiteBlockedNotificationViewModel : NotificationDetailsViewModelBase
    {
        RelayCommand _RemoveCommand;

        RelayCommand _MoveListCommand;

        WebSiteSurrogate websiteSurrogate;

        public event EventHandler UrlRemove;
        public event EventHandler UrlRemoveToAllowedList;

        /// <summary>
        /// Overrides the base event; subscribers added through either type end up in this class's
        /// handler list, which both commands raise.
        /// </summary>
        public override event EventHandler OperationComplate;

        public WebsiteBlockedNotificationViewModel(WebSiteSurrogate surrogate)
        {
            websiteSurrogate = surrogate;
        }

        /// <summary>
        /// İletişim kutusunda açılan Url nin anlaşılmasını sağlamak için gerekli olan parametreler.
        /// </summary>
        public string URL
        {
            get { return websiteSurrogate.Address; }
        }

        /// <summary>
        /// Created on first read with a check that always allows running; a value set here replaces
        /// it and notifies the view.
        /// </summary>
        public RelayCommand RemoveCommand
        {
            get
            {
                if (_RemoveCommand == null)
                {
                    _RemoveCommand = new RelayCommand(
                        param => OnRemove(param),
                        param => CanDeleteOrMove(param));
                }
                return _RemoveCommand;
            }
            set
            {
                _RemoveCommand = value;
                OnPropertyChanged("RemoveCommand");
            }
        }

        /// <summary>
        /// Shared by both commands, so neither is ever disabled.
        /// </summary>
        private bool CanDeleteOrMove(object param)
        {
            return true;

        }

        public RelayCommand MoveListCommand
        {
            get
            {
                if (_MoveListCommand == null)
                {
                    _MoveListCommand = new RelayCommand(
                        OnMoveList,
                        CanDeleteOrMove);
                }
                return _MoveListCommand;
            }
            set
            {
                _MoveListCommand = value;
                OnPropertyChanged("MoveListCommand");
            }
        }

        public string RemoveCommandCaption
        {
            get
            {
                // Not allowed means the address is on the blocked list, so the caption offers
                // removing it from there.
                if (!websiteSurrogate.Allowed)
                {
                    return "Yasaklılar Listesinden Kaldır";
                }
                else
                {
                    return "İzinliler Listesinden Kaldır";
                }
            }
        }

        public string MoveCommandCaption
        {
            get
            {
                // Captions name the list opposite to the current one: a blocked address offers
                // moving to the allowed list.
                if (!websiteSurrogate.Allowed)
                {
                    return "İzinliler Listesine Taşı";
                }
                else
                {
                    return "Yasaklılar Listesine Taşı";
                }
            }
        }

        public string Header
        {
            get
            {
                if (!websiteSurrogate.Allowed)
                {
                    return $"Aşağıdaki web adresine erişime {(websiteSurrogate.Version == -1 ? "CallaTec Filter" : "CallaTec Filter") } tarafından engellendi.";
                }
                else
                {
                    return $"Aşağıdaki web adresine erişime {(websiteSurrogate.Version == -1 ? "CallaTec Filter" : "CallaTec Filter") } tarafından izin verildi.";
                }
            }
        }

        /// <summary>
        /// Engellenmiş listesindeki URL leri izinliye ve izinlilerdeki URL leri engellenmişe taşıyan komponenti tetikleyen metotlardandır.
        /// </summary>
        private void OnMoveList(object param)
        {
            // The dialog defaults to No; any answer other than Yes ends the command without
            // raising any event.
            if (MessageBox.Show("Siteyi taşımak istediğinize emin misiniz?", "CallaTec Filter", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes)
            {
                // Raised whatever the current Allowed flag is, so this one event covers moving in
                // either direction.
                if (UrlRemoveToAllowedList != null)
                {
                    UrlRemoveToAllowedList(this, EventArgs.Empty);
                }

                // Raised after the list event's handlers have returned, keeping the list change
                // ahead of completion listeners.
                if (OperationComplate != null)
                {
                    OperationComplate(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Same flow as OnMoveList: confirmation first, then UrlRemove, then OperationComplate.
        /// </summary>
        private void OnRemove(object param)
        {
            if (MessageBox.Show("Siteyi listeden kaldırmak istediğinize emin misiniz?", "CallaTec Filter", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes)
            {
                if (UrlRemove != null)
                {
                    UrlRemove(this, EventArgs.Empty);
                }

                if (OperationComplate != null)
                {
                    OperationComplate(this, EventArgs.Empty);
                }
            }
        }

    }
}
