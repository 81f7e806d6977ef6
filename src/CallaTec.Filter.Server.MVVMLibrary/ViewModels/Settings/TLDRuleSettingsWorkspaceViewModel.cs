/*
 * Builds the TLD rule settings page from the embedded tld_names resource. The public suffix
 * library's RulesList parses the resource bytes; the result is reduced to rule names and handed to
 * a new TLDRuleSettingsViewModel, which becomes CurrentSetting. IsValid and IsWorkspaceChanged are
 * read from that view model, and SaveChanges persists it before reporting the rules through
 * TLDChanges.
 */
using CallaTec.Filter.Server.Data.Surrogates;
using CallaTec.Filter.Server.MVVMLibrary.MVVM;
using PublicSuffix;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CallaTec.Filter.Resources;

namespace CallaTec.Filter.Server.MVVMLibrary.ViewModels.Settings
{
    public class TLDRuleSettingsWorkspaceViewModel : SettingsWorkspaceViewModelBase
    {
        private RulesList list = new RulesList();

        #region Constructor

        public TLDRuleSettingsWorkspaceViewModel()
        {
            // FromFile takes a function that returns a stream; here that function returns the
            // memory stream over the resource bytes.
            MemoryStream stream = new MemoryStream(CallaTec.Filter.Resources.Resource.tld_names);
            List<String> allTLDs = list.FromFile(() => stream).Select(u => u.Name).ToList();

            CurrentSetting = new TLDRuleSettingsViewModel(allTLDs);
        }

        #endregion

        #region Event
        public event TLDChangesDelegate TLDChanges;
        #endregion

        #region Property

        public override bool IsWorkspaceChanged
        {
            get
            {
                // Casts CurrentSetting, so it expects the setting to still be the
                // TLDRuleSettingsViewModel created in the constructor.
                return ((TLDRuleSettingsViewModel)CurrentSetting).IsChanged;
            }
        }

        private Object _CurrentSetting;

        public override Object CurrentSetting
        {
            get { return _CurrentSetting; }
            set
            {
                _CurrentSetting = value;
                OnPropertyChanged(nameof(CurrentSetting));
            }
        }

        public override bool IsValid
        {
            get { return ((TLDRuleSettingsViewModel)CurrentSetting).IsValid; }
        }
        #endregion

        #region Method
        public override void SaveChanges()
        {
            // Saving to the repository happens before any notification, so subscribers hear about
            // rules that are already stored.
            TLDRuleSettingsViewModel CurrentSettig = (TLDRuleSettingsViewModel)CurrentSetting;
            CurrentSettig.Save();

            // The list is built only when there is a subscriber. It holds every allowed and
            // blocked rule after saving, not just those that changed, copied into new surrogate
            // objects rather than the view models themselves.
            if (TLDChanges != null)
            {
                List<TLDRuleSurrogate> ChangedTlds = new List<TLDRuleSurrogate>();

                ChangedTlds.AddRange(CurrentSettig.AllowedRules.Select(u => new TLDRuleSurrogate { ID = u.ID, Allowed = u.Allowed, Name = u.Name }));
                ChangedTlds.AddRange(CurrentSettig.BlockedRules.Select(u => new TLDRuleSurrogate { ID = u.ID, Allowed = u.Allowed, Name = u.Name }));

                TLDChanges(ChangedTlds);
            }
        }
        #endregion
    }
}
