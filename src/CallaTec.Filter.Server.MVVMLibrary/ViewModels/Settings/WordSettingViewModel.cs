/*
 * Wraps one BlockedWordSurrogate for editing: its properties read and write the surrogate
 * directly, Word validation goes through the base class error methods, and Save and Delete each
 * create a BlockedWordsRepository to persist or remove the surrogate.
 */
using System;
using CallaTec.Filter.Server.Data.Repository;
using CallaTec.Filter.Server.MVVMLibrary.MVVM;
using CallaTec.Filter.Server.Data.Surrogates;

namespace CallaTec.Filter.Server.MVVMLibrary.ViewModels.Settings
{
    public class WordSettingViewModel : SettingViewModelBase
    {
        private BlockedWordSurrogate wordSurogate;
        public WordSettingViewModel(BlockedWordSurrogate WordSurrogate) : base()
        {
            wordSurogate = WordSurrogate;
        }

        public override string DisplayName
        {
            // The suffix depends on MatchWholeWord, so both setters notify DisplayName.
            get { return Word + (MatchWholeWord ? " (Tam Kelime Uyumu)" : ""); }
        }

        public long ID
        {
            get { return wordSurogate.ID; }
        }

        public string Word
        {
            get { return wordSurogate.Word; }
            set
            {
                wordSurogate.Word = value;
                // The surrogate takes the value even when it is blank; the error is only recorded
                // under the "Word" key and is removed with the same message once the value is
                // filled.
                if (String.IsNullOrWhiteSpace(value))
                    AddError("Word", "Kelime boş olamaz.", false);
                else
                    RemoveError("Word", "Kelime boş olamaz.");
                OnPropertyChanged("Word");
                OnPropertyChanged("DisplayName");
            }
        }

        public bool MatchWholeWord
        {
            get { return wordSurogate.MatchWholeWord; }
            set
            {
                wordSurogate.MatchWholeWord = value;
                OnPropertyChanged("MatchWholeWord");
                OnPropertyChanged("DisplayName");
            }
        }

        public override void Save()
        {
            BlockedWordsRepository bwRepos = new BlockedWordsRepository();
            bwRepos.SaveBlockedWord(wordSurogate);
            // AcceptChanges is called only after SaveBlockedWord returns.
            AcceptChanges();
        }

        public override void Delete()
        {
            BlockedWordsRepository bwRepos = new BlockedWordsRepository();
            // Unlike Save, this does not call AcceptChanges.
            bwRepos.DeleteBlockedWord(wordSurogate);
        }
    }
}
