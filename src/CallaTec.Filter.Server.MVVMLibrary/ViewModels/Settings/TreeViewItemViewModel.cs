/*
 * A node in a settings tree that pairs an optional settings workspace with a lazily created list
 * of child nodes. Selecting the node, by setting IsSelected to true or by running SelectedCommand,
 * raises Selected with the node as sender. SaveChanges and IsValid walk the tree depth-first,
 * handling this node's workspace before recursing into its children.
 */
using CallaTec.Filter.Server.MVVMLibrary.MVVM;
using CallaTec.MVVM;
using System;
using System.Collections.ObjectModel;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace CallaTec.Filter.Server.MVVMLibrary.ViewModels.Settings
{
    public class TreeViewItemViewModel : ViewModelBase
    {
        #region Fields

        private bool _IsExpanded;
        private bool _IsSelected;
        private string _DisplayText;
        private ObservableCollection<TreeViewItemViewModel> _Childs;
        private ICommand _SelectedCommand;
        private BitmapSource _IconPath;

        #endregion Fields

        #region Constructors

        public TreeViewItemViewModel(string DisplayText, SettingsWorkspaceViewModelBase SettingViewModel) : this(DisplayText, false, false, null, null, SettingViewModel)
        { }

        public TreeViewItemViewModel(string DisplayText) : this(DisplayText, false, false, null, null, null)
        { }

        public TreeViewItemViewModel(string DisplayText, bool IsExpanded) : this(DisplayText, IsExpanded, false, null, null, null)
        { }

        public TreeViewItemViewModel(string DisplayText, bool IsExpanded, bool IsSelected) : this(DisplayText, IsExpanded, IsSelected, null, null, null)
        { }

        /// <summary>
        /// IsSelected is assigned before OnSelected is subscribed, so passing true here does not
        /// reach that handler. A null Childs is allowed because the getter creates an empty
        /// collection on first read.
        /// </summary>
        public TreeViewItemViewModel(string DisplayText, bool IsExpanded, bool IsSelected, ObservableCollection<TreeViewItemViewModel> Childs, EventHandler OnSelected, SettingsWorkspaceViewModelBase SettingViewModel)
        {
            this.DisplayText = DisplayText;
            this.IsExpanded = IsExpanded;
            this.IsSelected = IsSelected;
            this.Childs = Childs;
            Selected += OnSelected;
            this.SettingViewModel = SettingViewModel;
        }

        #endregion Constructors

        #region Properties

        public bool IsExpanded
        {
            get => _IsExpanded;
            // Setters raise change notification on every assignment, even when the value is
            // unchanged.
            set { _IsExpanded = value; OnPropertyChanged("IsExpanded"); }
        }
        public bool IsSelected
        {
            get => _IsSelected;
            set
            {
                _IsSelected = value;

                // Only true raises Selected, and assigning true again raises it again; false only
                // sends the property notification.
                if (value)
                {
                    OnSelected();
                }

                OnPropertyChanged("IsSelected");
            }
        }

        public string DisplayText
        {
            get => _DisplayText;
            set { _DisplayText = value; OnPropertyChanged("DisplayText"); }
        }
        public BitmapSource IconPath
        {
            get => _IconPath;
            set { _IconPath = value; OnPropertyChanged("IconPath"); }
        }

        public SettingsWorkspaceViewModelBase SettingViewModel { get; set; }

        public ObservableCollection<TreeViewItemViewModel> Childs
        {
            get
            {
                // Reading never returns null, and assigning null just makes the next read create a
                // fresh empty collection.
                if (_Childs == null)
                {
                    _Childs = new ObservableCollection<TreeViewItemViewModel>();
                }

                return _Childs;
            }

            set { _Childs = value; OnPropertyChanged("Childs"); }
        }
        public event EventHandler Selected;
        public ICommand SelectedCommand
        {
            get
            {
                // The command parameter is ignored, and the command is created once and then
                // cached.
                if (_SelectedCommand == null) { _SelectedCommand = new RelayCommand((m) => Select()); }

                return _SelectedCommand;
            }
        }

        #endregion Properties

        #region Methods

        /// <summary>
        /// Ejecuta el comando
        /// </summary>
        private void Select()
        {
            OnSelected();
        }

        /// <summary>
        /// Lanzar el evento Selected
        /// </summary>
        private void OnSelected()
        {
            Selected?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// Guarda los cambios hechos
        /// </summary>
        public void SaveChanges()
        {
            // The order is this workspace's save, then each child's recursive save, then disposal
            // of this workspace; the SettingViewModel reference itself is left in place.
            SettingViewModel?.SaveChanges();

            foreach (var setting in Childs)
            {
                setting.SaveChanges();
            }
            SettingViewModel?.Dispose();
        }
        protected override void OnDispose()
        {
            // Only this node's workspace is disposed here; child nodes are not touched.
            SettingViewModel?.Dispose();
            base.OnDispose();
        }
        public bool IsValid {
            get {
                bool isValid = true;
                // A node without a workspace counts as valid on its own account.
                if (SettingViewModel != null)
                {
                    isValid = SettingViewModel.IsValid;
                }
                // Children are checked only if this node is valid, and the loop stops at the first
                // invalid one. For children [valid, invalid, valid], the loop returns false after
                // the second, and the third is never evaluated.
                if (isValid)
                {
                    foreach (var item in Childs)
                    {
                        isValid = item.IsValid;
                        if (!isValid)
                        {
                            break;
                        }
                    }
                }
                return isValid;
            }
        }
        #endregion Methods
    }
}
