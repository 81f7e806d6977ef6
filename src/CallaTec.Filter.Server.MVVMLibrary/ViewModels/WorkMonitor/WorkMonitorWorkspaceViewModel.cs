/*
 * Builds the work monitor: a list of days, each holding 24 hour cells coloured by whether a work
 * status record exists for that hour and whether it marks the server as deactivated.
 * WorkMonitorWorkspaceViewModel loads the general setting once, relays its property change
 * notifications, and rebuilds Days whenever either report bound changes. Each DayItemViewModel
 * queries the repository itself for its date, so a refresh over N days runs N queries.
 */
using CallaTec.Filter.Server.Data.Repository;
using CallaTec.Filter.Server.Data.Surrogates;
using CallaTec.MVVM;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;

namespace CallaTec.Filter.Server.MVVMLibrary.ViewModels.WorkMonitor
{
    public class DayItemViewModel : ViewModelBase
    {
        public DayItemViewModel(DateTime date)
        {
            _Date = date;

            WorkStatusRepository workRepo = new WorkStatusRepository();
            List<WorkStatusSurrogate> works = workRepo.GetWorkStatuses(date);
            // Hours 0 to 23 inclusive, so every day has exactly 24 cells, including hours with no
            // record.
            for (int i = 0; i <= 23; i++)
            {
                // Take(1) keeps SingleOrDefault from throwing when several records share an hour;
                // the first one is used.
                var work = works.Where(u => u.Hour == i).Take(1).SingleOrDefault();
                if (work != null)
                    Hours.Add(new HourItemViewModel(true, i, work.ServerDeActive));
                else
                    Hours.Add(new HourItemViewModel(false, i, false));
            }
        }

        private ObservableCollection<HourItemViewModel> _Hours;
        private DateTime _Date;

        public string Date
        {
            get { return _Date.ToString("dd.MM.yyyy dddd"); }
        }

        public ObservableCollection<HourItemViewModel> Hours
        {
            get
            {
                if (_Hours == null)
                    _Hours = new ObservableCollection<HourItemViewModel>();
                return _Hours;
            }
            set
            {
                _Hours = value;
                OnPropertyChanged("Hours");
            }
        }
    }

    public class HourItemViewModel : ViewModelBase
    {
        public HourItemViewModel(bool worked, int hour, bool serverdeactive)
        {
            Worked = worked;
            Hour = hour;
            ServerDeActive = serverdeactive;
        }

        /// <summary>
        /// Gray for no record, green for a record with the server active, red for a record with
        /// ServerDeActive set; only the Worked setter re-raises Color.
        /// </summary>
        public System.Windows.Media.Brush Color
        {
            get
            {
                if (Worked == false)
                    return System.Windows.Media.Brushes.Gray;
                else if (ServerDeActive == false)
                    return System.Windows.Media.Brushes.Green;
                else
                    return System.Windows.Media.Brushes.Red;
            }
        }

        private int _Hour;
        public int Hour
        {
            get { return _Hour; }
            set { _Hour = value; OnPropertyChanged("Hour"); }
        }

        private bool _Worked;
        public bool Worked
        {
            get { return _Worked; }
            set
            {
                _Worked = value;
                OnPropertyChanged("Worked");
                OnPropertyChanged("Color");
            }
        }

        private bool _ServerDeActive;
        public bool ServerDeActive
        {
            get { return _ServerDeActive; }
            set { _ServerDeActive = value; OnPropertyChanged("ServerDeActive"); }
        }
    }

    public class WorkMonitorWorkspaceViewModel : ViewModelBase
    {
        public WorkMonitorWorkspaceViewModel(DateTime reportStartTime, DateTime reportEndTime)
        {
            GeneralSettingRepository generalSettingRepo = new GeneralSettingRepository();
            generalSetting = generalSettingRepo.GetGeneralSetting();

            // Property names are relayed unchanged, so bindings to same-named properties here,
            // such as ConnectedCount or LastVersion, update when the setting changes.
            generalSetting.PropertyChanged += generalSetting_PropertyChanged;

            // Setting the start triggers Refresh while the end is still DateTime.MinValue, so that
            // pass adds no days; setting the end then refreshes again over the full range.
            ReportStartTime = reportStartTime;
            ReportEndTime = reportEndTime;
        }

        void generalSetting_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            this.OnPropertyChanged(e.PropertyName);
        }

        private DateTime _ReportStartTime;
        public DateTime ReportStartTime
        {
            get { return _ReportStartTime; }
            set
            {
                // An unchanged value neither notifies nor refreshes.
                if (_ReportStartTime != value)
                {
                    _ReportStartTime = value;
                    OnPropertyChanged("ReportStartTime");
                    this.Refresh();
                }
            }
        }

        private DateTime _ReportEndTime;
        public DateTime ReportEndTime
        {
            get { return _ReportEndTime; }
            set
            {
                if (_ReportEndTime != value)
                {
                    _ReportEndTime = value;
                    OnPropertyChanged("ReportEndTime");
                    this.Refresh();
                }
            }
        }
        public int ConnectedCount
        {
            get
            {
                // The stored count is reduced by one and kept at zero: a stored 3 shows 2, a
                // stored 0 shows 0.
                if (generalSetting.ConnectedCount == 0) return 0;
                return generalSetting.ConnectedCount - 1;
            }
        }

        private ObservableCollection<DayItemViewModel> _Days;
        public ObservableCollection<DayItemViewModel> Days
        {
            get
            {
                if (_Days == null)
                    _Days = new ObservableCollection<DayItemViewModel>();
                return _Days;
            }
            set
            {
                _Days = value;
                OnPropertyChanged("Days");
            }
        }


        private string _ConnectedClientCount;
        public string ConnectedClientCount
        {
            get { return _ConnectedClientCount; }
            set
            {
                _ConnectedClientCount = value;
                OnPropertyChanged("ConnectedClientCount");
            }
        }

        public string LastUpToDate
        {
            get
            {
                if (generalSetting.UpToDate.HasValue)
                {
                    return generalSetting.UpToDate.Value.ToString("dd.MM.yyyy HH:mm");
                }
                // Empty text when the setting has no UpToDate value.
                return "";
            }
        }
        private GeneralSettingSurrogate generalSetting = null;

        private string _LastUpToDate;

        private string _LastVersion;
        public string LastVersion
        {
            get { return generalSetting.LastVersion; }
        }

        /// <summary>
        /// Clears and rebuilds every day from the repository, then re-notifies the three properties
        /// that read the general setting.
        /// </summary>
        internal void Refresh()
        {
            Days.Clear();
            // Both bounds are inclusive; when the start is after the end, Days stays empty.
            for (DateTime date = ReportStartTime; date <= ReportEndTime; date = date.AddDays(1))
            {
                Days.Add(new DayItemViewModel(date));
            }

            OnPropertyChanged("ConnectedCount");
            OnPropertyChanged("LastUpToDate");
            OnPropertyChanged("LastVersion");
        }
    }
}
