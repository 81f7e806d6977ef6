using System.Windows;
using System.IO;
using System.Diagnostics;
using System.Threading;
using System.Runtime.InteropServices;
using Utilities;
using CallaTec.Filter.Server.MVVMLibrary.ViewModels;
using CallaTec.Filter.Utilities;
using System.ServiceProcess;
using System;
using System.Security.Principal;
using CallaTec.SocketLibrary.UDP;
using CallaTec.Filter.Resources;
using CallaTec.Filter.Server.Data.Repository;

namespace CallaTec.Filter.Server.Core
{
    public class FilterServerCore
    {
        //include Win32API methods to send window messages between Filter Application and Management Application.
        private const int HWND_BROADCAST = 0xffff;
        /// <summary>
        /// register custom message string.
        /// this to identify .exe files is one of the methods of preventing the same .exe from running.
        /// </summary>
        public static readonly int WM_MY_MSG = RegisterWindowMessage("WM_MY_MSG");
        //base model of all manager
        public static ServerModel ServerModel = null;
        public delegate void RestartRequestDelegate();
         public static RestartRequestDelegate RestartRequest = null;
        /// <summary>
        /// A mutex is a program object that is created so that multiple program threads can take turns sharing the same resource, such as access to a file.
        /// This thread checks whether the software working with the same mutex is opened more than once.
        /// </summary>
        private static Mutex _single = new Mutex(true, "{4EABFF23-A35E-F0AB-3189-C81203BCAFF1}");

        private static IpLogProcesses logProcessor = null;
        private static UdpServer udpServer = null;
        public static ExceptionLogger ExceptionLogger = null;

        [DllImport("user32", EntryPoint = "PostMessage")]
        private static extern bool PostMessage(IntPtr hwnd, int msg, IntPtr wparam, IntPtr lparam);

        [DllImport("user32", EntryPoint = "RegisterWindowMessage")]
        static extern int RegisterWindowMessage(string message);

        [DllImport("user32.dll", EntryPoint = "FindWindowEx", CharSet = CharSet.Unicode)]
        static extern IntPtr FindWindowEx(IntPtr parentHandle, IntPtr childAfter, string lclassName, string windowTitle);

        public static bool CheckAnotherInstance(bool norestart)
        {
            if (norestart)
            {
                // A zero timeout makes this a non-blocking probe; false means another process
                // already owns the named mutex.
                if (!_single.WaitOne(TimeSpan.Zero, true))
                {
                    // Signals the running instance's hidden message window so it can react; the
                    // two wparam/lparam values are the payload it expects with WM_MY_MSG.
                    PostMessage(FindWindowEx(IntPtr.Zero, IntPtr.Zero, null, "CCFMessageWindow"), WM_MY_MSG, new IntPtr(0xCDED), new IntPtr(0xEFEF));
                    // True tells the caller another instance is running and this one should not
                    // continue.
                    return true;
                }
                // Gives back only what the probe took; the instance keeps the mutex it owns.
                _single.ReleaseMutex();
            }
            return false;
        }

        private static ServerWorkspaceModel _DataContext;

        public FilterServerCore()
        {
            // Subscribed before anything else so even exceptions later caught and swallowed, such
            // as in SqlServerStart, are reported once ExceptionLogger exists.
            AppDomain.CurrentDomain.FirstChanceException += CurrentDomain_FirstChanceException;

            // The SQL Server service has to be running before ServerModel.Instance is created
            // below; without administrator rights the process is killed here.
            SqlServerStart();
            // The database is created from the model when absent, once its server runs.
            new GeneralSettingRepository().CreateDatebaseIfNotExist();

            ExceptionLogger = new ExceptionLogger(false);
            ExceptionLogger.NotificationType = NotificationType.CriticalWarnings;
            TextFileLogger flogger = new TextFileLogger();
            ExceptionLogger.AddLogger(flogger);

            Console.WriteLine("Server Model Oluşturuldu.");
            ServerModel = ServerModel.Instance;
            
            // Stops the UDP server when the WPF application exits so its thread does not keep
            // running.
            Application.Current.Exit += Current_Exit;

            udpServer = new UdpServer();
            Thread udpWorkerThread = new Thread(() =>
            {
                // The UDP listener uses the configured port plus one, e.g. settings port 8000
                // gives UDP 8000 + 1 = 8001. Start runs on its own thread so a blocking loop does
                // not stall the constructor.
                udpServer.Start(ServerModel.GeneralSettings.Port + 1);
            });
            udpWorkerThread.Start();

            ServerModel.RestartRequest += serverModel_RestartRequest;
            DataContext = ServerModel.ServerViewModel;
        }

        private void CurrentDomain_FirstChanceException(object sender, System.Runtime.ExceptionServices.FirstChanceExceptionEventArgs e)
        {
            // Exceptions raised before the logger is built are dropped silently.
            if (ExceptionLogger != null)
                ExceptionLogger.LogException(e.Exception);
        }

        private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            throw new Exception("Unhandled Exception", (Exception)e.ExceptionObject);
        }

        private static void SqlServerStart()
        {
            try
            {
                ServiceController sqlexpress = new ServiceController("MSSQL$CALLATEC");

                // Only a stopped or paused service is started; a running or start-pending service
                // is left alone.
                if (sqlexpress.Status == ServiceControllerStatus.Stopped || sqlexpress.Status == ServiceControllerStatus.Paused)
                {
                    if (new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator))
                    {
                        // A paused service is continued, a stopped one started; the database is
                        // used right after this, so it must be running first.
                        if (sqlexpress.Status == ServiceControllerStatus.Paused)
                            sqlexpress.Continue();
                        else
                            sqlexpress.Start();
                        sqlexpress.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromMinutes(1));
                    }
                    else
                    {
                        MessageBox.Show("SQL Server Hizmeti çalışmıyor. Hizmeti başlatmak için CallaTec Filter'i yönetici olarak çalıştırın.");
                        Process.GetCurrentProcess().Kill();
                    }
                }
                else if (sqlexpress.Status == ServiceControllerStatus.PausePending || sqlexpress.Status == ServiceControllerStatus.StopPending)
                {
                    // Re-reads status once a second while the service is still stopping or
                    // pausing; each call creates a new controller and polls again.
                    Thread.Sleep(1000);
                    SqlServerStart();
                }
            }
            catch (Exception)
            {
            }
        }

        private static void Current_Exit(object sender, ExitEventArgs e)
        {
            if (udpServer != null)
            {
                udpServer.Stop();
            }
        }

        /// <summary>
        /// Server resource ve log dosyaları için yapılan initilaze.
        /// </summary>
        public static void init()
        {
            // The top-level-domain list must be loaded from the embedded resource before any URL
            // parsing.
            URLUtility.init(new MemoryStream(Resource.tld_names));

            logProcessor = IpLogProcesses.Instance;
        }

        public static void UpdateIpLog()
        {
            // Requires init to have run first; otherwise logProcessor is null.
            logProcessor.UpdateNow();
        }

        private static void serverModel_RestartRequest(object sender, EventArgs e)
        {
            if (RestartRequest != null)
                RestartRequest();
        }

        public static void StartService()
        {
        }

        public static bool StartListener()
        {
            return ServerModel.StartListener();
        }

        public static bool AModel()
        {
            return ServerModel.ActivationModel != null;
        }

        public static LicenceActivationViewModel ActivationModel
        {
            get
            {
                return ServerModel.ActivationModel;
            }
        }

        public static ServerWorkspaceModel DataContext
        {
            get { return _DataContext; }
            private set { _DataContext = value; }
        }

        private static void host_Opened(object sender, EventArgs e)
        {
        }

        public static void Stop()
        {
            // The driver filter is stopped before ReadyToFall so traffic handling ends before the
            // model shuts down.
            if (ServerModel != null && ServerModel.serverFilterClient != null && ServerModel.serverFilterClient.DriverStarted)
                ServerModel.serverFilterClient.StopFilter();
            if (ServerModel != null)
                ServerModel.ReadyToFall();
            if (udpServer != null)
                udpServer.Stop();
            // Disposes the single-instance mutex, so a new instance can acquire it after shutdown.
            _single.Dispose();
        }
    }
}
