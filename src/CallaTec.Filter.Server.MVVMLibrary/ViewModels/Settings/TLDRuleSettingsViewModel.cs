/*
 * Manages three lists of top-level domain rules for a settings page: rules the repository stores
 * as allowed, rules it stores as blocked, and every remaining name from the list handed to the
 * constructor. Commands move entries between the unassigned list and the allowed or blocked lists,
 * either all at once or only the selected ones. The string parameter "allow" chooses the allowed
 * side, and any other string chooses the blocked side. DisplayRules is a filterable view of the
 * unassigned list; AllRules' CollectionChanged handler keeps it in step, and setting FilterText
 * rebuilds it. Save replaces every stored rule with the current allowed and blocked lists.
 */
using CallaTec.Filter.Server.Data.Repository;
using CallaTec.Filter.Server.Data.Surrogates;
using CallaTec.Filter.Server.MVVMLibrary.MVVM;
using CallaTec.MVVM;
using PublicSuffix;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;

namespace CallaTec.Filter.Server.MVVMLibrary.ViewModels.Settings
{
    public class TLDRuleSettingsViewModel : SettingViewModelBase
    {
        /// <summary>
        /// Used both to load the stored rules in the constructor and to rewrite them in Save.
        /// </summary>
        TLDRuleRepository repo = new TLDRuleRepository();

        #region Constructor

        public TLDRuleSettingsViewModel(List<String> AllTLDRules)
        {
            List<TLDRuleSurrogate> AllowedTLD = repo.GetAll(true);
            List<TLDRuleSurrogate> BlockedTLD = repo.GetAll(false);

            // Removes from the caller's own list, in place, every name already stored as allowed
            // or blocked, so a name sits in only one of the three collections. Example: if the
            // list holds com, de and org and de is stored as blocked, AllTLDRules ends up with com
            // and org.
            AllTLDRules.RemoveAll(u => AllowedTLD.Where(a => a.Name == u).Count() > 0 || BlockedTLD.Where(a => a.Name == u).Count() > 0);

            AllowedRules = new ObservableCollection<TLDViewModel>(AllowedTLD.Select(u => new TLDViewModel {ID= u.ID, Allowed=u.Allowed, Name= u.Name}).ToList());
            BlockedRules = new ObservableCollection<TLDViewModel>(BlockedTLD.Select(u => new TLDViewModel { ID = u.ID, Allowed = u.Allowed, Name = u.Name }).ToList());
            // Unassigned names get ID 0 and Allowed false, while stored rules keep their
            // repository ID and flag.
            AllRules = new ObservableCollection<TLDViewModel>(AllTLDRules.Select(u => new TLDViewModel() { ID=0, Allowed=false, Name= u}).ToList());

            AllRules.CollectionChanged += AllRules_CollectionChanged;

            // A separate copy rather than the same collection, so filtering can replace
            // DisplayRules without touching AllRules; the handler subscribed above carries later
            // additions and removals across.
            DisplayRules = new ObservableCollection<TLDViewModel>(AllRules);
        }

        /// <summary>
        /// Applies changes to AllRules to whatever collection DisplayRules currently holds,
        /// including a filtered one, so an item moved back to AllRules is shown whatever FilterText
        /// says. Replace and Move actions are not passed on.
        /// </summary>
        private void AllRules_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch(e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    foreach(var i in e.NewItems)
                    {
                        DisplayRules.Add((TLDViewModel)i);
                    }
                    break;
                case NotifyCollectionChangedAction.Remove:
                    foreach(TLDViewModel item in e.OldItems)
                    {
                        // A filtered DisplayRules may not contain the removed item.
                        if(DisplayRules.Contains(item))
                        {
                            DisplayRules.Remove(item);
                        }
                    }
                    break;
                case NotifyCollectionChangedAction.Reset:
                    // Clearing AllRules raises Reset, which empties the display as well; OnAllAdd
                    // relies on this.
                    DisplayRules.Clear();
                    break;
            }
        }
        #endregion

        #region Property

        private ObservableCollection<TLDViewModel> _DisplayRules;

        public ObservableCollection<TLDViewModel> DisplayRules
        {
            get
            {
                if (_DisplayRules == null)
                {
                    _DisplayRules = new ObservableCollection<TLDViewModel>();
                }
                return _DisplayRules;
            }
            set
            {
                _DisplayRules = value;
                OnPropertyChanged(nameof(DisplayRules));
            }
        }

        private ObservableCollection<TLDViewModel> _AllowedRules;

        public ObservableCollection<TLDViewModel> AllowedRules
        {
            get { return _AllowedRules; }
            set
            {
                _AllowedRules = value;
                OnPropertyChanged(nameof(AllowedRules));
            }
        }

        private ObservableCollection<TLDViewModel> _BlockedRules;

        public ObservableCollection<TLDViewModel> BlockedRules
        {
            get { return _BlockedRules; }
            set
            {
                _BlockedRules = value;
                OnPropertyChanged(nameof(BlockedRules));
            }
        }

        private ObservableCollection<TLDViewModel> _AllRules;

        public ObservableCollection<TLDViewModel> AllRules
        {
            get { return _AllRules; }
            set
            {
                _AllRules = value;
                OnPropertyChanged(nameof(AllRules));
            }
        }

        private TLDViewModel _CurrentTLD;

        public TLDViewModel CurrentTLD
        {
            get { return _CurrentTLD; }
            set
            {
                _CurrentTLD = value;
                OnPropertyChanged(nameof(CurrentTLD));
            }
        }

        private TLDViewModel _CurrentAllowedTLD;

        public TLDViewModel CurrentAllowedTLD
        {
            get { return _CurrentAllowedTLD; }
            set
            {
                _CurrentAllowedTLD = value;
                OnPropertyChanged(nameof(CurrentAllowedTLD));
            }
        }

        private TLDViewModel _CurrentBlockedTLD;

        public TLDViewModel CurrentBlockedTLD
        {
            get { return _CurrentBlockedTLD; }
            set
            {
                _CurrentBlockedTLD = value;
                OnPropertyChanged(nameof(CurrentBlockedTLD));
            }
        }

        private RelayCommand _AllAddCommand;

        public RelayCommand AllAddCommand
        {
            get
            {
                if (_AllAddCommand == null)
                {
                    _AllAddCommand = new RelayCommand(param => OnAllAdd(param), param => CanAllAdd(param));
                }

                return _AllAddCommand;
            }
            set
            {
                _AllAddCommand = value;
                OnPropertyChanged(nameof(AllAddCommand));
            }
        }


        private bool CanAllAdd(object param)
        {
            // Enabled while any unassigned rule remains, whatever the parameter.
            return AllRules!=null && AllRules.Count>0;
        }

        private void OnAllAdd(object param)
        {
            String StringParam = (String)param;
            // Every unassigned rule goes to the chosen side with its Allowed flag set to match.
            // AllRules is cleared only after the loop because the loop is still enumerating it.
            foreach(var i in AllRules)
            {
                if(StringParam=="allow")
                {
                    i.Allowed = true;
                    AllowedRules.Add(i);
                }
                else
                {
                    i.Allowed = false;
                    BlockedRules.Add(i);
                }
            }
            AllRules.Clear();
            // Only this command's can-execute state is refreshed here.
            AllAddCommand.RaiseCanExecuteChanged();
        }

        private RelayCommand _RemoveAllCommand;

        public RelayCommand RemoveAllCommand
        {
            get
            {
                if (_RemoveAllCommand == null)
                {
                    _RemoveAllCommand = new RelayCommand(param => OnRemoveAll(param), param => CanRemoveAll(param));
                }

                return _RemoveAllCommand;
            }
            set
            {
                _RemoveAllCommand = value;
                OnPropertyChanged(nameof(RemoveAllCommand));
            }
        }

        private bool CanRemoveAll(object param)
        {
            // Enabled only while the list chosen by the parameter is non-empty.
            if((String)param=="allow")
            {
                return AllowedRules != null && AllowedRules.Count > 0;
            }
            else
            {
                return BlockedRules != null && BlockedRules.Count > 0;
            }
        }

        private void OnRemoveAll(object param)
        {
            // The loop runs over a copy of the chosen list because it removes from that list. Each
            // item returns to AllRules, and through the handler to DisplayRules, still carrying
            // its ID and Allowed flag.
            foreach (TLDViewModel i in (String)param == "allow" ? AllowedRules.Select(u => u).ToList() : BlockedRules.Select(u => u).ToList())
            {
                AllRules.Add(i);

                // The item's own Allowed flag, not the parameter, decides which list it is removed
                // from.
                if(i.Allowed)
                {
                    AllowedRules.Remove(i);
                }
                else
                {
                    BlockedRules.Remove(i);
                }
            }
        }

        private RelayCommand _AddCommand;

        public RelayCommand AddCommand
        {
            get
            {
                if (_AddCommand == null)
                {
                    _AddCommand = new RelayCommand(param => OnAddCommand(param), param => CanAddCommand(param));
                }

                return _AddCommand;
            }
            set
            {
                _AddCommand = value;
                OnPropertyChanged(nameof(AddCommand));
            }
        }

        private void OnAddCommand(object param)
        {
            String StringParam = (String)param;
            // Selected items are copied first because the loop removes them from AllRules, which
            // also removes them from DisplayRules through the handler.
            foreach (TLDViewModel i in AllRules.Where(u => u.IsSelected).Select(u => u).ToList())
            {
                // The parameter overrides whatever Allowed value the item had before.
                i.Allowed = StringParam == "allow" ? true : false;
                if (i.Allowed)
                {
                    AllowedRules.Add(i);
                }
                else
                {
                    BlockedRules.Add(i);
                }
                AllRules.Remove(i);
            }
        }

        private bool CanAddCommand(object param)
        {
            if (AllRules != null)
            {
                return AllRules.Where(u=>u.IsSelected).Count() > 0;
            }
            return false;
        }

        private RelayCommand _RemoveCommand;

        public RelayCommand RemoveCommand
        {
            get
            {
                if (_RemoveCommand == null)
                {
                    _RemoveCommand = new RelayCommand(param => OnRemoveCommand(param), param => CanRemoveCommand(param));
                }

                return _RemoveCommand;
            }
        }

        private void OnRemoveCommand(object param)
        {
            String StringParam = (String)param;
            // Only the selected items of the side named by the parameter move back to the
            // unassigned list, iterated from a copy because they are removed during the loop.
            foreach(TLDViewModel i in StringParam=="allow" ? AllowedRules.Where(u=>u.IsSelected).Select(u=>u).ToList() : BlockedRules.Where(u=>u.IsSelected).Select(u=>u).ToList())
            {
                if(i.Allowed)
                {
                    AllowedRules.Remove(i);
                }
                else
                {
                    BlockedRules.Remove(i);
                }
                AllRules.Add(i);
            }
        }

        private bool CanRemoveCommand(object param)
        {
            // Enabled only when the side named by the parameter has at least one selected item.
            if((String)param=="allow")
            {
                if (AllowedRules != null)
                {
                    return AllowedRules.Where(u => u.IsSelected).Count() > 0;
                }
            }
            else
            {
                if (BlockedRules != null)
                {
                    return BlockedRules.Where(u => u.IsSelected).Count() > 0;
                }
            }
            
            // Reached only when the list for the chosen side is null.
            return false;
        }

        private String _FilterText;

        #endregion

        #region Methods

        /// <summary>
        /// Does nothing for this page; rules move through the commands and are persisted by Save.
        /// </summary>
        public override void Delete()
        {
        }

        public override void Save()
        {
            // Rewrites storage as a whole: all stored rules are deleted, then every allowed and
            // every blocked entry is saved again with its current ID and flag. A rule moved back
            // to the unassigned list therefore disappears from storage, and newly assigned rules
            // are saved with ID 0.
            repo.DeleteAll();
            foreach(var i in AllowedRules)
            {
                repo.Save(new TLDRuleSurrogate { ID = i.ID, Allowed = i.Allowed, Name = i.Name });
            }
            foreach (var i in BlockedRules)
            {
                repo.Save(new TLDRuleSurrogate { ID = i.ID, Allowed = i.Allowed, Name = i.Name });
            }
        }

        public String FilterText
        {
            get { return _FilterText; }
            set 
            { 
                _FilterText = value;
                // A null filter leaves DisplayRules as it was. Any other value rebuilds it from
                // AllRules by case-sensitive substring match; for example, "co" keeps com and co.
                if(value!=null)
                    DisplayRules = new ObservableCollection<TLDViewModel>(AllRules.Where(u => u.Name.Contains(value)).Select(u => u).ToList());
                OnPropertyChanged(nameof(FilterText));
            }
        }
        #endregion
    }
}
