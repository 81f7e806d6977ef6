/*
 * Edits the list of process names, each with a behavior (Monitor, Allowed or Blocked). The
 * constructor loads every stored process into both the shown list Processes and the full list orj.
 * Add, import and delete change orj, the unsaved list added and the pending-delete list, and the
 * filter rebuilds Processes from orj. SaveChanges, import and export each run on a thread of their
 * own. Import and export report progress through ImportExportLog, and syncObj guards orj and added
 * while they are changed.
 */
using CallaTec.Filter.Commons;
using CallaTec.Filter.Server.Data.Repository;
using CallaTec.Filter.Server.Data.Surrogates;
using CallaTec.Filter.Server.MVVMLibrary.MVVM;
using CallaTec.MVVM;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Collections.ObjectModel;
using System.Windows.Media;
using System.IO;
using System.Text;

namespace CallaTec.Filter.Server.MVVMLibrary.ViewModels.Settings
{
    public class ProcessesSettingsWorkspaceViewModel : SettingsWorkspaceViewModelBase
    {
        /// <summary>
        /// The list the view shows. The filter and import replace its contents, so it can be a
        /// subset of orj.
        /// </summary>
        private ObservableCollection<ProcessSettingViewModel> _Processes;
        private object _CurrentSetting;
        private RelayCommand _DeleteCommand;
        /// <summary>
        /// Entries removed in this session. SaveChanges deletes them from the repository and then
        /// clears the list.
        /// </summary>
        private List<ProcessSettingViewModel> _DeletedProcess;
        private string _FilterText;
        private RelayCommand _AddCommand;
        private string _NewProcess;
        private RelayCommand _ExportCommand;
        private RelayCommand _ImportCommand;
        private string _ImportExportLog;
        private IDictionary<int, object> _Behaviors;

        public event EventHandler ProcessesChanged;

        /// <summary>
        /// Every entry, shown or hidden by the filter. FilterProcess, IsValid, IsWorkspaceChanged
        /// and SaveChanges all read this list, not Processes.
        /// </summary>
        List<ProcessSettingViewModel> orj = new List<ProcessSettingViewModel>();
        /// <summary>
        /// Entries created in this session, not yet in the repository. ValidateNewProcess checks
        /// against them so the same name cannot be added twice before a save.
        /// </summary>
        List<ProcessSettingViewModel> added = new List<ProcessSettingViewModel>();
        private object syncObj = new object();

        public ProcessesSettingsWorkspaceViewModel(GeneralSettingsViewModel generalSettingViewModel)
        {
            // Shared with the general settings workspace. SaveChanges also saves it when it
            // reports a change.
            GeneralSetting = generalSettingViewModel;
            ProcessRepository cafeProcessRepository = new ProcessRepository();
            List<ProcessSurrogate> model = cafeProcessRepository.GetAllProcess(null);
            foreach (ProcessSurrogate m in model)
            {
                ProcessSettingViewModel processSettingViewModel = new ProcessSettingViewModel(m);
                processSettingViewModel.Selected += model_Selected;
                // Loaded entries go into Processes and orj but not into added, so
                // ValidateNewProcess finds them through the repository check instead.
                Processes.Add(processSettingViewModel);
                orj.Add(processSettingViewModel);
            }
        }

        private void model_Selected(object sender, EventArgs e)
        {
            ProcessSettingViewModel m = (ProcessSettingViewModel)sender;
            if (m != null)
            {
                CurrentSetting = m;
            }
        }

        #region Public Properties
        public string NewProcess
        {
            get
            {
                return _NewProcess;
            }
            set
            {
                _NewProcess = value;
                OnPropertyChanged(nameof(NewProcess));
            }
        }

        public string FilterText
        {
            get
            {
                return _FilterText;
            }
            set
            {
                _FilterText = value;
                // The filter runs on every keystroke, before the change is announced, and it
                // resets the current selection to the first match.
                FilterProcess(value);
                OnPropertyChanged(nameof(FilterText));
            }
        }

        public ObservableCollection<ProcessSettingViewModel> Processes
        {
            get
            {
                if (_Processes == null)
                {
                    _Processes = new ObservableCollection<ProcessSettingViewModel>();
                }
                return _Processes;
            }
            set
            {
                _Processes = value;
                OnPropertyChanged("Processes");
            }
        }

        public RelayCommand AddCommand
        {
            get
            {
                if (_AddCommand == null)
                {
                    _AddCommand = new RelayCommand((param) => OnAdd(param),
                        (param) => CanAdd(param));
                }
                return _AddCommand;
            }
            set
            {
                _AddCommand = value;
                OnPropertyChanged(nameof(AddCommand));
            }
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// The Add button is enabled only while the typed name passes ValidateNewProcess, so OnAdd
        /// can assume a valid, unique name.
        /// </summary>
        private bool CanAdd(object obj)
        {
            return ValidateNewProcess(NewProcess);
        }

        private void OnAdd(object param)
        {
            // Runs on the window's thread, while an import thread may be adding to the same lists.
            lock (syncObj)
            {
                // A new entry starts as Monitor, which Behaviors shows as "İzle". It has no ID
                // until it is saved.
                ProcessSettingViewModel model = new ProcessSettingViewModel(new ProcessSurrogate { Behavior = (int)ProcessBehaviors.Monitor, Name = NewProcess })
                {
                    // Setting Name through the property, and not only in the surrogate, runs its
                    // empty-name check and raises the change notifications.
                    Name = NewProcess
                };
                model.Selected += model_Selected;
                orj.Add(model);
                added.Add(model);
                Processes.Add(model);
                CurrentSetting = model;
                model.IsSelected = true;
                // Clearing the box makes CanAdd false again, so the same name cannot be added
                // twice with one click sequence.
                NewProcess = "";
            }
        }

        public RelayCommand ImportCommand
        {
            get
            {
                if (_ImportCommand == null)
                {
                    _ImportCommand = new RelayCommand((param) => OnImport(param),
                        (param) => CanImport(param));
                }
                return _ImportCommand;
            }
            set
            {
                _ImportCommand = value;
                OnPropertyChanged(nameof(ImportCommand));
            }
        }

        private bool CanImport(object param)
        {
            return true;
        }

        private void OnImport(object param)
        {
            OpenFileDialog ofd = new OpenFileDialog();
            string fname = null;
            // A cancelled dialog leaves fname null, and the method then does nothing.
            if (ofd.ShowDialog() == true)
            {
                fname = ofd.FileName;
            }
            if (!string.IsNullOrWhiteSpace(fname) && File.Exists(fname))
            {
                int validatedCounter = 0, invalidatedCounter = 0;
                // Reading the file once up front gives the line count for the percentage. Example:
                // with 4 lines, the first line shows 25.00% and the last shows 100.00%. An empty
                // file never enters the loop, so no division by zero is shown.
                int totalLine = File.ReadAllLines(fname).Count();
                var file = new StreamReader(fname);
                var readThread = new Thread(() =>
                {
                    int counter = 0;
                    string line;
                    while ((line = file.ReadLine()) != null)
                    {
                        counter++;
                        this.ImportExportLog = string.Format("{0:0.00}% tamamlandı. Lütfen tamamlanıncaya kadar bu pencerede kalın.", (100d / totalLine) * counter) + Environment.NewLine;
                        string name2import = "";
                        // One entry per line: the name, then optionally a tab and the behavior
                        // number that OnExport writes. Only the part before the first tab becomes
                        // the name.
                        var columns = line.Split("\t".ToCharArray());
                        name2import = columns[0];
                        int behavior = 0;
                        // A line with three or more tab-separated columns keeps behavior 0, since
                        // only exactly two columns are parsed.
                        if (columns.Count() == 2)
                        {
                            int.TryParse(columns[1], out behavior);
                        }

                        // The check also looks at added, so a name that appears twice in the file
                        // is counted once as added and once as rejected. The lists are shared
                        // with the window's thread, so they change under syncObj.
                        if (ValidateNewProcess(name2import))
                        {
                            // Imported entries take the behavior of the second column, or 0 when
                            // it is missing or not a number.
                            ProcessSettingViewModel model = new ProcessSettingViewModel(new ProcessSurrogate { Behavior = behavior })
                            {
                                Name = name2import
                            };
                            model.Selected += model_Selected;
                            lock (syncObj)
                            {
                                orj.Add(model);
                                added.Add(model);
                            }
                            validatedCounter++;
                        }
                        else
                        {
                            invalidatedCounter++;
                            ImportExportLog += string.Format("{0} zaten var veya doğrulamayı geçemedi.", name2import) + Environment.NewLine;
                        }
                    }
                    // Processes is rebuilt from its current entries plus every entry in added that
                    // it lacks. Entries added earlier in this session reappear even if the filter
                    // hid them, and replacing the whole collection raises one change notification.
                    var newCollection = new ObservableCollection<ProcessSettingViewModel>();
                    lock (syncObj)
                    {
                        foreach (var a in Processes)
                        {
                            newCollection.Add(a);
                        }
                        foreach (var a in added)
                        {
                            if (!newCollection.Contains(a))
                                newCollection.Add(a);
                        }
                        Processes = newCollection;
                    }
                    file.Close();
                    // The summary replaces the whole log, including any rejection lines written
                    // during the loop.
                    ImportExportLog = string.Format("Listeniz başarıyla alındı. {0} adet kelime listeye eklendi. {1} adet kelime listeye eklenemedi zaten var veya doğrulamayı geçemedi. Değişiklikleri kaydetmek için \"Tamam\"'ı tıklayın.", validatedCounter, invalidatedCounter) + Environment.NewLine;
                });
                readThread.Start();
            }
        }

        private bool convertToBool(string str)
        {
            bool result = false;
            try
            {
                result = Convert.ToBoolean(str);
            }
            catch (Exception) { }
            return result;
        }

        public RelayCommand ExportCommand
        {
            get
            {
                if (_ExportCommand == null)
                {
                    _ExportCommand = new RelayCommand((param) => OnExport(param),
                        (param) => CanExport(param));
                }
                return _ExportCommand;
            }
            set
            {
                _ExportCommand = value;
                OnPropertyChanged(nameof(ExportCommand));
            }
        }

        private bool CanExport(object param)
        {
            return Processes?.Count > 0;
        }

        private void OnExport(object param)
        {
            SaveFileDialog sfd = new SaveFileDialog();
            DateTime now = DateTime.Now;
            sfd.Title = "Dışa Aktarma";
            sfd.OverwritePrompt = true;
            sfd.Filter = "(*.*)|*.*";
            sfd.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            // Month and day are not zero-padded, so the name ends in the year, then the month,
            // then the day, each joined by an underscore, before ".txt".
            sfd.FileName = "CCF_Uygulama_İzinleri" + now.Year.ToString() + "_" + now.Month.ToString() + "_" + now.Day.ToString() + ".txt";

            string path = "";
            if (sfd.ShowDialog() == true)
            {
                path = sfd.FileName;
                if (string.IsNullOrWhiteSpace(path))
                {
                    return;
                }
            }
            else
            {
                return;
            }
            // FileMode.OpenOrCreate does not truncate, so the old file is deleted first. Otherwise
            // a shorter export would leave the end of the previous content in place.
            if (File.Exists(path))
            {
                File.Delete(path);
            }

            Thread writeThread = new Thread(() =>
            {
                try
                {
                    using (FileStream cikti = new FileStream(path, FileMode.OpenOrCreate))
                    {
                        using (StreamWriter wr = new StreamWriter(cikti, Encoding.UTF8))
                        {
                            // Only the entries in Processes are written, so an active filter
                            // limits the export to the matching names.
                            foreach (var item in Processes)
                            {
                                // Writes one line per entry in the format OnImport reads: the
                                // name, a tab, then the behavior number.
                                wr.WriteLine(string.Format("{0}\t{1}", item.Name, item.Behavior));
                            }
                        }
                    }
                    ImportExportLog += "Dışa aktarma işlemi tamamlandı.";
                }
                catch (IOException ex)
                {
                    // A locked or unwritable file is reported here, on the export's own thread.
                    ImportExportLog += ex.Message;
                }
            });
            writeThread.Start();
        }

        public RelayCommand DeleteCommand
        {
            get
            {
                if (_DeleteCommand == null)
                {
                    _DeleteCommand = new RelayCommand((param) => OnDelete(param),
                        (param) => CanDelete(param));
                }
                return _DeleteCommand;
            }
            set
            {
                _DeleteCommand = value;
                OnPropertyChanged(nameof(DeleteCommand));
            }
        }

        private bool CanDelete(object param)
        {
            Console.WriteLine("Word Delete Command-----------------------");
            return CurrentSetting != null;
        }

        private void OnDelete(object param)
        {
            // When nothing is selected, item is null: the Remove call then finds nothing, and the
            // rest is skipped.
            ProcessSettingViewModel item = (ProcessSettingViewModel)CurrentSetting;
            lock (syncObj)
                orj.Remove(item);
            if (item != null)
            {
                // The index is taken before removal so the neighbour can be selected. Example:
                // deleting the entry at index 3 selects the new index 2, the entry that sat just
                // above it. Deleting index 0 selects the new first entry.
                int currentIndex = Processes.IndexOf(item);
                // The entry is kept so SaveChanges can delete it from the repository.
                DeletedProcesses.Add(item);
                lock (syncObj)
                    added.Remove(item);
                Processes.Remove(item);
                if (Processes.Count > 0)
                {
                    if (currentIndex != 0)
                    {
                        CurrentSetting = Processes[currentIndex - 1];
                    }
                    else
                    {
                        CurrentSetting = Processes.First();
                    }
                    if (CurrentSetting != null)
                        ((ProcessSettingViewModel)CurrentSetting).IsSelected = true;
                }
                else
                {
                    CurrentSetting = null;
                }
            }
        }

        private List<ProcessSettingViewModel> DeletedProcesses
        {
            get
            {
                if (_DeletedProcess == null)
                {
                    _DeletedProcess = new List<ProcessSettingViewModel>();
                }
                return _DeletedProcess;
            }
            set
            {
                _DeletedProcess = value;
            }
        }

        private bool ValidateNewProcess(string name)
        {
            if (!string.IsNullOrWhiteSpace(name))
            {
                // Names must be 3 to 100 characters. For example, "ab" is rejected and "abc" goes
                // on to the duplicate checks. A whitespace-only name fails the earlier check.
                if (name.Length > 100 || name.Length < 3)
                {
                    return false;
                }
                ProcessRepository cafeProcessRepository = new ProcessRepository();
                bool existingCheck = cafeProcessRepository.ProcessExist(name);
                if (!existingCheck)
                {
                    int cnt;
                    lock (syncObj)
                        cnt = added.Select(u => u.Name.ToLowerInvariant()).Where(u => u == name.ToLowerInvariant()).Count();
                    if (cnt > 0) return false;
                    return true;
                }
                return false;
            }
            return false;
        }

        private void FilterProcess(string value)
        {
            List<ProcessSettingViewModel> list;
            lock (syncObj)
                list = orj.Where(u => u.Name.ToLower().Contains(value.ToLower())).ToList();
            Processes.Clear();
            // The selection is cleared before refilling, so it never points at an entry the filter
            // just removed.
            CurrentSetting = null;
            foreach (ProcessSettingViewModel process in list)
            {
                Processes.Add(process);
            }
            if (Processes.Count > 0)
            {
                CurrentSetting = Processes[0];
            }
            // The first match is also marked selected, so the list and CurrentSetting agree.
            if (CurrentSetting != null)
                Processes[0].IsSelected = true;
        }

        #endregion

        #region Overrides

        /// <summary>
        /// Changes count for every entry, shown by the filter or not, plus any pending deletes.
        /// </summary>
        public override bool IsWorkspaceChanged
        {
            get
            {
                lock (syncObj)
                    return orj.Where(u => u.IsChanged).ToList().Count > 0 || DeletedProcesses.Count > 0;
            }
        }

        public override object CurrentSetting
        {
            get
            {
                return _CurrentSetting;
            }
            set
            {
                _CurrentSetting = value;
                OnPropertyChanged(nameof(CurrentSetting));
            }
        }

        #endregion

        public override void SaveChanges()
        {
            // Saving happens off the window's thread. ProcessesChanged is therefore raised on this
            // thread, after all deletes and saves have run.
            Thread saveThread = new Thread(() =>
            {
                if (GeneralSetting.IsChanged)
                    GeneralSetting.Save();
                bool somethingChanged = false;
                foreach (ProcessSettingViewModel process in DeletedProcesses)
                {
                    // An entry with ID 0 was added and then deleted in this session, so it was
                    // never stored. It is dropped without a repository call.
                    if (process.ID != 0)
                    {
                        somethingChanged = true;
                        process.Delete();
                    }
                }
                // Deleted once: a later save does not delete them again.
                DeletedProcesses.Clear();
                // Walks orj rather than Processes, so changed entries that the filter hides are
                // saved too.
                foreach (ProcessSettingViewModel process in orj)
                {
                    if (process.IsChanged)
                    {
                        somethingChanged = true;
                        process.Save();
                    }
                }
                // The event fires when any entry was deleted or saved, or when the general
                // settings still report a change.
                if (somethingChanged || GeneralSetting.IsChanged)
                    ProcessesChanged?.Invoke(this, EventArgs.Empty);
            });
            saveThread.Start();
        }

        public override bool IsValid
        {
            get
            {
                bool valid = true;
                // Every entry counts, also one the filter hides, since saving walks orj.
                lock (syncObj)
                {
                    foreach (ProcessSettingViewModel process in orj)
                    {
                        if (!process.IsValid)
                        {
                            valid = false;
                            break;
                        }
                    }
                }
                return valid;
            }
        }

        public string ImportExportLog
        {
            get
            {
                return _ImportExportLog;
            }
            set
            {
                _ImportExportLog = value;
                OnPropertyChanged(nameof(ImportExportLog));
            }
        }

        public GeneralSettingsViewModel GeneralSetting { get; set; }

        public IDictionary<int, object> Behaviors
        {
            get
            {
                if (_Behaviors == null)
                {
                    // Built on first use. The texts and colors match the ones
                    // ProcessSettingViewModel.Color picks for the same behaviors.
                    _Behaviors = new Dictionary<int, object>
                    {
                        { (int)ProcessBehaviors.Monitor, new { Text = "İzle", Color = Brushes.Orange } },
                        { (int)ProcessBehaviors.Allowed, new { Text = "İzin ver", Color = Brushes.Green } },
                        { (int)ProcessBehaviors.Blocked, new { Text = "Engelle", Color = Brushes.Red } }
                    };
                }
                return _Behaviors;
            }
        }
    }

    /// <summary>
    /// Wraps one ProcessSurrogate. Every property reads and writes the surrogate directly, and Save
    /// and Delete pass that same surrogate to a new ProcessRepository.
    /// </summary>
    public class ProcessSettingViewModel : SettingViewModelBase
    {
        private ProcessSurrogate process = null;

        public ProcessSettingViewModel(ProcessSurrogate processSurrogate)
        {
            process = processSurrogate;
        }

        public override void Delete()
        {
            ProcessRepository cafeProcessRepository = new ProcessRepository();
            cafeProcessRepository.DeleteProcess(process);
        }

        #region Properties

        public int ID
        {
            get
            {
                return process.ID;
            }
            set
            {
                process.ID = value;
                OnPropertyChanged(nameof(ID));
            }
        }

        public override string DisplayName => Name;

        public string Name
        {
            get
            {
                return process.Name;
            }
            set
            {
                process.Name = value;
                DisplayName = value;
                OnPropertyChanged(nameof(Name));
                OnPropertyChanged(nameof(DisplayName));
                // The error is added or removed on every set, so a name that is later filled in
                // clears the earlier error.
                if (string.IsNullOrWhiteSpace(value))
                {
                    AddError(nameof(Name), "İşlem adı boş olamaz.", false);
                }
                else
                {
                    RemoveError(nameof(Name), "İşlem adı boş olamaz.");
                }
            }
        }

        public int Behavior
        {
            get
            {
                return process.Behavior;
            }
            set
            {
                process.Behavior = value;
                OnPropertyChanged(nameof(Behavior));
                // Color depends on Behavior, so both notifications are raised to make the view
                // redraw the color.
                OnPropertyChanged(nameof(Color));
            }
        }

        /// <summary>
        /// Any behavior other than Monitor, Allowed or Blocked is drawn in black.
        /// </summary>
        public Brush Color
        {
            get
            {
                switch (Behavior)
                {
                    case (int)ProcessBehaviors.Monitor:
                        return Brushes.Orange;
                    case (int)ProcessBehaviors.Allowed:
                        return Brushes.Green;
                    case (int)ProcessBehaviors.Blocked:
                        return Brushes.Red;
                    default:
                        return Brushes.Black;
                }
            }
        }

        #endregion Properties

        public override void Save()
        {
            ProcessRepository cafeProcessRepository = new ProcessRepository();
            cafeProcessRepository.Save(process);
        }
    }
}
