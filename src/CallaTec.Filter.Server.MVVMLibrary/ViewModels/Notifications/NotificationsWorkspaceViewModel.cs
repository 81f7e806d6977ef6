/*
 * Holds the notification list shown to the user, newest first, together with the currently
 * displayed item and the "don't show" setting. Notifications arrive through AddNotification and
 * are inserted under syncObj, which caps the list at 999 entries. Each new item is wired so that
 * selecting it sets CurrentNotification. A remove request drops the item along with every related
 * item, such as other notifications about the same URL or the same TLD name. Removal calls
 * RemovedNotification on each detail and moves CurrentNotification to the new first item.
 */
using CallaTec.Filter.Server.MVVMLibrary.MVVM;
using CallaTec.MVVM;
using System;
using System.Windows.Media.Imaging;
using CallaTec.Filter.Server.Data.Surrogates;
using System.Collections.ObjectModel;
using System.Linq;

namespace CallaTec.Filter.Server.MVVMLibrary.ViewModels.Notifications
{
    public class NotificationsWorkspaceViewModel : ViewModelBase
    {
        private GeneralSettingSurrogate _GeneralSetting;
        private ObservableCollection<NotificationViewModel> _Notifications;
        private ViewModelBase _currentNotification;
        private RelayCommand _CloseCommand;
        private ObservableCollection<NotificationViewModel> _RecommendedSites;

        public event EventHandler Close, ShowPopup;

        /// <summary>
        /// Guards every change of Notifications made through AddNotification and model_RemoveMe, so
        /// an insert and a removal sweep cannot interleave.
        /// </summary>
        private object syncObj = new object();

        public NotificationsWorkspaceViewModel(GeneralSettingSurrogate generalSetting)
        {
            _GeneralSetting = generalSetting;
        }

        /// <summary>
        /// The UI flag is the inverse of the stored Notification setting. Every set writes the
        /// whole general setting through the repository immediately.
        /// </summary>
        public bool DontShowNotification
        {
            get
            {
                return !_GeneralSetting.Notification;
            }
            set
            {
                _GeneralSetting.Notification = !value;
                new Data.Repository.GeneralSettingRepository().SaveGeneralSetting(_GeneralSetting);
                OnPropertyChanged("DontShowNotification");
            }
        }

        public RelayCommand CloseCommand
        {
            get
            {
                if (_CloseCommand == null)
                {
                    _CloseCommand = new RelayCommand(param => OnClose(param));
                }
                return _CloseCommand;
            }
            set
            {
                _CloseCommand = value;
                OnPropertyChanged("CloseCommand");
            }
        }

        void OnClose(object param)
        {
            if (Close != null)
            {
                Close(this, EventArgs.Empty);
            }
        }

        public ViewModelBase CurrentNotification
        {
            get { return _currentNotification; }
            set
            {
                _currentNotification = value;
                OnPropertyChanged("CurrentNotification");
            }
        }

        public ObservableCollection<NotificationViewModel> Notifications
        {
            get
            {
                if (_Notifications == null)
                {
                    _Notifications = new ObservableCollection<NotificationViewModel>();
                }
                return _Notifications;
            }
            set
            {
                _Notifications = value;
                OnPropertyChanged("Notifications");
            }
        }

        public ObservableCollection<NotificationViewModel> RecommendedSites
        {
            get
            {
                if (_RecommendedSites == null)
                {
                    _RecommendedSites = new ObservableCollection<NotificationViewModel>();
                }
                return _RecommendedSites;
            }
            set
            {
                _RecommendedSites = value;
                OnPropertyChanged("RecommendedSites");
            }
        }

        public void RaiseShowPopupEvent()
        {
            if (ShowPopup != null)
            {
                ShowPopup(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Yeni bir bildirim oluşturuyor.
        /// </summary>

        public void AddNotification(NotificationDetailsViewModelBase DetailModel, string Text, BitmapSource Icon)
        {

            // BeginInvoke queues the insertion on the UI thread and returns before it happens.
            // This overload can therefore be called from any thread, and the item always has no
            // inline detail.
            System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                AddNotification(DetailModel, Text, Icon, null);
            }));
        }

        /// <summary>
        /// This overload does not switch threads, so calling it directly requires the UI thread,
        /// since Notifications is bound to the view.
        /// </summary>
        public void AddNotification(NotificationDetailsViewModelBase DetailModel, string Text, BitmapSource Icon, ViewModelBase InlineDetail)
        {
            lock (syncObj)
            {
                var model = new NotificationViewModel(DetailModel, Text, Icon);
                model.InlineDetail = InlineDetail;
                model.Selected += new EventHandler(model_Selected);
                model.RemoveMe += new EventHandler(model_RemoveMe);
                // Insertion at index 0 keeps the newest item first. When the count goes above 999,
                // the last, oldest item is removed. For example, 999 items plus one new item makes
                // 1000, so index 999 is removed and the count returns to 999.
                this.Notifications.Insert(0, model);
                if (this.Notifications.Count > 999)
                {
                    var Notificationdelete = this.Notifications[this.Notifications.Count - 1];
                    if (Notificationdelete != null)
                    {
                        // Unsubscribing with a new delegate works because delegates compare by
                        // target and method. The evicted item gets the same RemovedNotification
                        // call as a removed one, and its own events are cleared as well.
                        Notificationdelete.Selected -= new EventHandler(model_Selected);
                        Notificationdelete.RemoveMe -= new EventHandler(model_RemoveMe);
                        if (Notificationdelete.NotificationDetail != null)
                            Notificationdelete.NotificationDetail.RemovedNotification();
                        Notificationdelete.ClearEvents();
                        this.Notifications.Remove(Notificationdelete);
                    }
                }

            }
        }

        private void model_RemoveMe(object sender, EventArgs e)
        {
            lock (syncObj)
            {

                // The comparison key depends on the sender's detail. For content details it is the
                // chosen SelectedUrl, for website details it is URL, and for TLD details the
                // DisplayName captured in tldModelDetail is used instead.
                var model = sender as NotificationViewModel;
                TLDNotificationViewModel tldModelDetail = null;
                if (model.NotificationDetail is TLDNotificationViewModel)
                {
                    tldModelDetail = model.NotificationDetail as TLDNotificationViewModel;
                }
                //Silinecek bildirim urle göre aynı url ile falan karşılaştırmalar filan yapılıyor.
                //Şartlı çünkü bu yüzden üstteki ifleri yaptık. Biri content de biri website ama aynı urlye gitmek
                //istiyorlar. Buradan diğerini de sileceğiz. Aksi halde biri kalıyor görünüyor.
                var url = (model.NotificationDetail is ContentBlockedNotificationViewModel) ? (model.NotificationDetail as ContentBlockedNotificationViewModel).SelectedUrl : (model.NotificationDetail is WebsiteBlockedNotificationViewModel) ? (model.NotificationDetail as WebsiteBlockedNotificationViewModel).URL : "";
                // An item matches when it is the sender itself, or when it is a content item whose
                // AvailableURLs contains the key, or a website item whose URL equals the key. When
                // the sender is a TLD item, other TLD items with the same DisplayName also match.
                // The TLD test is reached only for items that are neither content nor website.
                var similarItems = this.Notifications.Where(u =>
                {
                    // The notification itself always goes, whatever its detail.
                    bool equal = u == model;
                    if (u.NotificationDetail is ContentBlockedNotificationViewModel ||
                        u.NotificationDetail is WebsiteBlockedNotificationViewModel)
                    {
                        //ilk url ile urller aynı ise sil.
                        if (u.NotificationDetail is ContentBlockedNotificationViewModel)
                        {
                            foreach (var avUrl in (u.NotificationDetail as ContentBlockedNotificationViewModel).AvailableURLs)
                            {
                                if (avUrl == url)
                                {
                                    equal = true;
                                    break;
                                }
                            }
                        }
                        else if (u.NotificationDetail is WebsiteBlockedNotificationViewModel)
                        {
                            var nt = u.NotificationDetail as WebsiteBlockedNotificationViewModel;
                            if (url == nt.URL)
                            {
                                equal = true;
                            }
                        }
                    }
                    else if (model.NotificationDetail is TLDNotificationViewModel)
                    {
                        if (u.NotificationDetail is TLDNotificationViewModel)
                        {
                            if (tldModelDetail != null && tldModelDetail.DisplayName == u.NotificationDetail.DisplayName)
                            {
                                equal = true;
                            }
                        }
                    }
                    return equal;
                });
                // ToList captures the matches first; removing from the collection while
                // enumerating the lazy Where would throw.
                foreach (var item in similarItems.ToList())
                {
                    item.RemoveMe -= new EventHandler(model_RemoveMe);
                    item.Selected -= new EventHandler(model_Selected);
                    if (item.NotificationDetail != null)
                        item.NotificationDetail.RemovedNotification();
                    this.Notifications.Remove(item);

                }

                // Once removal is done, CurrentNotification always points at the new first item,
                // or at null when the list is empty.
                if (this.Notifications.Count > 0)
                {
                    CurrentNotification = this.Notifications[0];
                }
                else
                {
                    CurrentNotification = null;
                }
            }
        }

        private void model_Selected(object sender, EventArgs e)
        {
            var model = sender as NotificationViewModel;
            this.CurrentNotification = model;
        }
    }
}
