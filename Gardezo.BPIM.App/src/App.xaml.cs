/*
 * Starts the PIM server as a single machine-wide instance. It waits out a flagged restart, takes a
 * named global mutex, creates the log folder, the exception manager and the app log, then builds
 * the server, its view model and the main window. Initialization runs on the UI thread after the
 * window is shown. Server start and old-log cleanup are queued as tasks, and Start itself is sent
 * back to the window's dispatcher. Failures in initialization, in start and in unhandled
 * exceptions are logged and shown in an exception dialog with a ZIP of collected logs; dispatcher
 * and unobserved task exceptions are only logged.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using Mirotix.Platform;
using System.Net;
using System.Net.Sockets;
using System.IO;
using Gardezo.BPIM.ViewModels;
using Wellebex.BPIM_1;

namespace Gardezo.BPIM
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Name of the single-instance mutex; the Global\ prefix added at use makes it visible
        /// across all sessions on the machine.
        /// </summary>
        static string m_appGuid = "{83861F7B-F18B-4100-8766-E24073289A91}";
        BPIMServer m_server;
        AppLog m_applog;
        ServerViewModel m_serverViewModel;
        ExceptionManager m_exceptionManager;
        /// <summary>
        /// Kept in a static field so the mutex, created with initial ownership, stays referenced
        /// for the life of the process.
        /// </summary>
        static System.Threading.Mutex m_mutex;
        static string m_appDataPath;
        static string m_logPath;

        protected override void OnStartup(StartupEventArgs e)
        {

            // The wait comes before the mutex check, so a restarting instance gives the old
            // process time to release the mutex instead of reporting itself as a duplicate.
            if (Gardezo.BPIM.Properties.Settings.Default.IsRestarting)
            {
                // Reset the restarting flag
                Gardezo.BPIM.Properties.Settings.Default.IsRestarting = false;
                Gardezo.BPIM.Properties.Settings.Default.Save();

                // delay 5 seconds for previous server to close
                System.Threading.Thread.Sleep(5000);
            }


            bool mutexCreated;
            m_mutex = new System.Threading.Mutex(true, "Global\\" + m_appGuid, out mutexCreated);
            // False means another process already created the mutex; startup stops before any log,
            // server or window exists.
            if (!mutexCreated)
            {
                MessageBox.Show("An instance of this application is already running. Multiple PIM Server instances are not supported.", 
                    "Gardezo PIM Server", MessageBoxButton.OK, MessageBoxImage.Hand);
                App.Current.Shutdown();
                return;
            }


            // CreateDirectory builds the whole Logs path, parents included, and does nothing if it
            // already exists.
            m_appDataPath = Path.Combine(Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), "Gardezo", "PIM Server");
            m_logPath = Path.Combine(m_appDataPath, "Logs");
            Directory.CreateDirectory(m_logPath);

            // Both loggers must exist before the exception handlers are attached, since every
            // handler below writes through them.
            m_exceptionManager = new ExceptionManager(SoftwareInfo.Title, Path.Combine(m_logPath, "Exceptions"), false, false, false);
            m_applog = new AppLog(Path.Combine(m_logPath, "PimServerLog.txt"));

            base.OnStartup(e);

            // Add exception event handler
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;

            // Create a new server with the servers folder 
            m_server = new BPIMServer(m_appDataPath, m_exceptionManager, m_applog);
            m_serverViewModel = new ServerViewModel(m_server, m_applog);
            // IpAddress does a DNS lookup on each read, so it is resolved here and again for the
            // window title.
            m_serverViewModel.ServerIPAddress = IpAddress.ToString();

            // create a new MainWindow instance
            MainWindow mainwindow = new MainWindow(m_server);
            mainwindow.DataContext = m_serverViewModel;
            mainwindow.Title = string.Format("{0} ({1})", SoftwareInfo.GetText(), IpAddress);

            // Clearing replaces only the in-memory log text with a fresh header; the log file is
            // not touched.
            mainwindow.Clear += (s, e2) =>
                {
                    m_applog.Text = DateTime.Now.ToString() + "   Log created - " + SoftwareInfo.GetText() + "\r\n";
                };

            m_applog.Log("Scanning for connected instruments...");
            // The window is shown before Initialize so the scanning message and any errors appear
            // while the scan runs.
            mainwindow.Show();

            // An initialization failure does not stop startup: once the modal dialog closes, the
            // server start below is still queued.
            try
            {
                m_server.Initialize();
            }
            catch (Exception ex)
            {
                m_applog.Log(string.Format("Error initializing server. {0}", ex.Message));
                m_exceptionManager.LogException(ex);

                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    // Collect log files and return ZIP filename
                    string zipFile = LogAggregator.CollectLogFiles(m_appDataPath, m_logPath, m_server.ActiveInstruments);

                    // Show exception dialog
                    ExceptionDialog dlg = new ExceptionDialog(ex, zipFile, false);
                    dlg.ShowDialog();

                }));
            }

            // The task only hops back to the window's dispatcher, so Start and the PortalUrl
            // update run on the UI thread; an exception inside Invoke is rethrown here and caught
            // below.
            Task.Factory.StartNew(new Action(() =>
            {
                try
                {
                    // open network port for client connections
                    mainwindow.Dispatcher.Invoke(new Action(() =>
                    {
                        m_server.Start();
                        mainwindow.PortalUrl = string.Format("http://127.0.0.1:{0}/", m_server.SystemConfiguration.Ports.WebServer);
                    }));
                }
                catch (Exception ex)
                {
                    m_exceptionManager.LogException(ex);
                    m_applog.Log(string.Format("Exception: {0}", ex.Message));

                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        // Collect log files and return ZIP filename
                        string zipFile = LogAggregator.CollectLogFiles(m_appDataPath, m_logPath, m_server.ActiveInstruments);

                        // Show exception dialog
                        ExceptionDialog dlg = new ExceptionDialog(ex, zipFile, false);
                        dlg.ShowDialog();

                    }));
                }
            }));


            // Cleanup runs independently of server start; its failures reach only the console,
            // never the app log or a dialog.
            Task.Factory.StartNew(new Action(() =>
                {
                    try
                    {
                        // Remove (delete) log files that are older than 30 days
                        LogFileManager.RemoveOldLogs(m_logPath, 30);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(string.Format("Unable to remove old log files. Exception: {0}", ex));
                    }
                }));
        }

        public IPAddress IpAddress
        {
            get
            {
                IPHostEntry iphostentry = Dns.GetHostEntry(Dns.GetHostName());
                foreach (IPAddress ipaddress in iphostentry.AddressList)
                {
                    if (ipaddress.AddressFamily == AddressFamily.InterNetwork)
                        return ipaddress;
                }
                return IPAddress.Loopback;
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            base.OnExit(e);

            // m_server is null when startup returned at the mutex check; exceptions from Stop are
            // swallowed so shutdown still completes.
            if (m_server != null)
            {
                try
                {
                    m_server.Stop();
                }
                catch { }
            }
        }

        private void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            m_applog.Log(string.Format("Exception: {0}", e.Exception.Message));
            m_exceptionManager.LogException(e.Exception);
            // Marking it handled keeps the dispatcher exception from ending the application; no
            // dialog is shown.
            e.Handled = true;
        }

        private void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Exception ex = e.ExceptionObject as Exception;

            m_applog.Log(string.Format("Exception: {0}", ex.Message));
            m_exceptionManager.LogException(ex);

            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                // Collect log files and return ZIP filename
                string zipFile = LogAggregator.CollectLogFiles(m_appDataPath, m_logPath, m_server.ActiveInstruments);

                // Show exception dialog
                ExceptionDialog dlg = new ExceptionDialog(ex, zipFile, e.IsTerminating);
                dlg.ShowDialog();

            }));
        }

        private void OnUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            m_applog.Log(string.Format("Exception: {0}", e.Exception.Message));
            m_exceptionManager.LogException(e.Exception);
            // Marks the task exception observed so the runtime does not escalate it; it is logged
            // with no dialog.
            e.SetObserved();
        }
    }
}
