/*
 * Manages the editable list of either allowed or blocked sites, chosen by the constructor flag.
 * Records from WebSiteRepository are wrapped in per-site view models and can be added, removed,
 * filtered, imported and exported. orj holds the full working set, WebSites the visible and
 * possibly filtered collection bound to the view, and added and deleted track this session's
 * edits. New addresses must pass ValidateUrl. SaveChanges then deletes removed records, saves
 * changed ones on a worker thread and raises WebSiteChanged with a summary.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;

#region "Imports ..."

using CallaTec.Filter;
using CallaTec.Filter.Models;
using CallaTec.Filter.Server.Data.Repository;
using CallaTec.Filter.Server.Data.Surrogates;
using CallaTec.Filter.Server.MVVMLibrary.MVVM;
using CallaTec.Filter.Utilities;
using CallaTec.MVVM;

#endregion // "Imports ..."

namespace CallaTec.Filter.Server.MVVMLibrary.ViewModels.Settings
{

    #region "WebSiteSettingWorkspaceViewModel"

    public class WebSiteSettingsWorkspaceViewModel : SettingsWorkspaceViewModelBase, IDisposable
    {

        #region "--- Members ---"

        private ObservableCollection<WebSiteSettingViewModel> _WebSites;
        private object _CurrentSetting;
        private RelayCommand _RemoveCommand;
        private RelayCommand _AddCommand;
        /// <summary>
        /// The complete set of entries, whether loaded, added or imported. Filtering rebuilds
        /// WebSites from it, and IsWorkspaceChanged, IsValid, export enablement and SaveChanges all
        /// work from it rather than from the visible list.
        /// </summary>
        private List<WebSiteSettingViewModel> orj = new List<WebSiteSettingViewModel>();
        /// <summary>
        /// Entries added in this session, by hand or by import. ValidateUrl checks new addresses
        /// against them as well as against the database.
        /// </summary>
        private List<WebSiteSettingViewModel> added = new List<WebSiteSettingViewModel>();
        /// <summary>
        /// Entries removed this session; SaveChanges deletes from the database those that have an
        /// ID and reports them.
        /// </summary>
        private List<WebSiteSettingViewModel> deleted = new List<WebSiteSettingViewModel>();
        /// <summary>
        /// Selects which list this workspace edits. It is stamped on every new surrogate and
        /// decides DisplayName, the export file name and the Blocked flag of change reports.
        /// </summary>
        private bool _Allowed;
        private string _FilterText;
        /// <summary>
        /// Taken only by OnAdd.
        /// </summary>
        private object syncObj = new object();
        /// <summary>
        /// Taken by the import thread when it appends to orj and by IsValid while it enumerates
        /// orj.
        /// </summary>
        private object lockObj = new object();
        private string _NewSiteAddress;
        private RelayCommand _ImportCommand;
        private RelayCommand _ExportCommand;
        private string _ImportExportLog;

        #endregion "--- Members ---"

        #region "ctor ..."

        public WebSiteSettingsWorkspaceViewModel(bool Allowed)
            : base()
        {
            _Allowed = Allowed;
            // Each loaded record gets a view model subscribed to Selected and goes into both orj
            // and WebSites; a null result from the repository leaves both empty.
            List<WebSiteSurrogate> sites = new WebSiteRepository().GetEditableWebSites(Allowed);
            if (sites != null)
            {
                foreach (WebSiteSurrogate site in sites)
                {
                    WebSiteSettingViewModel vm = new WebSiteSettingViewModel(site);
                    vm.Selected += model_Selected;
                    orj.Add(vm);
                    WebSites.Add(vm);
                }
            }

            // The first entry starts out selected, so RemoveCommand can act as soon as the list
            // has items.
            if ( WebSites.Count > 0 )
            {
                WebSites[0].IsSelected = true;
            }
        }

        ~WebSiteSettingsWorkspaceViewModel()
        {
            WebSites = null;
            orj = null;
            deleted = null;
        }

        #endregion // "ctor ..."

        #region "Private Methods"
        /// <summary>
        /// Each entry raises Selected when it is picked; the sender becomes CurrentSetting, which
        /// OnRemove acts on.
        /// </summary>
        private void model_Selected(object sender, EventArgs e)
        {
            CurrentSetting = sender;
        }

        #endregion "Private Methods"

        #region "Properties"

        public string NewSiteAddress
        {
            get { return _NewSiteAddress; }
            set { 
                _NewSiteAddress = value; 
                OnPropertyChanged("NewSiteAddress"); 
            }
        }

        public string FilterText
        {
            get { return _FilterText; }
            // Every change refilters the visible list immediately, before the change notification
            // is raised.
            set { _FilterText = value; 
                FilterSites(value);
                OnPropertyChanged("FilterText");
            }
        }

        /// <summary>
        /// Created on first read, so the constructor can add to it without an assignment. Import
        /// replaces the whole instance through the setter, which raises WebSites so bindings pick
        /// up the new collection.
        /// </summary>
        public ObservableCollection<WebSiteSettingViewModel> WebSites
        {
            get 
            {
                if (_WebSites == null)
                {
                    _WebSites = new ObservableCollection<WebSiteSettingViewModel>();
                }
                return _WebSites; 
            }

            set {
                _WebSites = value;
                OnPropertyChanged("WebSites");
            }
        }

        public override string DisplayName
        {
            get
            {
                return _Allowed ? "İzin Verilen Siteler" : "Yasaklanan Siteler";
            }
            set
            {
                base.DisplayName = value;
            }
        }

        /// <summary>
        /// Holds progress and result text for import and export, both of which write it from worker
        /// threads.
        /// </summary>
        public string ImportExportLog
        {
            get { return _ImportExportLog; }
            set
            {
                _ImportExportLog = value;
                OnPropertyChanged("ImportExportLog");
            }
        }
        #endregion // "Properties"

        #region "Commands"

        /// <summary>
        /// Created on first use. Its can-execute check runs the full ValidateUrl, including the
        /// repository lookup, against the current NewSiteAddress.
        /// </summary>
        public RelayCommand AddCommand
        {
            get
            {
                if (_AddCommand == null)
                {
                    _AddCommand = new RelayCommand(param => this.OnAdd(param),
                        param => this.CanAdd(param));
                }
                return _AddCommand;
            }
            set
            {
                _AddCommand = value;
                OnPropertyChanged("AddCommand");
            }
        }

        public RelayCommand ExportCommand
        {
            get
            {
                if (_ExportCommand == null)
                {
                    _ExportCommand = new RelayCommand(
                        param => this.OnExportCommand(param),
                        param => this.CanExportCommand(param));
                }
                return _ExportCommand;
            }
            set
            {
                _ExportCommand = value;
                OnPropertyChanged("ExportCommand");
            }
        }

        /// <summary>
        /// Export is enabled only when orj holds at least one entry.
        /// </summary>
        private bool CanExportCommand(object param)
        {
            return orj.Count > 0;
        }

        /// <summary>
        /// Writes one line per visible entry: the address, a tab, then NotSubLink as bool text such
        /// as True. OnImportCommand reads this layout back. The suggested file name joins a list
        /// prefix with the year, month and day, unpadded, so a single-digit month takes one
        /// character.
        /// </summary>
        private void OnExportCommand(object param)
        {
            Microsoft.Win32.SaveFileDialog s = new Microsoft.Win32.SaveFileDialog();
            DateTime dt = DateTime.Now;
            s.Title = "Dışa Aktarma";
            s.OverwritePrompt = true;
            s.Filter = "(*.*)|*.*";
            s.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            s.FileName = _Allowed ? "CCFilterIzinliler_" + dt.Year.ToString() + "_" + dt.Month.ToString() + "_" + dt.Day.ToString() + ".txt" : "CCFilterYasaklilar" + dt.Year.ToString() + "_" + dt.Month.ToString() + "_" + dt.Day.ToString() + ".txt";
            string fileName = "";

            if (s.ShowDialog() == true)
            {
                fileName = s.FileName;
                // Cancelling the dialog or getting a blank name stops here, before any file is
                // touched.
                if (string.IsNullOrWhiteSpace(fileName)) return;
            }
            else
                return;
            

            // The old file is deleted first because FileMode.OpenOrCreate would write over it from
            // the start, leaving stale trailing bytes whenever the new content is shorter.
            if (File.Exists(fileName))
            {
                File.Delete(fileName);
            }

            // The write runs on a background thread; the completion note is appended to
            // ImportExportLog rather than replacing it.
            Thread workerThread = new Thread(() =>
            {
                using (FileStream fileStream = new FileStream(fileName, FileMode.OpenOrCreate))
                using (StreamWriter w = new StreamWriter(fileStream, Encoding.UTF8))
                {
                    foreach (WebSiteSettingViewModel site in WebSites)
                    {
                        w.WriteLine(string.Format("{0}\t{1}", site.Address, site.NotSubLink));
                    }
                }
                ImportExportLog += "Dışa aktarma işlemi tamamlandı.";
            });
            workerThread.Start();
        }

        public RelayCommand ImportCommand
        {
            get
            {
                if (_ImportCommand == null)
                {
                    _ImportCommand = new RelayCommand(
                        param => this.OnImportCommand(param),
                        param => this.CanImportCommand(param));
                }
                return _ImportCommand;
            }
            set
            {
                _ImportCommand = value;
                OnPropertyChanged("ImportCommand");
            }
        }

        private bool CanImportCommand(object param)
        {
            return true;
        }

        /// <summary>
        /// Reads a tab-separated file on a worker thread. The first field is the address; a second
        /// field is parsed as NotSubLink only when the line has exactly two fields. Lines that pass
        /// ValidateUrl become new entries, and the rest are counted as rejected.
        /// </summary>
        private void OnImportCommand(object param)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            string fileName = null;
            if (openFileDialog.ShowDialog() == true)
            {
                fileName = openFileDialog.FileName;
            }

            if (!string.IsNullOrWhiteSpace(fileName) && File.Exists(fileName))
            {
                int validatedCounter = 0;
                int invalidatedCounter = 0;
                int totalLine = File.ReadAllLines(fileName).Count();
                string line;
                StreamReader file = new StreamReader(fileName);
                ThreadStart start = () =>
                {
                    int i = 0;
                    List<WebSiteSettingViewModel> validatedItems = new List<WebSiteSettingViewModel>();
                    while ((line = file.ReadLine()) != null)
                    {
                        i++;
                        // Each line overwrites the log with the current percentage instead of
                        // appending to it.
                        ImportExportLog = string.Format("{0:0.00}% tamamlandı. Lütfen tamamlanıncaya kadar bu pencerede kalın.", ((100.0d / totalLine) * i)) + Environment.NewLine;
                        string address = "";
                        string[] splitted = line.Split("\t".ToCharArray());
                        bool notsublinks = false;
                        address = splitted[0];
                        if ( splitted.Count() == 2 )
                        {
                            notsublinks = convertToBool(splitted[1]);
                        }
                        
                        // Accepted entries join added as soon as they pass, so a later line that
                        // BeniKapsayanWebSiteleri matches against an earlier accepted line of the
                        // same file is rejected.
                        if (ValidateUrl(address))
                        {
                            // NotSubLink is taken from the file only for the allowed list; blocked
                            // entries always get false. Setting Address afterwards runs the
                            // entry's own validation as well.
                            WebSiteSettingViewModel vm = new WebSiteSettingViewModel(new WebSiteSurrogate() { Allowed = _Allowed, NotSubLink = _Allowed ? notsublinks : false, Version = -1 });
                            vm.Address = address;
                            vm.Selected += model_Selected;
                            validatedItems.Add(vm);
                            added.Add(vm);
                            validatedCounter++;
                        }
                        else
                        {
                            invalidatedCounter++;
                        }
                    }
                    // A new collection is built from the currently visible items plus the accepted
                    // ones and assigned to WebSites in one step after the loop.
                    ObservableCollection<WebSiteSettingViewModel> newSites = new ObservableCollection<WebSiteSettingViewModel>();
                    foreach (WebSiteSettingViewModel site in WebSites)
                    {
                        newSites.Add(site);
                    }
                    int c = 0;
                    // The last imported entry becomes the selection. Imported entries went into
                    // added as they were read, so later lines and manual adds are checked against
                    // them.
                    foreach(WebSiteSettingViewModel site in validatedItems)
                    {
                        c++;
                        newSites.Add(site);
                        lock (lockObj)
                        {
                            orj.Add(site);
                        }
                        if (c == validatedItems.Count)
                        {
                            site.IsSelected = true;
                            CurrentSetting = site;
                        }
                    }
                    WebSites = newSites;
                    // The reader opened before the thread started is closed only here, after every
                    // line has been consumed.
                    file.Close();
                    // The summary replaces the progress text and reports the accepted and rejected
                    // counts.
                    ImportExportLog = string.Format("Listeniz başarıyla alındı. {0} adet web sitesi listeye eklendi. {1} ad web sitesi çeşitli nedenlerden doğrulamayı geçemedi veya zaten mevcut. Değişiklikleri kaydetmek için \"Tamam\"'ı tıklayın.", validatedCounter, invalidatedCounter) + Environment.NewLine;
                };
                Thread workerThread = new Thread(start);
                workerThread.Start();
            }
        }

        /// <summary>
        /// Any text that Convert.ToBoolean cannot parse yields false, so a malformed second field
        /// is read as false instead of ending the import.
        /// </summary>
        private bool convertToBool(string str)
        {
            bool retval = false;
            try
            {
                retval = Convert.ToBoolean(str);
            }
            catch (Exception)
            {

            }
            return retval;
        }

        private bool CanAdd(object obj)
        {
            return ValidateUrl(NewSiteAddress);
        }

        /// <summary>
        /// Creates an entry from NewSiteAddress in FixUrl form and registers it in orj, WebSites
        /// and added. It then selects the entry and clears the input; the empty input then makes
        /// CanAdd return false until a new address is typed.
        /// </summary>
        private void OnAdd(object param)
        {
            lock (syncObj)
            {
                WebSiteSettingViewModel vm = new WebSiteSettingViewModel(new WebSiteSurrogate()
                {
                    Allowed = _Allowed,
                    Version = -1
                });
                vm.Address = URLUtility.FixUrl(NewSiteAddress);
                vm.Selected += model_Selected;
                orj.Add(vm);
                WebSites.Add(vm);
                added.Add(vm);
                vm.IsSelected = true;
                CurrentSetting = vm;
                NewSiteAddress = "";
            }
        }

        public RelayCommand RemoveCommand
        {
            get
            {
                if (_RemoveCommand == null)
                {
                    _RemoveCommand = new RelayCommand(
                        param => this.OnRemove(param),
                        param => this.CanRemove(param));
                }
                return _RemoveCommand;
            }
            set
            {
                _RemoveCommand = value;
                OnPropertyChanged("RemoveCommand");
            }
        }

        private bool CanRemove(object param)
        {
            return CurrentSetting != null;
        }

        /// <summary>
        /// Moves the current entry out of orj, added and the visible list and into deleted. It then
        /// selects the neighbour above it, or the new first entry when the first was removed; for
        /// example, removing index 3 selects the item now at index 2. When the list ends up empty,
        /// CurrentSetting is cleared.
        /// </summary>
        private void OnRemove(object param)
        {
            WebSiteSettingViewModel vm = (WebSiteSettingViewModel)CurrentSetting;
            if (vm != null)
            {
                orj.Remove(vm);
                int selIndex = WebSites.IndexOf(vm);
                added.Remove(vm);
                deleted.Add(vm);
                WebSites.Remove(vm);
                if (WebSites.Count > 0)
                {
                    if (selIndex != 0)
                    {
                        CurrentSetting = WebSites[selIndex -1];
                    }
                    else
                    {
                        CurrentSetting = WebSites.First();
                    }
                    if (CurrentSetting != null)
                    {
                        ((WebSiteSettingViewModel)CurrentSetting).IsSelected = true;
                    }
                }
                else
                {
                    CurrentSetting = null;
                }
            }
        }
        #endregion // "Commands"

        #region "Methods"
        /// <summary>
        /// Returns true only when the text is non-blank, the regex finds a host in it, and, after
        /// FixUrl normalization, BeniKapsayanWebSiteleri returns an empty list both for this
        /// session's added entries and for the stored sites. Any exception makes the result false.
        /// </summary>
        private bool ValidateUrl(string url)
        {
            if (!string.IsNullOrWhiteSpace(url) && Regex.IsMatch(url, @"(?<domain>((?=[a-z0-9-]{1,63}\.)[a-z0-9]+(-[a-z0-9]+)*\.)+[a-z]{2,63}|(?:[0-9]{1,3}\.){3}[0-9]{1,3})(?<file>/[-A-Z0-9+&@#/%=~_|!:,.;]*)?(?<parameters>\?[A-Z0-9+&@#/%=~_|!:,.;]*)?", RegexOptions.IgnoreCase))
            {
                url = URLUtility.FixUrl(url);
                try
                {
                    bool retval = false;
                    // Added entries are copied into surrogates with Version -1 so that the same
                    // lookup can run over unsaved entries.
                    List<WebSiteSurrogate> addedSites = new List<WebSiteSurrogate>();
                    foreach (WebSiteSettingViewModel wm in added)
                    {
                        WebSiteSurrogate ss = new WebSiteSurrogate();
                        ss.Address = wm.Address;
                        ss.Allowed = wm.Allowed;
                        ss.NotSubLink = wm.NotSubLink;
                        ss.Version = -1;
                        addedSites.Add(ss);
                    }

                    // The in-session check runs first and returns early on a match, so the
                    // stored-site lookup is skipped in that case.
                    retval = WebSiteRepository.BeniKapsayanWebSiteleri(url, WebSiteEnum.ALL, addedSites).Count == 0;
                    if (!retval)
                    {
                        return retval;
                    }
                    retval = WebSiteRepository.BeniKapsayanWebSiteleri(url, WebSiteEnum.ALL).Count == 0;
                    return retval;
                }
                catch (Exception)
                {
                    return false;
                }
            }
            return false;
        }

        private void FilterSites(string value)
        {
            // The filter text is used as a case-insensitive regular expression tested against
            // every entry in orj, not only the visible ones. An empty text therefore matches every
            // entry, and characters such as a dot act as pattern symbols.
            List<WebSiteSettingViewModel> matches = orj.Where(u => Regex.IsMatch(u.Address, value, RegexOptions.IgnoreCase)).ToList();
            WebSites.Clear();
            CurrentSetting = null;
            foreach(WebSiteSettingViewModel m in matches)
            {
                WebSites.Add(m);
            }
            // The first match becomes current and selected; with no matches, CurrentSetting stays
            // null and RemoveCommand is disabled.
            if (WebSites.Count > 0)
            {
                CurrentSetting = WebSites[0];
            }
            if (CurrentSetting != null)
            {
                WebSites[0].IsSelected = true;
            }
        }
        /// <summary>
        /// True as soon as any entry in orj reports IsChanged; the loop stops at the first one.
        /// </summary>
        public override bool IsWorkspaceChanged
        {
            get
            {
                bool retVal = false;
                foreach (WebSiteSettingViewModel setting in orj)
                {
                    if (setting.IsChanged)
                    {
                        retVal = true;
                        break;
                    }
                }

                return retVal;
            }
        }
        #endregion "Methods"

        #region Overrides

        public override object CurrentSetting
        {
            get
            {
                return _CurrentSetting;
            }

            set
            {
                _CurrentSetting = value;
                OnPropertyChanged("CurrentSetting");
            }
        }
        #endregion // Overrides

        public delegate void WebSitesChangedDelegate(List<ChangedSiteModel> sites);

        /// <summary>
        /// Raised from the SaveChanges worker thread, not from the thread that called SaveChanges,
        /// with every deletion and save made in that pass.
        /// </summary>
        public event WebSitesChangedDelegate WebSiteChanged;

        /// <summary>
        /// Persists the web site changes
        /// </summary>
        public override void SaveChanges()
        {
            // Runs on a background thread. Removed entries with a nonzero ID are deleted from the
            // database and reported with Deleted set; entries with ID 0 were never stored, so they
            // are only unsubscribed. Every changed entry in orj is then saved and reported. Both
            // loops detach model_Selected, and each report's Blocked flag is the inverse of the
            // list type.
            Thread workerThread = new Thread(() =>
            {
                List<ChangedSiteModel> changedSites = new List<ChangedSiteModel>();
                foreach (WebSiteSettingViewModel wsvm in deleted)
                {
                    if (wsvm.ID != 0)
                    {
                        ChangedSiteModel model = new ChangedSiteModel();
                        model.Blocked = !_Allowed;
                        model.Deleted = true;
                        model.Site = wsvm.Address;
                        changedSites.Add(model);
                        wsvm.Delete();
                    }
                    wsvm.Selected -= model_Selected;
                }
                

                foreach (WebSiteSettingViewModel wsvm in orj)
                {
                    if (wsvm.IsChanged)
                    {
                        wsvm.Save();
                        ChangedSiteModel model = new ChangedSiteModel();
                        model.Blocked = !_Allowed;
                        model.Deleted = false;
                        // Address is read after Save, so the report carries the FixUrl form that
                        // Save wrote back to the record.
                        model.Site = wsvm.Address;
                        changedSites.Add(model);
                    }
                    wsvm.Selected -= model_Selected;
                }

                if (WebSiteChanged != null)
                {
                    WebSiteChanged(changedSites);
                }
            });
            workerThread.Start();
        }

        protected override void OnDispose()
        {
            base.OnDispose();
        }

        /// <summary>
        /// The workspace is valid only if every entry in orj is valid. The loop holds lockObj so it
        /// does not enumerate while the import thread appends.
        /// </summary>
        public override bool IsValid
        {
            get {
                bool retval = true;
                lock (lockObj) {
                    foreach (WebSiteSettingViewModel wsvm in orj)
                    {
                        if (!wsvm.IsValid)
                        {
                            retval = false;
                            break;
                        }
                    }
                }
                return retval;
            }
        }
    }
    #endregion //"WebSiteSettingWorkspaceViewModel"
}
