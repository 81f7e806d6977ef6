/*
 * Edits the blocked word list. The constructor loads every word from BlockedWordsRepository into
 * both Words and orj. orj holds every word currently in the list, while Words is the part shown
 * under FilterText. added holds words created in this session and DeletedWords holds words waiting
 * to be deleted. Adding, importing and deleting change these lists in memory. SaveChanges then
 * deletes and saves on a background thread and raises WordsChanged. Import and export also run on
 * their own threads and report through ImportExportLog, and syncObj guards orj and added, which
 * those threads share.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using CallaTec.Filter.Server.MVVMLibrary.MVVM;
using CallaTec.Filter.Server.Data.Repository;
using Microsoft.Win32;
using CallaTec.Filter.Server.Data.Surrogates;

namespace CallaTec.Filter.Server.MVVMLibrary.ViewModels.Settings
{
    public class WordSettingsWorkspaceViewModel : SettingsWorkspaceViewModelBase
    {
        private ObservableCollection<WordSettingViewModel> _Words;
        private object _CurrentSetting;
        private CallaTec.MVVM.RelayCommand _DeleteCommand;
        private List<WordSettingViewModel> _DeleteWords;
        private string _FilterText;
        /// <summary>
        /// Every word in the list, whatever the filter; FilterWords picks from it and SaveChanges
        /// saves from it.
        /// </summary>
        private List<WordSettingViewModel> orj = new List<WordSettingViewModel>();
        /// <summary>
        /// Words created in this session but not yet in the database; ValidateNewWord checks it so
        /// a word cannot be added twice before saving.
        /// </summary>
        private List<WordSettingViewModel> added = new List<WordSettingViewModel>();
        private object syncObj = new object();
        private CallaTec.MVVM.RelayCommand _AddCommand;
        private string _NewWord;
        private CallaTec.MVVM.RelayCommand _ExportCommand;
        private CallaTec.MVVM.RelayCommand _ImportCommand;
        private string _ImportExportLog;

        /// <summary>
        /// Raised on the save thread, and only when at least one word was deleted or saved.
        /// </summary>
        public event EventHandler WordsChanged;

        public WordSettingsWorkspaceViewModel()
            : base()
        {
            BlockedWordsRepository repository = new BlockedWordsRepository();
            foreach (BlockedWordSurrogate bw in repository.GetBlockedWords())
            {
                WordSettingViewModel model = new WordSettingViewModel(bw);
                // Selecting a word in the view makes it CurrentSetting.
                model.Selected += model_Selected;
                this.Words.Add(model);
                orj.Add(model);
            }
        }

        private void model_Selected(object sender, EventArgs e)
        {
            WordSettingViewModel mdl = (WordSettingViewModel)sender;
            // The cast throws for any sender that is not a WordSettingViewModel; only a null
            // sender reaches the null check.
            if (mdl != null)
                CurrentSetting = mdl;
        }

        public string NewWord
        {
            get { return _NewWord; }
            set
            {
                _NewWord = value;
                OnPropertyChanged("NewWord");
            }
        }

        public string FilterText
        {
            get { return _FilterText; }
            set
            {
                _FilterText = value; ;
                // Every change to the text rebuilds Words at once.
                FilterWords(value);
                OnPropertyChanged("FilterText");
            }
        }

        public ObservableCollection<WordSettingViewModel> Words
        {
            get
            {
                if (_Words == null)
                    _Words = new ObservableCollection<WordSettingViewModel>();
                return _Words;
            }
            set
            {
                _Words = value;
                OnPropertyChanged("Words");
            }
        }

        public CallaTec.MVVM.RelayCommand AddCommand
        {
            get
            {
                if (_AddCommand == null)
                    _AddCommand = new CallaTec.MVVM.RelayCommand(param => OnAdd(param), param => CanAdd(param));
                return _AddCommand;
            }
            set
            {
                _AddCommand = value;
                OnPropertyChanged("AddCommand");
            }
        }

        private bool CanAdd(object obj)
        {
            // Queried whenever the command state is checked, and each query runs ValidateNewWord,
            // which includes a repository lookup.
            return ValidateNewWord(NewWord);
        }

        private void OnAdd(object param)
        {
            lock (syncObj)
            {
                // Words added by hand default to whole-word matching.
                BlockedWordSurrogate surrogate = new BlockedWordSurrogate()
                {
                    MatchWholeWord = true
                };

                WordSettingViewModel mdl = new WordSettingViewModel(surrogate)
                {
                    Word = NewWord
                };

                mdl.Selected += model_Selected;
                // The word goes into all three lists and is selected; clearing NewWord disables
                // the command again until a new word is typed.
                orj.Add(mdl);
                added.Add(mdl);
                Words.Add(mdl);
                CurrentSetting = mdl;
                mdl.IsSelected = true;

                this.NewWord = "";
            }
        }

        public CallaTec.MVVM.RelayCommand ImportCommand
        {
            get
            {
                if (_ImportCommand == null)
                    _ImportCommand = new CallaTec.MVVM.RelayCommand(param => OnImport(param), param => CanImport(param));
                return _ImportCommand;
            }
            set
            {
                _ImportCommand = value;
                OnPropertyChanged("ImportCommand");
            }
        }

        private bool CanImport(object param)
        {
            return true;
        }

        private void OnImport(object param)
        {
            OpenFileDialog ofd = new OpenFileDialog();
            string filename = null;
            if (ofd.ShowDialog() == true)
                filename = ofd.FileName;
            if (!string.IsNullOrWhiteSpace(filename) && File.Exists(filename))
            {
                int validatedCounter = 0;
                int invalidatedCounter = 0;
                int totalLine = File.ReadAllLines(filename).Count();
                StreamReader file = new StreamReader(filename);
                Thread th = new Thread(new ThreadStart(() =>
                {
                    int c = 0;
                    string line;
                    while ((line = file.ReadLine()) != null)
                    {
                        c++;
                        // The log is replaced on each line, so a rejection message appended below
                        // stays visible only until the next line is read.
                        this.ImportExportLog = String.Format("{0:0.00}% tamamlandı. Lütfen tamamlanıncaya kadar bu pencerede kalın.", 100.0 / totalLine * c) + Environment.NewLine;
                        string word = "";
                        // Expected line format is the word, a tab, then an optional True/False; a
                        // line with more than two columns keeps the default false, and an
                        // unparseable flag also gives false.
                        string[] split = line.Split("\t".ToCharArray());
                        bool macthWholeWord = false;
                        word = split[0];
                        if (split.Count() == 2)
                            macthWholeWord = this.convertToBool(split[1]);
                        // The check includes added, so a repeated word later in the same file is
                        // rejected after its first occurrence.
                        if (this.ValidateNewWord(word))
                        {
                            BlockedWordSurrogate surrogate = new BlockedWordSurrogate()
                            {
                                MatchWholeWord = macthWholeWord
                            };

                            // New models are only put into orj and added here; Words is rebuilt
                            // once after the whole file is read.
                            WordSettingViewModel mdl = new WordSettingViewModel(surrogate);
                            mdl.Word = word;
                            mdl.Selected += model_Selected;
                            // The lists are shared with the window's thread, so they change under
                            // syncObj.
                            lock (syncObj)
                            {
                                orj.Add(mdl);
                                added.Add(mdl);
                            }
                            validatedCounter++;
                        }
                        else
                        {
                            invalidatedCounter++;
                            this.ImportExportLog += String.Format("{0} zaten var veya doğrulamayı geçemedi.", word) + Environment.NewLine;
                        }
                    }

                    // Words is rebuilt from the visible words plus everything in added. Words
                    // added earlier by hand are both in Words and in added, so Contains skips them.
                    ObservableCollection<WordSettingViewModel> newWords = new ObservableCollection<WordSettingViewModel>();
                    lock (syncObj)
                    {
                        // Words keeps its current order, followed by the imported words; words
                        // added by hand are already in Words, so Contains skips them.
                        foreach (WordSettingViewModel m in this.Words)
                        {
                            newWords.Add(m);
                        }
                        foreach (WordSettingViewModel m in this.added)
                        {
                            if (!newWords.Contains(m))
                                newWords.Add(m);
                        }
                        // Replacing the collection raises a single Words notification instead of
                        // one change per item.
                        this.Words = newWords;
                    }
                    file.Close();
                    // The final summary replaces the progress text and any rejection messages.
                    this.ImportExportLog = String.Format("Listeniz başarıyla alındı. {0} adet kelime listeye eklendi. {1} adet kelime listeye eklenemedi zaten var veya doğrulamayı geçemedi. Değişiklikleri kaydetmek için \"Tamam\"'ı tıklayın.", validatedCounter, invalidatedCounter) + Environment.NewLine;
                }));
                th.Start();
            }
        }

        /// <summary>
        /// Convert.ToBoolean accepts "True" and "False" in any letter case and returns false for
        /// null; any other text throws and gives false here.
        /// </summary>
        private bool convertToBool(string str)
        {
            bool boolean = false;
            try
            {
                boolean = Convert.ToBoolean(str);
            }
            catch (Exception)
            {
            }
            return boolean;
        }

        public CallaTec.MVVM.RelayCommand ExportCommand
        {
            get
            {
                if (_ExportCommand == null)
                    _ExportCommand = new CallaTec.MVVM.RelayCommand(param => OnExport(param), param => CanExport(param));
                return _ExportCommand;
            }
            set
            {
                _ExportCommand = value;
                OnPropertyChanged("ExportCommand");
            }
        }

        private bool CanExport(object param)
        {
            // Enabled only while the visible list has entries.
            return Words.Count > 0;
        }

        private void OnExport(object param)
        {
            SaveFileDialog sfd = new SaveFileDialog();
            DateTime date = DateTime.Now;
            sfd.Title = "Dışa Aktarma";
            sfd.OverwritePrompt = true;
            sfd.Filter = "(*.*)|*.*";
            sfd.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            // The suggested name holds the year, month and day without zero padding.
            sfd.FileName = "CCYasakKelimeler" + date.Year.ToString() + "_" + date.Month.ToString() + "_" + date.Day.ToString() + ".txt";
            string filename = "";
            if (sfd.ShowDialog() == true)
            {
                filename = sfd.FileName;
                if (string.IsNullOrWhiteSpace(filename))
                    return;
            }
            else
                return;

            // The old file is deleted first, because OpenOrCreate alone would leave the old file's
            // trailing bytes when the new content is shorter.
            if (File.Exists(filename))
                File.Delete(filename);
            Thread th = new Thread(new ThreadStart(() =>
            {
                using (FileStream fs = new FileStream(filename, FileMode.OpenOrCreate))
                using (StreamWriter sw = new StreamWriter(fs, Encoding.UTF8))
                {
                    // Only the words shown under the current filter are written, as word, tab, and
                    // True or False, the same format that import reads back.
                    foreach (WordSettingViewModel wsvm in this.Words)
                    {
                        sw.WriteLine(string.Format("{0}\t{1}", wsvm.Word, wsvm.MatchWholeWord));
                    }
                }
                // Appended once the writer has been closed.
                ImportExportLog += "Dışa aktarma işlemi tamamlandı.";
            }));
            th.Start();
        }

        public CallaTec.MVVM.RelayCommand DeleteCommand
        {
            get
            {
                if (_DeleteCommand == null)
                    _DeleteCommand = new CallaTec.MVVM.RelayCommand(param => OnDelete(param), param => CanDelete(param));
                return _DeleteCommand;
            }
            set
            {
                _DeleteCommand = value;
                OnPropertyChanged("DeleteCommand");
            }
        }

        private bool CanDelete(object param)
        {
            Console.WriteLine("Word Delete Command-----------------------");
            // Enabled only while a word is selected.
            return CurrentSetting != null;
        }

        private void OnDelete(object param)
        {
            WordSettingViewModel mdl = (WordSettingViewModel)CurrentSetting;
            lock (syncObj)
                orj.Remove(mdl);
            if (mdl != null)
            {
                int index = Words.IndexOf(mdl);
                // The word is queued for deletion and taken out of added, so the same word passes
                // ValidateNewWord again.
                DeletedWords.Add(mdl);
                lock (syncObj)
                    this.added.Remove(mdl);
                Words.Remove(mdl);
                if (Words.Count > 0)
                {
                    // The previous word is selected: deleting index 3 selects new index 2;
                    // deleting index 0 selects the new first word.
                    if (index != 0)
                        CurrentSetting = Words[index - 1];
                    else
                        CurrentSetting = Words.First();
                    if (CurrentSetting != null)
                        ((WordSettingViewModel)CurrentSetting).IsSelected = true;
                }
                else
                {
                    CurrentSetting = null;
                }
            }
        }

        private List<WordSettingViewModel> DeletedWords
        {
            get
            {
                if (_DeleteWords == null)
                    _DeleteWords = new List<WordSettingViewModel>();
                return _DeleteWords;
            }
            set
            {
                _DeleteWords = value;
            }
        }

        private bool ValidateNewWord(string word)
        {
            // A word must be 3 to 100 characters, not blank, not already stored, and not in added;
            // the comparison with added is exact and case-sensitive.
            if (string.IsNullOrWhiteSpace(word) || word.Length > 100 || word.Length < 3)
                return false;
            BlockedWordsRepository bwRepos = new BlockedWordsRepository();
            int cnt;
            lock (syncObj)
                cnt = this.added.Where(u => u.Word == word).Count();
            if (!bwRepos.BlockedWordExist(word) && (cnt < 1))
                return true;
            else
                return false;
        }

        private void FilterWords(string value)
        {
            List<WordSettingViewModel> matches;
            lock (syncObj)
                matches = orj.Where(u => u.Word.ToLower().Contains(value.ToLower())).ToList();
            this.Words.Clear();
            // The selection is cleared first, then the first match is selected if there is one.
            CurrentSetting = null;
            foreach (WordSettingViewModel mdl in matches)
            {
                this.Words.Add(mdl);
            }
            if (this.Words.Count > 0)
                CurrentSetting = this.Words[0];
            if (CurrentSetting != null)
                this.Words[0].IsSelected = true;
        }

        public override bool IsWorkspaceChanged
        {
            get
            {
                // Edits are counted only among the visible words, plus any pending deletes.
                return Words.Where(u => u.IsChanged).ToList().Count > 0 || DeletedWords.Count > 0;
            }
        }

        public override object CurrentSetting
        {
            get { return _CurrentSetting; }
            set
            {
                _CurrentSetting = value;
                OnPropertyChanged("CurrentSetting");
            }
        }

        public override void SaveChanges()
        {
            Thread th = new Thread(new ThreadStart(() =>
            {
                bool changed = false;
                foreach (WordSettingViewModel wsvm in DeletedWords)
                {
                    // A word with ID 0 was never stored, so it is dropped without a repository
                    // call and does not count as a change.
                    if (wsvm.ID != 0)
                    {
                        changed = true;
                        wsvm.Delete();
                    }
                }
                // Deleted once: a later save does not delete them again.
                DeletedWords.Clear();
                // Iterates orj rather than Words so that changed words hidden by the filter are
                // saved too.
                foreach (WordSettingViewModel vm in this.orj)
                {
                    if (vm.IsChanged)
                    {
                        changed = true;
                        vm.Save();
                    }
                }
                if (changed && WordsChanged != null)
                    this.WordsChanged(this, EventArgs.Empty);
            }));
            th.Start();
        }

        public override bool IsValid
        {
            get
            {
                bool valid = true;
                // Only the visible words are checked; the loop stops at the first invalid one.
                foreach (WordSettingViewModel wsvm in Words)
                {
                    if (!wsvm.IsValid)
                    {
                        valid = false;
                        break;
                    }
                }
                return valid;
            }
        }

        public string ImportExportLog
        {
            get { return _ImportExportLog; }
            set
            {
                _ImportExportLog = value;
                OnPropertyChanged("ImportExportLog");
            }
        }
    }
}
