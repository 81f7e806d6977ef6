/*
 * Builds the settings tree: it creates six settings workspaces, wraps each in a titled tree item
 * with an icon, and passes their change events on through its own events. Selecting an item raises
 * WorkspaceChanged with the workspace to show, found by descending through first children.
 * CanClosing asks for confirmation when any workspace has unsaved changes. SaveChanges and
 * CancelChanges dispose the items and suppress the finalizer, which otherwise disposes each item's
 * workspace.
 */
using CallaTec.MVVM;
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using CallaTec.Filter.Server.MVVMLibrary.MVVM;
using System.Windows;
using CallaTec.Filter.Utilities;
using CallaTec.Filter.Server.Data.Surrogates;

namespace CallaTec.Filter.Server.MVVMLibrary.ViewModels.Settings
{
    public delegate void WorkspaceChanged(SettingsWorkspaceViewModelBase context);
    public class SettingsTreeviewViewModel : ViewModelBase
    {
        public event WorkspaceChanged WorkspaceChanged;
        public event TLDChangesDelegate TLDChanges;
        public event EventHandler WordsChanged;
        public event EventHandler ProcessesChanged;
        public event WebSiteSettingsWorkspaceViewModel.WebSitesChangedDelegate WebSitesChanged;

        public SettingsTreeviewViewModel(GeneralSettingsViewModel generalSettingViewModel)
        {
            WordSettingsWorkspaceViewModel wordSettings = new WordSettingsWorkspaceViewModel();
            WebSiteSettingsWorkspaceViewModel allowedWebSitesVM = new WebSiteSettingsWorkspaceViewModel(true);
            WebSiteSettingsWorkspaceViewModel blockedWebSitesVM = new WebSiteSettingsWorkspaceViewModel(false);
            // The process workspace and the general settings workspace receive the same
            // GeneralSettingsViewModel, so changes made on either page are saved through that one
            // object.
            ProcessesSettingsWorkspaceViewModel allowedProcessSettingsWorkspaceViewModel = new ProcessesSettingsWorkspaceViewModel(generalSettingViewModel);
            TLDRuleSettingsWorkspaceViewModel tldRule = new TLDRuleSettingsWorkspaceViewModel();

            // Its ProcessesChanged is forwarded through this object's own ProcessesChanged event.
            allowedProcessSettingsWorkspaceViewModel.ProcessesChanged += AllowedProcessSettingsWorkSpace_ProcessesChanged;


            tldRule.TLDChanges += TLDRuleSettingWorkspace_TLDChanges;

            SettingsWorkspaceViewModelBase generalSettings = new GeneralSettingsWorkspaceViewModel(generalSettingViewModel);

            // Both site lists share one handler, so a subscriber to WebSitesChanged cannot tell
            // from the call which list changed.
            allowedWebSitesVM.WebSiteChanged += WebSitesChaged;
            blockedWebSitesVM.WebSiteChanged += WebSitesChaged;

            wordSettings.WordsChanged += WordSettingsWorkSpace_WordsChanged;


            TreeViewItemViewModel blockedWordsItem = new TreeViewItemViewModel("Yasak Kelimeler", false, false, null, ItemSelectionChanged, wordSettings)
            {
                IconPath = Resources.Resource.blockedwords.Bitmap2BitmapImage()
            };

            TreeViewItemViewModel allowedSitesItem = new TreeViewItemViewModel("İzin Verilen Siteler", false, false, null, ItemSelectionChanged, allowedWebSitesVM)
            {
                IconPath = Resources.Resource.allowedurl.Bitmap2BitmapImage()
            };
            TreeViewItemViewModel forbidenSitesItem = new TreeViewItemViewModel("Yasaklanan Siteler", false, false, null, ItemSelectionChanged, blockedWebSitesVM)
            {
                IconPath = Resources.Resource.blockedurl.Bitmap2BitmapImage()
            };

            // The third argument is the selected flag, as in AddWorkspace, so general settings is
            // the only item that starts selected.
            TreeViewItemViewModel generalSettingsItem = new TreeViewItemViewModel("Genel Ayarlar", false, true, null, ItemSelectionChanged, generalSettings)
            {
                IconPath = Resources.Resource.settings.Bitmap2BitmapImage()
            };

            TreeViewItemViewModel allowedApplicationsItem = new TreeViewItemViewModel("Uygulama izinleri", false, false, null, ItemSelectionChanged, allowedProcessSettingsWorkspaceViewModel)
            {
                IconPath = Resources.Resource.allowedapp.Bitmap2BitmapImage()
            };

            TreeViewItemViewModel tldRuleSettingItem = new TreeViewItemViewModel("Etki alan uzantıları", false, false, null, ItemSelectionChanged, tldRule)
            {
                IconPath = Resources.Resource.domain.Bitmap2BitmapImage()
            };
            // The order of these calls sets the order of the tree: general settings, blocked
            // sites, allowed sites, blocked words, applications, then domain extensions.
            TreeViewItemViewModels.Add(generalSettingsItem);
            TreeViewItemViewModels.Add(forbidenSitesItem);
            TreeViewItemViewModels.Add(allowedSitesItem);
            TreeViewItemViewModels.Add(blockedWordsItem);
            TreeViewItemViewModels.Add(allowedApplicationsItem);
            TreeViewItemViewModels.Add(tldRuleSettingItem);
        }

        private void TLDRuleSettingWorkspace_TLDChanges(List<TLDRuleSurrogate> ChangesTLDs)
        {
            if (TLDChanges != null)
            {
                TLDChanges(ChangesTLDs);
            }
        }

        private void BlockedProcessSettingsWorkSpace_ProcessesChanged(object sender, EventArgs e)
        {
            ProcessesChanged?.Invoke(sender, e);
        }
        private void AllowedProcessSettingsWorkSpace_ProcessesChanged(object sender, EventArgs e)
        {
            ProcessesChanged?.Invoke(sender, e);
        }

        private void WordSettingsWorkSpace_WordsChanged(object sender, EventArgs e)
        {
            if (WordsChanged != null) WordsChanged(sender, e);
        }


        private void WebSitesChaged(List<Models.ChangedSiteModel> sites)
        {
            if (WebSitesChanged != null) WebSitesChanged(sites);
        }
        public void AddWorkspace(SettingsWorkspaceViewModelBase workspace, string title, bool selected)
        {
            TreeViewItemViewModel item = new TreeViewItemViewModel(title, false, selected, null, ItemSelectionChanged, workspace);
        }

        /// <summary>
        /// The finalizer disposes each item's workspace. It assumes every top-level item has a
        /// SettingViewModel. SaveChanges and CancelChanges dispose them and suppress it, so it never
        /// reaches the shared general settings of a later window.
        /// </summary>
        ~SettingsTreeviewViewModel()
        {
            foreach (var item in _TreeViewItemViewModels)
            {
                item.SettingViewModel.Dispose();
            }
        }

        #region Treeview Settings
        private ObservableCollection<TreeViewItemViewModel> _TreeViewItemViewModels;
        public ObservableCollection<TreeViewItemViewModel> TreeViewItemViewModels
        {
            get
            {
                if (_TreeViewItemViewModels == null)
                {
                    _TreeViewItemViewModels = new ObservableCollection<TreeViewItemViewModel>();
                }
                return _TreeViewItemViewModels;
            }
        }
        private void ItemSelectionChanged(object sender, EventArgs e)
        {
            TreeViewItemViewModel treeViewItemViewModel = (TreeViewItemViewModel)sender;
            // Copying the handler before the null check keeps a subscriber that unsubscribes in
            // between from causing a null call.
            var handler = WorkspaceChanged;
            if (handler != null)
            {
                TreeViewItemViewModel settedItem = findSettedSettingViewModel(treeViewItemViewModel, -1);
                if (settedItem != null)
                {
                    settedItem.IsExpanded = true;
                    // Subscribers receive the workspace of the item that was found, which may be a
                    // child of the clicked item.
                    handler(settedItem.SettingViewModel);
                }
            }
        }
        /// <summary>
        /// childnum is -1 only on the first call, so the clicked item keeps its own selection
        /// state. Each deeper level takes the first child.
        /// </summary>
        private TreeViewItemViewModel findSettedSettingViewModel(TreeViewItemViewModel itemModel, int childnum)
        {
            if (itemModel.SettingViewModel != null)
            {
                if (childnum != -1)
                {
                    itemModel.IsSelected = true;
                }
                return itemModel;
            }
            else
            {
                if (itemModel.Childs != null && itemModel.Childs.Count > 0)
                {
                    // Example: a clicked parent with no workspace calls this with childnum 0 for
                    // its first child. That child has a workspace, so it is marked selected. The
                    // parent is then deselected and expanded.
                    TreeViewItemViewModel found = findSettedSettingViewModel(itemModel.Childs[0], childnum + 1);
                    if (found != null)
                    {
                        itemModel.IsSelected = false;
                        itemModel.IsExpanded = true;
                    }
                    return found;
                }
                else
                {
                    return null;
                }
            }
        }

        private RelayCommand _ClosingCommand;
        public RelayCommand ClosingCommand
        {
            get
            {
                if (_ClosingCommand == null)
                {
                    _ClosingCommand = new RelayCommand((param) => ClosingWindow(param),
                    (param) => CanClosing);
                }
                return _ClosingCommand;
            }
        }

        private RelayCommand _CloseFailCommand;
        public RelayCommand CloseFailCommand
        {
            get
            {
                if (_CloseFailCommand == null)
                {
                    _CloseFailCommand = new RelayCommand((param) => CloseFailWindow(param));
                }
                return _CloseFailCommand;
            }
        }

        private void CloseFailWindow(object param)
        {
        }

        private void ClosingWindow(object param)
        {
        }

        /// <summary>
        /// Used as the closing command's can-execute predicate, so the question is shown each time
        /// that predicate is evaluated with unsaved changes present.
        /// </summary>
        public bool CanClosing
        {
            get
            {
                bool reval = true;
                foreach (var item in TreeViewItemViewModels)
                {
                    // Only the first item with changes triggers the question, and the loop stops
                    // there. Answering Yes lets the window close, answering No keeps it open, and
                    // a tree without changes closes without asking.
                    reval = workspaceChanged(item);
                    if (reval)
                    {
                        if (MessageBox.Show("Kaydedilmemiş ayarlarınız var. Devam ederseniz değişiklikleriniz iptal olacak.", "Kaydedilmemiş değişiklileriniz var.", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                        {
                            reval = false;
                        }
                        break;
                    }
                }
                return !reval;
            }
        }

        /// <summary>
        /// Checks the item's own workspace first, then its children depth-first, and stops at the
        /// first change found.
        /// </summary>
        private bool workspaceChanged(TreeViewItemViewModel item)
        {
            SettingsWorkspaceViewModelBase viewbase = item.SettingViewModel;
            bool changed = false;
            if (viewbase != null)
            {
                changed = viewbase.IsWorkspaceChanged;
            }
            if (!changed)
            {
                foreach (var child in item.Childs)
                {
                    changed = workspaceChanged(child);
                    if (changed)
                    {
                        break;
                    }
                }
            }
            return changed;
        }
        #endregion

        public void SaveChanges()
        {
            // The items are disposed here, so the finalizer must not dispose them a second time.
            GC.SuppressFinalize(this);
            foreach (var item in TreeViewItemViewModels)
            {
                // Each workspace saves before its item is disposed, one item at a time in tree
                // order.
                item.SaveChanges();
                item.Dispose();
            }
        }

        internal void CancelChanges()
        {
            GC.SuppressFinalize(this);
            foreach (var item in TreeViewItemViewModels)
            {
                item.Dispose();
            }
        }

        /// <summary>
        /// One invalid top-level item is enough to make the whole tree invalid. The loop stops at
        /// the first one found.
        /// </summary>
        public bool IsValid
        {
            get
            {
                bool valid = true;
                foreach (TreeViewItemViewModel model in TreeViewItemViewModels)
                {
                    if (!model.IsValid)
                    {
                        valid = false;
                        break;
                    }
                }
                return valid;
            }
        }
    }
}
