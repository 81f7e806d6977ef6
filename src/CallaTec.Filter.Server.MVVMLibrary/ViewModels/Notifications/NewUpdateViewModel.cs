/*
 * Drives the new-update notification, which downloads an installer into the user's Downloads
 * folder and then offers to show it in Explorer. The constructor hides both the progress bar and
 * the open-folder button. DownloadCommand starts an asynchronous WebClient download, whose
 * progress events update Percentage. The completion event hides the bar and shows the open-folder
 * button only after a successful download. OnOpenFolder rebuilds the same fixed file path that
 * startDownload writes to, so the two paths must stay identical.
 */
using CallaTec.Filter.Server.MVVMLibrary.MVVM;
using CallaTec.Filter.Utilities;
using CallaTec.MVVM;
using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Windows;

namespace CallaTec.Filter.Server.MVVMLibrary.ViewModels.Notifications
{
    public class NewUpdateViewModel : NotificationDetailsViewModelBase
    {
        private string _Version;
        private RelayCommand _DownloadCommand;
        private Visibility _ShowProgressbar;
        private double _Percentage;
        private Visibility _ShowOpenFolder;
        private RelayCommand _OpenFolderCommand;
        private string downloadUrl;

        public NewUpdateViewModel(string url)
        {
            this.downloadUrl = url;
            this.ShowOpenFolder = Visibility.Collapsed;
            this.ShowProgressbar = Visibility.Collapsed;
        }

        public string Version
        {
            get
            {
                return _Version;
            }
            set
            {
                _Version = value;
                OnPropertyChanged("Version");
            }
        }

        public RelayCommand OpenFolderCommand
        {
            get
            {
                if (_OpenFolderCommand == null)
                {
                    _OpenFolderCommand = new RelayCommand(param => OnOpenFolder(param));
                }
                return _OpenFolderCommand;
            }
        }

        private void OnOpenFolder(object param)
        {
            // This must match the directory and file name used in startDownload, or Explorer will
            // point at a file that does not exist.
            var filePath = System.IO.Path.Combine(KnownFolders.GetPath(KnownFolder.Downloads, false), "CallaTecFilter.exe");
            OpenFolder(filePath);
        }

        public void OpenFolder(string filePath)
        {
            // The /select switch opens Explorer at the folder with the given file highlighted; the
            // quotes keep a path with spaces in one argument.
            System.Diagnostics.Process.Start("explorer.exe", string.Format("/select,\"{0}\"", filePath));
        }

        public RelayCommand DownloadCommand
        {
            get
            {
                if (_DownloadCommand == null)
                {
                    _DownloadCommand = new RelayCommand(param => OnDownload(param));
                }
                return _DownloadCommand;
            }
            set
            {
                _DownloadCommand = value;
                OnPropertyChanged("DownloadCommand");
            }
        }

        public Visibility ShowProgressbar
        {
            get { return _ShowProgressbar; }
            set
            {
                _ShowProgressbar = value;
                OnPropertyChanged("ShowProgressbar");
            }
        }

        public Visibility ShowOpenFolder
        {
            get { return _ShowOpenFolder; }
            set
            {
                _ShowOpenFolder = value;
                OnPropertyChanged("ShowOpenFolder");
            }
        }
        

        public double Percentage
        {
            get { return _Percentage; }
            set
            {
                _Percentage = value;
                OnPropertyChanged("Percentage");
            }
        }

        private void OnDownload(object param)
        {
            startDownload();
        }

        /// <summary>
        /// Each call creates a new WebClient and attaches both handlers before the download starts,
        /// so no event is missed. The Downloads directory is created if absent. Any file already at
        /// the target path is deleted before the download begins.
        /// </summary>
        private void startDownload()
        {
            this.ShowProgressbar = Visibility.Visible;
            WebClient webClient = new WebClient();
            webClient.DownloadProgressChanged += client_DownloadProgressChanged;
            webClient.DownloadFileCompleted += client_DownloadFileCompleted;
            var directory = KnownFolders.GetPath(KnownFolder.Downloads, false);
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }
            var filePath = System.IO.Path.Combine(directory, "CallaTecFilter.exe");
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }
            // Returns at once. All further UI state changes come from the two handlers below.
            webClient.DownloadFileAsync(new Uri(downloadUrl), filePath);
        }

        void client_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            // Both long counters are converted to double through their string form, so the
            // division is not integer division. For example, 512 of 2048 bytes gives 25.
            var bytesIn = double.Parse(e.BytesReceived.ToString());
            var totalBytes = double.Parse(e.TotalBytesToReceive.ToString());
            // An unknown size (-1) shows no percentage.
            this.Percentage = totalBytes > 0 ? (bytesIn / totalBytes) * 100 : 0;
        }

        void client_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            this.ShowProgressbar = Visibility.Collapsed;
            // Only a whole installer is offered; a failed or cancelled download shows nothing.
            if (e.Error == null && !e.Cancelled)
                this.ShowOpenFolder = Visibility.Visible;
        }
    }
}
