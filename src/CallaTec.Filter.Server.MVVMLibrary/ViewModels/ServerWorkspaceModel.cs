/*
 * Builds the server's main workspace: it creates the masa, work monitor, IP log and recommended
 * site child workspaces and exposes lazily created menu commands. Most commands only raise an
 * outward event (update check, exit, licence change) or open a window through WindowController, so
 * the host does the real work. Each settings window gets a fresh settings view model whose change
 * events (web sites, words, processes, TLD rules) are re-raised through this model's own events,
 * so subscribers attach here once. MainWindow, Version, NotificationWorkspaceViewModel and
 * ExcludedProgressViewModel are assigned from outside and must be set before the commands that use
 * them run.
 */
using CallaTec.Filter.Commons;
using CallaTec.Filter.Models;
using CallaTec.Filter.Server.Data.Surrogates;
using CallaTec.Filter.Server.MVVMLibrary.Controllers;
using CallaTec.Filter.Server.MVVMLibrary.ViewModels.IPLogs;
using CallaTec.Filter.Server.MVVMLibrary.ViewModels.Notifications;
using CallaTec.Filter.Server.MVVMLibrary.ViewModels.RecommendedSites;
using CallaTec.Filter.Server.MVVMLibrary.ViewModels.Settings;
using CallaTec.Filter.Server.MVVMLibrary.ViewModels.WorkMonitor;
using CallaTec.MVVM;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Windows;

namespace CallaTec.Filter.Server.MVVMLibrary.ViewModels
{
    public class ServerWorkspaceModel : ViewModelBase
    {
        public delegate void MenuCommand(string command);
        /// <summary>
        /// Public delegate field invoked by OnLicenceCommand with the command parameter; when
        /// nothing is assigned, the command does nothing.
        /// </summary>
        public MenuCommand LicenceMenuCommand;

        #region Events
        public event EventHandler UpdateCheck;
        public event EventHandler AppExit;
        public event EventHandler ShowAbout;
        public event WebSiteSettingsWorkspaceViewModel.WebSitesChangedDelegate WebSitesChanged;
        public event TLDChangesDelegate TLDChanges;
        public event EventHandler WordsChanged;
        public event EventHandler ProcessesChanged;
        public event EventHandler ChangeLicence;
        #endregion

        /// <summary>
        /// The work monitor range is the seven days before today through today; if today is the
        /// 10th it covers the 3rd to the 10th, eight days, because Refresh includes both ends.
        /// </summary>
        public ServerWorkspaceModel(List<FilterMasaModel> FilterMasaModels, GeneralSettingsViewModel generalSetting)
        {
            // Kept so that each settings window opened later is built on the same general settings
            // instance.
            _generalSettings = generalSetting;

            MasaWorkspace = new MasaWorkspaceViewModel(FilterMasaModels, generalSetting);
            // Lets ClientSettingVisible be re-read by bindings whenever the selected masa model
            // changes.
            this.MasaWorkspace.PropertyChanged += MasaWorkspace_PropertyChanged;

            // Date truncates to midnight, so both report bounds are whole days and the day loop in
            // Refresh reaches the end date exactly.
            var reportEndDate = DateTime.Now.Date;
            var reportStartTime = reportEndDate.AddDays(-7);

            WorkMonitorViewModel = new WorkMonitorWorkspaceViewModel(reportStartTime, reportEndDate.Date);
            IpLogsViewModel = new IPLogWorkspaceViewModel(reportEndDate.Date);
            RecommendedSiteWorkspace = new RecommendedSiteWorkspaceViewModel(generalSetting);
        }

        private void MasaWorkspace_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName =="SelectedMasaModel")
            {
                this.OnPropertyChanged("ClientSettingVisible");
            }
        }

        #region Properties

        private int _NotificationTabItemSelected = 0;
        public int NotificationTabItemSelected
        {
            set { _NotificationTabItemSelected = value; OnPropertyChanged("NotificationTabItemSelected"); }
            get { return _NotificationTabItemSelected; }
        }

        /// <summary>
        /// Always Visible; the notification raised on masa selection changes still makes bindings
        /// re-query it.
        /// </summary>
        public Visibility ClientSettingVisible
        {
            get
            {
                return Visibility.Visible;
            }
        }

        private NotificationsWorkspaceViewModel _NotificationWorkspaceViewModel;
        public NotificationsWorkspaceViewModel NotificationWorkspaceViewModel
        {
            get { return _NotificationWorkspaceViewModel; }
            set { _NotificationWorkspaceViewModel = value; OnPropertyChanged("NotificationWorkspaceViewModel"); }
        }

        private WorkMonitorWorkspaceViewModel _WorkMonitorViewModel;
        public WorkMonitorWorkspaceViewModel WorkMonitorViewModel
        {
            get { return _WorkMonitorViewModel; }
            set { _WorkMonitorViewModel = value; OnPropertyChanged("WorkMonitorViewModel"); }
        }

        private IPLogWorkspaceViewModel _IpLogsViewModel;
        public IPLogWorkspaceViewModel IpLogsViewModel
        {
            get { return _IpLogsViewModel; }
            set { _IpLogsViewModel = value; OnPropertyChanged("IpLogsViewModel"); }
        }

        private MasaWorkspaceViewModel _MasaWorkspace;
        public MasaWorkspaceViewModel MasaWorkspace
        {
            get
            {
                return _MasaWorkspace;
            }
            set
            {
                _MasaWorkspace = value;
                OnPropertyChanged("MasaWorkspace");
            }
        }

        private RecommendedSiteWorkspaceViewModel _RecommendedSiteWorkspace;
        public RecommendedSiteWorkspaceViewModel RecommendedSiteWorkspace
        {
            get { return _RecommendedSiteWorkspace; }
            set
            {
                _RecommendedSiteWorkspace = value;
                OnPropertyChanged("RecommendedSiteWorkspace");
            }
        }

        #endregion

        #region Commands

        private RelayCommand _LicenceCommand;
        public RelayCommand LicenceCommand
        {
            get
            {
                // Created on first access and always executable; assigning the setter replaces it
                // and notifies bindings.
                if (_LicenceCommand == null)
                    _LicenceCommand = new RelayCommand(param => OnLicenceCommand(param), param => true);
                return _LicenceCommand;
            }
            set
            {
                _LicenceCommand = value;
                OnPropertyChanged("LicenceCommand");
            }
        }

        private void OnLicenceCommand(object param)
        {
            // A non-string parameter throws InvalidCastException here; a null parameter passes
            // through as null.
            string licencenumber = (string)param;

            if (LicenceMenuCommand != null)
            {
                LicenceMenuCommand(licencenumber);
            }
        }

        private RelayCommand _SettingsCommand;
        public RelayCommand SettingsCommand
        {
            get
            {
                // CanExecute reads settingWindowOpening, so the settings command is disabled from
                // the click until the window has been opened.
                if (_SettingsCommand == null)
                    _SettingsCommand = new RelayCommand(param => OnSettings(param), param => CanSettings(param));
                return _SettingsCommand;
            }
        }

        private RelayCommand _ExitCommand;
        public RelayCommand ExitCommand
        {
            get
            {
                if (_ExitCommand == null)
                    _ExitCommand = new RelayCommand((obj) => OnExit(obj));
                return _ExitCommand;
            }
            set
            {
                _ExitCommand = value;
                OnPropertyChanged("ExitCommand");
            }
        }

        private RelayCommand _UpdateCommand;
        public RelayCommand UpdateCommand
        {
            get
            {
                if (_UpdateCommand == null)
                    _UpdateCommand = new RelayCommand((obj) => OnUpdate(obj));
                return _UpdateCommand;
            }
            set
            {
                _UpdateCommand = value;
                OnPropertyChanged("UpdateCommand");
            }
        }

        private void OnUpdate(object obj)
        {
            if (UpdateCheck != null)
                UpdateCheck(this, EventArgs.Empty);
        }

        private RelayCommand _NotificationsCommand;
        public RelayCommand NotificationsCommand
        {
            get
            {
                if (_NotificationsCommand == null)
                    _NotificationsCommand = new RelayCommand((obj) => NotificationWorkspaceViewModel.RaiseShowPopupEvent());
                return _NotificationsCommand;
            }
        }

        private void OnExit(object obj)
        {
            // Listeners are notified before Shutdown so they can act while the application is
            // still running.
            if (AppExit != null)
                AppExit(this, EventArgs.Empty);

            Application.Current.Shutdown();
        }

        /// <summary>
        /// Set in OnSettings and cleared on the dispatcher once WindowController.OpenWindow
        /// returns.
        /// </summary>
        bool settingWindowOpening;
        private bool CanSettings(object param)
        {
            return !settingWindowOpening;
        }

        GeneralSettingsViewModel _generalSettings;

        private void OnSettings(object param)
        {
            settingWindowOpening = true;

            // The new thread only queues the work with BeginInvoke and then ends; the view model
            // and window are created on the application dispatcher thread, where WPF objects must
            // be created.
            Thread thr = new Thread(() => Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)(() =>
               {
                   SettingsWorkspaceViewModel settingWorkspaceModel = new SettingsWorkspaceViewModel(_generalSettings);
                   // Each opening builds a new settings view model, so these forwarding handlers
                   // are attached to that instance only.
                   settingWorkspaceModel.WebSitesChanged += settingWorkspaceModel_WebSitesChanged;
                   settingWorkspaceModel.WordsChanged += settingWorkspaceModel_WordsChanged;
                   settingWorkspaceModel.ProcessesChanged += SettingWorkspaceModel_ProcessesChanged;
                   settingWorkspaceModel.TLDChanges += SettingWorkspaceModel_TLDChanges;

                   WindowController.OpenWindow(
                   "SettingsWindow",
                   settingWorkspaceModel, false, MainWindow);
                   settingWindowOpening = false;
               }

            )));
            thr.Start();
        }

        /// <summary>
        /// Re-raises the settings window's changed TLD rules; when nobody subscribes, the change is
        /// dropped.
        /// </summary>
        private void SettingWorkspaceModel_TLDChanges(List<TLDRuleSurrogate> ChangesTLDs)
        {
            if (TLDChanges != null)
                TLDChanges(ChangesTLDs);
        }

        private void SettingWorkspaceModel_ProcessesChanged(object sender, EventArgs e)
        {
            // Passes the original sender through, so subscribers see the settings view model
            // rather than this model.
            ProcessesChanged?.Invoke(sender, e);
        }

        private RelayCommand _AboutCommand;
        public RelayCommand AboutCommand
        {
            get
            {
                if (_AboutCommand == null)
                    _AboutCommand = new RelayCommand((obj) => OnAbout(obj));
                return _AboutCommand;
            }
            set
            {
                _AboutCommand = value;
                OnPropertyChanged("AboutCommand");
            }
        }

        public string Version { get; set; }
        public Window MainWindow { get; set; }

        private void OnAbout(object obj)
        {
            AboutViewModel aboutViewModel = new AboutViewModel();

            // Adds the current invocation list of ChangeLicence; handlers attached to
            // ChangeLicence after this call do not reach an already opened about window.
            if (ChangeLicence != null)
                aboutViewModel.ChangeLicenceEvent += ChangeLicence;

            aboutViewModel.Version = this.Version;

            // When no build info is found, Year and BuildDate are left unset on the about view
            // model.
            var buildInfo = BuildInfoAttribute.GetCurrentBuildInfo();
            if (buildInfo != null)
            {
                aboutViewModel.Year = buildInfo.BuildDate.Year.ToString();
                // The "f" format gives the long date with short time in the current culture.
                aboutViewModel.BuildDate = buildInfo.BuildDate.ToString("f");
            }

            WindowController.OpenWindow(
                "AboutWindow",
                aboutViewModel, true, MainWindow);
        }

        public ExcludedProgressViewModel ExcludedProgressViewModel { get; set; }

        private RelayCommand _RecommendProcessCommand;
        public RelayCommand RecommendProcessCommand
        {
            get
            {
                if (_RecommendProcessCommand == null)
                    _RecommendProcessCommand = new RelayCommand(param => OnRecommandProcess(param));
                return _RecommendProcessCommand;
            }
            set
            {
                _RecommendProcessCommand = value;
                OnPropertyChanged("RecommendProcessCommand");
            }
        }

        private void OnRecommandProcess(object param)
        {
            // Opens with whatever ExcludedProgressViewModel holds when the command runs.
            WindowController.OpenWindow(
                    "ExcludedProcessWindow",
                    ExcludedProgressViewModel, true, MainWindow);
        }

        void settingWorkspaceModel_WordsChanged(object sender, EventArgs e)
        {
            // Forwards the settings window's sender and arguments unchanged.
            if (WordsChanged != null)
                WordsChanged(sender, e);
        }

        void settingWorkspaceModel_WebSitesChanged(List<ChangedSiteModel> sites)
        {
            if (WebSitesChanged != null)
                WebSitesChanged(sites);
        }

        #endregion
    }
}
