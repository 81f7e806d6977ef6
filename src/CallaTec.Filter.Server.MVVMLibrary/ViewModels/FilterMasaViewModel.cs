/*
 * Wraps one FilterMasaModel for display, forwarding its property changes and its client setting's
 * changes as view-model notifications, and keeping two rolling series of received and sent amounts
 * for a chart. The model's DataReceived callback divides each length by 1024 and appends it to the
 * series, and each series is capped at ColumnCount entries with the oldest dropped. Selection
 * state drives the brushes and raises Selected, which the owning MasaWorkspaceViewModel uses to
 * track its current item. StartStopCommand, enabled only while the model is connected, sets the
 * model's NetworkStopped on a separate thread, asking for confirmation before a block.
 * MasaWorkspace must be assigned before NetworkLimit is read while client settings are inactive.
 */
using CallaTec.Filter.Models;
using CallaTec.MVVM;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CallaTec.Filter.Server.MVVMLibrary.ViewModels
{
    public class FilterMasaViewModel : ViewModelBase
    {
        private FilterMasaModel _Model;
        private bool _IsSelected;
        private ObservableCollection<double> _ReceivedValues;
        private ObservableCollection<double> _SendedValues;
        /// <summary>
        /// Local copy of the blocked state. It starts false, changes only in OnStartStop, and
        /// drives NetworkBlockIconVisibility.
        /// </summary>
        bool stop = false;
        RelayCommand _StartStopCommand;

        public event EventHandler Selected;
        /// <summary>
        /// Model is assigned through its setter, which subscribes Model_PropertyChanged, and the
        /// constructor also subscribes model_PropertyChanged, so both handlers run for each model
        /// change. The ClientSetting subscription is made directly on the passed model's setting,
        /// so that setting must be non-null here.
        /// </summary>
        public FilterMasaViewModel(FilterMasaModel model)
        {
            _ReceivedValues = new ObservableCollection<double>();
            _SendedValues = new ObservableCollection<double>();
            Model = model;
            model.ClientSetting.PropertyChanged += ClientSetting_PropertyChanged;
            ColumnCount = 60;
            model.PropertyChanged += model_PropertyChanged; ;
            Model.DataReceived += Model_DataReceived;
        }

        /// <summary>
        /// Re-raises the client setting's changes under this view model's names. Toggling
        /// SettingsActive switches NetworkLimit between the client value and the general value, and
        /// it also shows or hides the indicator.
        /// </summary>
        public void ClientSetting_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "SettingsActive")
            {
                OnPropertyChanged("NetworkLimit");
                OnPropertyChanged("ClientSettingIndicatorVisibility");
            }
            else if (e.PropertyName == "NetworkLimit")
            {
                OnPropertyChanged("NetworkLimit");
            }
        }
        /// <summary>
        /// Uses the client's own limit while its settings are active, otherwise the workspace's
        /// general limit, and multiplies it by 128. For example, a stored limit of 10 gives 1280.
        /// </summary>
        public double NetworkLimit
        {
            get
            {
                if (ClientSetting.SettingsActive)
                    return ClientSetting.NetworkLimit * 128;
                else
                    return MasaWorkspace.GeneralSetting.NetworkLimit * 128;
            }
        }
        /// <summary>
        /// Appends the value, then trims from the front so that at most ColumnCount values remain.
        /// With ColumnCount 60 and 61 values, eraseCount is 1 and the oldest value moves into
        /// ReceivedLastRemovedValue. A ColumnCount of zero or below turns trimming off.
        /// </summary>
        public void InsertReceivedItem(double item)
        {
            ReceivedValues.Add(item);
            if (ColumnCount > 0 && ColumnCount < ReceivedValues.Count)
            {
                // erase first column items
                int eraseCount = ReceivedValues.Count - ColumnCount;
                for (int i = 0; i < eraseCount; i++)
                {
                    ReceivedLastRemovedValue = ReceivedValues[0];
                    ReceivedValues.RemoveAt(0);
                }
            }
        }
        /// <summary>
        /// Same rolling window as InsertReceivedItem, applied to the sent series and
        /// SendedLastRemovedValue.
        /// </summary>
        public void InsertSendedItem(double item)
        {
            SendedValues.Add(item);
            if (ColumnCount > 0 && ColumnCount < SendedValues.Count)
            {
                // erase first column items
                int eraseCount = SendedValues.Count - ColumnCount;
                for (int i = 0; i < eraseCount; i++)
                {
                    SendedLastRemovedValue = SendedValues[0];
                    SendedValues.RemoveAt(0);
                }
            }
        }
        /// <summary>
        /// Maps model changes to the view-model properties that depend on them. A NetworkLimitState
        /// change also refreshes the icon visibility, and a GeneralSettings change refreshes
        /// NetworkLimit.
        /// </summary>
        void model_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if(e.PropertyName == "NetworkLimitState")
            {
                OnPropertyChanged("NetworkLimitState");
                OnPropertyChanged("NetworkLimitIconVisibility");
            }
            if (e.PropertyName == "ClientSetting")
            {
                OnPropertyChanged("ClientSetting");
            }
            if (e.PropertyName == "GeneralSettings")
            {
                OnPropertyChanged("NetworkLimit");
            }
            if (e.PropertyName == "ClientVersion")
            {
                OnPropertyChanged(e.PropertyName);
            }
        }

        public string ClientVersion
        {
            get => _Model.ClientVersion;
        }

        
        public ClientSettingModel ClientSetting
        {
            get
            {
                return _Model.ClientSetting;
            }
            // Moves the ClientSetting_PropertyChanged subscription from the old setting to the new
            // one, so only the current setting's changes reach this view model. A null value
            // leaves nothing subscribed.
            set
            {
                if (_Model.ClientSetting != null)
                    _Model.ClientSetting.PropertyChanged -= ClientSetting_PropertyChanged;

                _Model.ClientSetting = value;

                if (_Model.ClientSetting != null)
                    _Model.ClientSetting.PropertyChanged += ClientSetting_PropertyChanged;

            }
        }

        /// <summary>
        /// Visible while the model reports NetworkLimitState true, otherwise Collapsed. It is
        /// refreshed from model_PropertyChanged.
        /// </summary>
        public Visibility NetworkLimitIconVisibility {
            get {
                Visibility result = Visibility.Hidden;
                if (Model.NetworkLimitState)
                {
                    result = Visibility.Visible;
                }
                else
                {
                    result = Visibility.Collapsed;
                }
                return result;
            }
        }

        /// <summary>
        /// Integer division runs before each length becomes a double, so the fraction is dropped.
        /// For example, 2047 gives 1, and anything under 1024 gives 0.
        /// </summary>
        void Model_DataReceived(int recevieLen, int sendLen)
        {

            InsertReceivedItem((recevieLen / 1024));
            InsertSendedItem((sendLen / 1024));
        }
        public bool IsSelected
        {
            get { return _IsSelected; }
            // Selected is raised only when the value is true, so deselecting never changes the
            // workspace's SelectedMasaModel. The dependent brushes are refreshed on every set.
            set
            {
                _IsSelected = value;
                if (Selected != null && value)
                    Selected(this, new EventArgs());
                OnPropertyChanged("SelectedColor");
                OnPropertyChanged("LabelForeground");
                OnPropertyChanged("IsSelected");
            }
        }
        public ObservableCollection<double> ReceivedValues
        {
            get { return _ReceivedValues; }
            set
            {
                _ReceivedValues = value;
                OnPropertyChanged("ReceivedValues");
            }
        }
        public ObservableCollection<double> SendedValues
        {
            get { return _SendedValues; }
            set
            {
                _SendedValues = value;
                OnPropertyChanged("SendedValues");
            }
        }
        public FilterMasaModel Model
        {
            get { return _Model; }
            // Moves the Model_PropertyChanged subscription to the new model and refreshes
            // ClientSetting, which reads through the model. The new value is dereferenced, so it
            // must not be null.
            set
            {
                if (_Model != null)
                {
                    _Model.PropertyChanged -= Model_PropertyChanged;
                }
                _Model = value;
                _Model.PropertyChanged += Model_PropertyChanged;
                OnPropertyChanged("Model");
                OnPropertyChanged("ClientSetting");
            }
        }
        public Brush ConnectedColor
        {
            get
            {
                if (Model.Connected == false)
                    return Brushes.Red;
                return Brushes.Green;
            }
        }
        public Brush SelectedColor
        {
            get
            {
                if (IsSelected == false)
                    return Brushes.Transparent;
                return Brushes.Gray;
            }
        }
        public Brush LabelForeground
        {
            get
            {
                if (IsSelected == false)
                    return Brushes.Black;
                return Brushes.White;
            }
        }
        public long MasaNo
        {
            get { return Model.MasaNo; }
        }
        public string ClientName
        {
            get { return _Model.ClientName; }
        }
        public int SiteCheckedCount { get => Model.SiteCheckedCount; }
        
        public int SiteBlockedCount { get => Model.SiteBlockedCount; }
        
        public int SiteAllowedCount { get => Model.SiteAllowedCount; }

        /// <summary>
        /// Follows the local stop flag rather than the model, so it is Visible only after a
        /// confirmed block.
        /// </summary>
        public Visibility NetworkBlockIconVisibility
        {
            get {
                if (!stop)
                    return Visibility.Hidden;
                else
                    return Visibility.Visible;
            }
        }
        /// <summary>
        /// Collapsed when there is no client setting or when its settings are not active.
        /// </summary>
        public Visibility ClientSettingIndicatorVisibility
        {
            get {
                if (ClientSetting != null && ClientSetting.SettingsActive == true)
                    return Visibility.Visible;
                return Visibility.Collapsed;
            }
       }
        /// <summary>
        /// Created lazily on first read. Its execute and can-execute delegates route to OnStartStop
        /// and CanStartStop.
        /// </summary>
        public RelayCommand StartStopCommand
        {
            get
            {
                if (_StartStopCommand == null)
                {
                    _StartStopCommand = new RelayCommand(
                        param => OnStartStop(param),
                        param => CanStartStop(param)
                    );
                }
                return _StartStopCommand;
            }
            set
            {
                _StartStopCommand = value;
                OnPropertyChanged("StartStopCommand");
            }
        }
        /// <summary>
        /// The command is enabled only while the model reports a connection.
        /// </summary>
        bool CanStartStop(object param)
        {
            return _Model.Connected;
        }
        void OnStartStop(object param)
        {
            // The dialog runs on a new thread, so the command returns at once and the change
            // happens only after the answer. The wanted state is taken at the click, so two
            // prompts answered Yes both block rather than cancel out.
            bool block = !this.stop;
            Thread t = new Thread(() =>
            {
                // When unblocking, block is false and the short-circuit skips the dialog, so the
                // change applies without a prompt.
                if (!block || MessageBox.Show("İstemcinin internet bağlantısı engellenecek. Devam etmek istediğinizden emin misiniz?", "CallaTec Filter", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                {
                    // Sets the flag and stores it in the model in one step, so the local stop flag
                    // and the model's NetworkStopped match after every confirmed change.
                    _Model.NetworkStopped = this.stop = block;
                    // Raised from the worker thread rather than from the thread that ran the
                    // command.
                    OnPropertyChanged("NetworkBlockIconVisibility");
                }
            });
            t.Start();
        }
        /// <summary>
        /// A Connected change maps to ConnectedColor.
        /// </summary>
        void Model_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Connected")
                OnPropertyChanged("ConnectedColor");
            else
            {
                // burasına hangi property gelirse gelsin..
                OnPropertyChanged(e.PropertyName);
            }
        }
        /// <summary>
        /// Upper bound on each series' length; the constructor sets it to 60.
        /// </summary>
        public int ColumnCount { get; set; }
        public double ReceivedLastRemovedValue { get; set; }
        public double SendedLastRemovedValue { get; set; }

        /// <summary>
        /// Owning workspace, assigned by MasaWorkspaceViewModel after construction. NetworkLimit
        /// reads its general setting.
        /// </summary>
        public MasaWorkspaceViewModel MasaWorkspace { get; set; }

    }
}
