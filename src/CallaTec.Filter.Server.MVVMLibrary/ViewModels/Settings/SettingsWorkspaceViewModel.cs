/*
 * Hosts the settings window. It builds a settings tree from the general settings passed in, shows
 * whichever workspace the tree selects, and passes the tree's change notifications for websites,
 * words, processes and TLD rules on to its own subscribers. The OK command saves through the tree
 * and the Cancel command discards through it; both then raise CloseWindow with null event
 * arguments. Saving, cancelling and CanSave all read the tree's backing field, so they depend on
 * the SettingsTreeViewViewModel getter having been read first, because only that getter creates
 * and wires the tree.
 */
using CallaTec.Filter.Models;
using CallaTec.Filter.Server.Data.Surrogates;
using CallaTec.Filter.Server.MVVMLibrary.MVVM;
using CallaTec.MVVM;
using System;
using System.Collections.Generic;

namespace CallaTec.Filter.Server.MVVMLibrary.ViewModels.Settings
{
    public class SettingsWorkspaceViewModel : ViewModelBase
    {
        #region Events

        /// <summary>
        /// Raised with the changed-site list received from the tree; the delegate type is declared
        /// on WebSiteSettingsWorkspaceViewModel.
        /// </summary>
        public event WebSiteSettingsWorkspaceViewModel.WebSitesChangedDelegate WebSitesChanged;

        public event EventHandler WordsChanged;

        public event EventHandler ProcessesChanged;

        public event TLDChangesDelegate TLDChanges;

        /// <summary>
        /// Raised once OK has saved or Cancel has discarded; sender is this view model and the
        /// event arguments are null.
        /// </summary>
        public event EventHandler CloseWindow;

        #endregion

        #region Constructor

        public SettingsWorkspaceViewModel(GeneralSettingsViewModel generalSettingViewModel)
        {
            _generalSettingsViewModel = generalSettingViewModel;
        }

        private SettingsTreeviewViewModel _SettingsTreeViewViewModel;
        private SettingsWorkspaceViewModelBase _CurrentWorkSpace;
        private RelayCommand _OkCommand;
        private RelayCommand _CancelCommand;
        /// <summary>
        /// Kept only to hand to the tree when the getter first creates it.
        /// </summary>
        private GeneralSettingsViewModel _generalSettingsViewModel;

        public SettingsTreeviewViewModel SettingsTreeViewViewModel
        {
            get
            {
                // The tree is built once, on first read, and its events are subscribed at that
                // moment only, so the handlers are never attached twice.
                if (_SettingsTreeViewViewModel == null)
                {
                    _SettingsTreeViewViewModel = new SettingsTreeviewViewModel(_generalSettingsViewModel);
                    _SettingsTreeViewViewModel.WorkspaceChanged += _SettingsTreeViewViewModel_WorkspaceChanged;
                    _SettingsTreeViewViewModel.WebSitesChanged += _SettingsTreeViewViewModel_WebSitesChanged;
                    _SettingsTreeViewViewModel.WordsChanged += _SettingsTreeViewViewModel_WordsChanged;
                    _SettingsTreeViewViewModel.ProcessesChanged += _SettingsTreeViewViewModel_ProcessesChanged;
                    _SettingsTreeViewViewModel.TLDChanges += _SettingsTreeViewViewModel_TLDChanges;
                    // If the tree has at least one item, the first item's setting view model
                    // becomes the initial workspace; if it has none, CurrentWorkSpace stays null
                    // until the tree raises WorkspaceChanged.
                    if (_SettingsTreeViewViewModel.TreeViewItemViewModels.Count > 0)
                    {
                        _SettingsTreeViewViewModel_WorkspaceChanged(_SettingsTreeViewViewModel.TreeViewItemViewModels[0].SettingViewModel);
                    }
                }
                return _SettingsTreeViewViewModel;
            }
        }

        /// <summary>
        /// Passes the tree's TLD rule list unchanged to outside subscribers; nothing is raised when
        /// none are attached.
        /// </summary>
        private void _SettingsTreeViewViewModel_TLDChanges(List<TLDRuleSurrogate> ChangesTLDs)
        {
            if (TLDChanges != null)
                TLDChanges(ChangesTLDs);
        }

        private void _SettingsTreeViewViewModel_ProcessesChanged(object sender, EventArgs e)
        {
            ProcessesChanged?.Invoke(sender, e);
        }

        private void _SettingsTreeViewViewModel_WordsChanged(object sender, EventArgs e)
        {
            if (WordsChanged != null)
                WordsChanged(sender, e);

        }

        private void _SettingsTreeViewViewModel_WebSitesChanged(List<ChangedSiteModel> sites)
        {
            if (WebSitesChanged != null)
                WebSitesChanged(sites);
        }



        ~SettingsWorkspaceViewModel()
        {
            CurrentWorkSpace = null;
        }

        #endregion

        private void _SettingsTreeViewViewModel_WorkspaceChanged(SettingsWorkspaceViewModelBase Workspace)
        {
            CurrentWorkSpace = Workspace;
        }

        public SettingsWorkspaceViewModelBase CurrentWorkSpace
        {
            get
            {
                return _CurrentWorkSpace;
            }
            set
            {
                _CurrentWorkSpace = value;
                // Notifies bindings, so the view swaps the displayed workspace each time the tree
                // changes selection.
                OnPropertyChanged(nameof(CurrentWorkSpace));
            }
        }

        public RelayCommand OkCommand
        {
            get
            {
                if (_OkCommand == null)
                {
                    // CanSave is the can-execute check, so OK is enabled only while the tree
                    // reports IsValid.
                    _OkCommand = new RelayCommand(param => SaveAll(param), param => CanSave);
                }

                return _OkCommand;
            }
        }

        private void SaveAll(object param)
        {
            // The tree saves before CloseWindow is raised; if SaveChanges throws, CloseWindow is
            // not raised.
            _SettingsTreeViewViewModel.SaveChanges();
            CloseWindow?.Invoke(this, null);
        }

        public RelayCommand CancelCommand
        {
            get
            {
                if (_CancelCommand == null)
                {
                    // Created without a can-execute predicate, unlike OkCommand.
                    _CancelCommand = new RelayCommand(param => Close(param));
                }

                return _CancelCommand;
            }
        }

        private void Close(object param)
        {
            _SettingsTreeViewViewModel.CancelChanges();
            CloseWindow?.Invoke(this, null);
        }

        public bool CanSave
        {
            get
            {
                Console.WriteLine("CanSave");
                return _SettingsTreeViewViewModel.IsValid;
            }
        }
    }
}
