/*
 * Builds and holds the per-client FilterMasaViewModel items, orders them, tracks the selected one,
 * and exposes the client setting an editor binds to. With more than one item selected, it hands
 * out a shared ClientSettingModel and copies each change of it into every selected item's own
 * setting. It also provides a bandwidth figure derived from the general settings, refreshed when
 * those are saved, and two rolling chart series shaped like those of each client item. Each item
 * gets a back reference to this workspace and reports selection through its Selected event.
 */
using CallaTec.Filter.Models;
using CallaTec.MVVM;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using CallaTec.Filter.Server.MVVMLibrary.ViewModels.Settings;
using CallaTec.Filter.Server.Data.Repository;

namespace CallaTec.Filter.Server.MVVMLibrary.ViewModels
{
    public class MasaWorkspaceViewModel : ViewModelBase
    {
        
        private ObservableCollection<FilterMasaViewModel> _MasaModels;
        private FilterMasaViewModel _SelectedMasaModel;
        public GeneralSettingsViewModel GeneralSetting;
        /// <summary>
        /// Loads the general settings from GeneralSettingRepository and passes them on with a null
        /// second argument.
        /// </summary>
        public MasaWorkspaceViewModel(List<FilterMasaModel> FilterMasaModels) : this(FilterMasaModels, new GeneralSettingsViewModel(new GeneralSettingRepository().GetGeneralSetting(), null))
        {
        }

        /// <summary>
        /// Shared setting returned by ClientSetting during multi-selection. Its change handler is
        /// attached at the end of the constructor and detached only while resetClientSetting clears
        /// it.
        /// </summary>
        ClientSettingModel commonClientSetting = new ClientSettingModel();
        public MasaWorkspaceViewModel(List<FilterMasaModel> FilterMasaModels,GeneralSettingsViewModel generalSetting)
        {
            ColumnCount = 60;
            _ReceivedValues = new ObservableCollection<double>();
            _SendedValues = new ObservableCollection<double>();
            // generalSetting is dereferenced on the next line, so it must be non-null; the
            // one-argument constructor reads the stored settings for it.
            GeneralSetting = generalSetting;
            // Saving the general settings' surrogate triggers the BandWidth refresh.
            GeneralSetting.generalSettingSurrogate.Saved += generalSettingSurrogate_Saved;
            List<FilterMasaModel> masaModelsSorted = new List<FilterMasaModel>();

            // Unless items snap to client number, the order is: the MasaNo 0 entry, then named
            // clients by name, then unnamed clients. For example, A (MasaNo 1), B (MasaNo 2), an
            // unnamed MasaNo 3 and MasaNo 0 end up as 0, A, B, 3. SingleOrDefault throws if more
            // than one entry has MasaNo 0. In the other case the given list order is kept.
            if (GeneralSetting.SnapToClientNumber == false)
            {

                FilterMasaModels = FilterMasaModels.OrderBy(u => u.ClientName).ToList();
                List<FilterMasaModel> recordsWithNullName = FilterMasaModels.Where(u => string.IsNullOrEmpty(u.ClientName) && u.MasaNo != 0).ToList();
                List<FilterMasaModel> recordsWithName = FilterMasaModels.Where(u => string.IsNullOrEmpty(u.ClientName) == false && u.MasaNo != 0).OrderBy(u => u.ClientName).ToList();
                var masaNoZero = FilterMasaModels.Where(u => u.MasaNo == 0).SingleOrDefault();

                masaModelsSorted.Add(masaNoZero);
                masaModelsSorted.AddRange(recordsWithName);
                masaModelsSorted.AddRange(recordsWithNullName);
            }
            else
                masaModelsSorted = FilterMasaModels;


            // Each item's MasaWorkspace is set before it is added, so its NetworkLimit can fall
            // back to the general setting.
            foreach (FilterMasaModel model in masaModelsSorted)
            {
                var vm = new FilterMasaViewModel(model);
                vm.MasaWorkspace = this;
                vm.Selected += model_Selected;
                MasaModels.Add(vm);
            }
            // Attached only after the items exist, because the handler walks MasaModels.
            commonClientSetting.PropertyChanged += CommonClientSetting_PropertyChanged;
        }

        /// <summary>
        /// Any change to the shared setting copies all ten fields, not just the changed one, into
        /// every selected item. An item without a setting first gets a new one through its
        /// ClientSetting setter, which wires that item's change handler. The selection is copied to
        /// a list before the loop.
        /// </summary>
        void CommonClientSetting_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            foreach (var item in MasaModels.Where(u => u.IsSelected).ToList())
            {
                if (item.ClientSetting == null)
                {
                    item.ClientSetting = new ClientSettingModel();
                   
                }
                item.ClientSetting.ContentFilterActive = commonClientSetting.ContentFilterActive;
                item.ClientSetting.DeclineRemovable = commonClientSetting.DeclineRemovable;
                item.ClientSetting.DefaultBlock = commonClientSetting.DefaultBlock;
                item.ClientSetting.NetworkLimit = commonClientSetting.NetworkLimit;
                item.ClientSetting.NetworkLimitTimer = commonClientSetting.NetworkLimitTimer;
                item.ClientSetting.NetworkUploadLimit = commonClientSetting.NetworkUploadLimit;
                item.ClientSetting.NetworkUploadLimitTimer = commonClientSetting.NetworkUploadLimitTimer;
                item.ClientSetting.SendUsbChanges = commonClientSetting.SendUsbChanges;
                item.ClientSetting.SettingsActive = commonClientSetting.SettingsActive;
                item.ClientSetting.FilterActive = commonClientSetting.FilterActive;
            }
        }

        void generalSettingSurrogate_Saved(object sender, EventArgs e)
        {
            OnPropertyChanged("BandWidth");

        }

        #region Properties
        /// <summary>
        /// Scales the general BandWidth by 128; for example, 8 gives 1024. Only
        /// generalSettingSurrogate_Saved raises its change.
        /// </summary>
        public int BandWidth { get { return GeneralSetting.BandWidth*128; } }
        #endregion


        /// <summary>
        /// Fires only when an item's IsSelected becomes true. This property therefore holds the
        /// most recently selected item, even after that item is deselected.
        /// </summary>
        void model_Selected(object sender, EventArgs e)
        {
            SelectedMasaModel = (FilterMasaViewModel)sender;

        }
        #region Graph Properties
        ObservableCollection<double> _ReceivedValues;
        ObservableCollection<double> _SendedValues;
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
        public double ReceivedLastRemovedValue { get; set; }
        public double SendedLastRemovedValue { get; set; }
        /// <summary>
        /// Length cap for the workspace series, set to 60 by the constructor.
        /// </summary>
        public int ColumnCount { get; set; }
        #endregion
        #region Db Properties
        /// <summary>
        /// Created on first read, so the constructor's loop can add items to it without prior
        /// setup.
        /// </summary>
        public ObservableCollection<FilterMasaViewModel> MasaModels
        {
            get
            {
                if (_MasaModels == null)
                    _MasaModels = new ObservableCollection<FilterMasaViewModel>();
                return _MasaModels;
            }
            set
            {
                _MasaModels = value;
                OnPropertyChanged("MasaModels");
            }
        }
        public FilterMasaViewModel SelectedMasaModel
        {
            get
            {
                return _SelectedMasaModel;
            }
            // Changing the selected item also refreshes ClientSetting, which resolves through it.
            set
            {
                _SelectedMasaModel = value;
                OnPropertyChanged("SelectedMasaModel");
                OnPropertyChanged("ClientSetting");
            }
        }
        #endregion

        #region UI Properties
        /// <summary>
        /// With two or more items selected, each read clears the shared setting to defaults and
        /// returns it, so values entered earlier in a multi-selection do not persist into the next
        /// read. With one or no items selected, it returns SelectedMasaModel's own setting, or null
        /// when nothing has been selected yet.
        /// </summary>
        public ClientSettingModel ClientSetting
        {
            get
            {
                int selecteditemCount = MasaModels.Where(u => u.IsSelected).ToList().Count;
                if (selecteditemCount > 1)
                {
                    resetClientSetting();
                    return commonClientSetting;
                }
                if (SelectedMasaModel != null)
                    return SelectedMasaModel.ClientSetting;
                else
                    return null;
            }
        }
        #endregion
        /// <summary>
        /// Detaches the fan-out handler while clearing, so the defaults are not copied into the
        /// selected items, then reattaches it.
        /// </summary>
        public void resetClientSetting()
        {
            commonClientSetting.PropertyChanged -= CommonClientSetting_PropertyChanged;
            commonClientSetting.ContentFilterActive = false;
            commonClientSetting.DeclineRemovable = false;
            commonClientSetting.DefaultBlock = false;
            commonClientSetting.FilterActive = false;
            commonClientSetting.NetworkLimit = 0;
            commonClientSetting.NetworkLimitTimer = 0;
            commonClientSetting.NetworkUploadLimit = 0;
            commonClientSetting.NetworkUploadLimitTimer = 0;
            commonClientSetting.SendUsbChanges = false;
            commonClientSetting.SettingsActive = false;
            commonClientSetting.PropertyChanged += CommonClientSetting_PropertyChanged;

        }
        #region Insertable Chart functions
        /// <summary>
        /// Ignores the value if the series has been set to null. Otherwise it keeps at most
        /// ColumnCount values and moves each dropped oldest value into ReceivedLastRemovedValue;
        /// with ColumnCount 60 and 61 values, one value is removed.
        /// </summary>
        public void InsertReceivedItem(double item)
        {
            if (ReceivedValues is null)
                return;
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
        /// Same null guard and rolling window as InsertReceivedItem, applied to the sent series.
        /// </summary>
        public void InsertSendedItem(double item)
        {
            if (SendedValues is null)
                return;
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
        #endregion

    }
}
