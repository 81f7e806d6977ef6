/*
 * Lists one day's IP logs and lets the user reload, export or trigger an update of them. The
 * constructor fills the list once for the given date; after that, changing Date reloads it from a
 * fresh repository query. The update command raises IpLogUpdate on a worker thread, keeps itself
 * disabled meanwhile, and then refreshes the list on the UI dispatcher. Export only raises
 * ExportIpLogs with a null file name and the current date.
 */
using System.Collections.ObjectModel;
using CallaTec.MVVM;
using System;
using System.Threading;
using CallaTec.Filter.Server.Data.Surrogates;
using CallaTec.Filter.Server.Data.Repository;
using System.Windows;

namespace CallaTec.Filter.Server.MVVMLibrary.ViewModels.IPLogs
{
    public class IPLogWorkspaceViewModel : ViewModelBase
    {


        public delegate void ExportIplogsDelegate(string FileName, DateTime date);
        public event ExportIplogsDelegate ExportIpLogs;

        public event EventHandler IpLogUpdate;

        DateTime _Date;
        ObservableCollection<IPLogViewModel> _Iplogs;
        RelayCommand _ExportCommand;
        /// <summary>
        /// While the constructor sets Date, firstLoad is still true, so the setter loads nothing;
        /// the constructor then loads the chosen day's logs once.
        /// </summary>
        bool firstLoad = true;
        DateTime dateTime;

        public IPLogWorkspaceViewModel(DateTime dateTime)
        {
            this.Date = dateTime;
            firstLoad = false;
            Refresh();
        }

        public DateTime Date
        {
            get
            {
                return _Date;
            }

            set
            {
                // Reloads only when the date really changes, and does so before _Date is updated,
                // so LoadIpLogs is given value directly; setting the same day again leaves the
                // list untouched.
                if (value != _Date && !firstLoad)
                {
                    LoadIpLogs(value);
                }
                _Date = value;
                OnPropertyChanged("Date");
            }
        }

        /// <summary>
        /// Builds a new repository on each call, then clears the bound collection in place and
        /// refills it, so bindings to IpLogs keep the same instance.
        /// </summary>
        private void LoadIpLogs(DateTime date)
        {
            var logs = (new IpLogRepository()).GetIpLogs(date);

            IpLogs.Clear();
            foreach (var log in logs)
            {
                IpLogs.Add(new IPLogViewModel(log));
            }
        }

        public ObservableCollection<IPLogViewModel> IpLogs
        {
            get
            {
                // Created lazily so LoadIpLogs can fill it before any setter has run.
                if (_Iplogs == null)
                {
                    _Iplogs = new ObservableCollection<IPLogViewModel>();
                }

                return _Iplogs;
            }

            set
            {
                _Iplogs = value;
                OnPropertyChanged("IpLogs");
            }
        }

        RelayCommand _UpdateCommand;
        bool cantUpdateIpLog = false;
        public RelayCommand UpdateCommand
        {
            get
            {
                if (_UpdateCommand == null)
                {
                    _UpdateCommand = new RelayCommand(
                        param => OnUpdateCommand(param),
                        param => CanUpdateCommand(param));
                }
                return _UpdateCommand;
            }
            set
            {
                _UpdateCommand = value;
                OnPropertyChanged("UpdateCommand");
            }
        }
        private bool CanUpdateCommand(object param)
        {
            return !cantUpdateIpLog;
        }

        private void OnUpdateCommand(object param)
        {
            // With no subscribers the command does nothing and the list is not reloaded.
            if (IpLogUpdate != null)
            {
                // IpLogUpdate handlers run on this background thread, not on the UI thread. From
                // the click until they are done, cantUpdateIpLog disables the command, so a
                // second update cannot start.
                cantUpdateIpLog = true;
                Thread thread = new Thread(() =>
                {
                    UpdateCommand.RaiseCanExecuteChanged();
                    IpLogUpdate(this, EventArgs.Empty);
                    cantUpdateIpLog = false;
                    UpdateCommand.RaiseCanExecuteChanged();
                    // Refresh touches the bound collection, so it is sent back to the UI thread;
                    // Invoke blocks the worker until the reload ends.
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        Refresh();
                    }));
                });
                thread.Start();
            }
        }

        public RelayCommand ExportCommand
        {
            get
            {
                if (_ExportCommand == null)
                    _ExportCommand = new RelayCommand(OnExport, CanExport);
                return _ExportCommand;
            }
        }

        private bool CanExport(object obj)
        {
            return true;
        }

        private void OnExport(object obj)
        {
            // Passes null as the file name; the handler receives only the date currently selected.
            ExportIpLogs(null, Date);
        }

        /// <summary>
        /// Reloads the currently selected date; called once by the constructor and again after each
        /// update.
        /// </summary>
        public void Refresh()
        {
            LoadIpLogs(Date);
        }
    }
}
