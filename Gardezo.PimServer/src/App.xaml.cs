using CommandLine;
using Gardezo.BpimBackEnd;
using Gardezo.PimServer.Properties;
using Gardezo.PimServer.ViewModels;
using Gardezo.Platform;
using Gardezo.UtilityCommon;
using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using SingleInstanceCore;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;

namespace Gardezo.PimServer
{
    public partial class App : System.Windows.Application, ISingleInstance
    {
        /// <summary>
        /// Our Server front end object
        /// </summary>
        BpimServer m_server;

        /// <summary>
        /// The rotating logger based off of the NLog infrastructure (also needed for exceptions)
        /// </summary>
        AppLog m_applog;

        /// <summary>
        /// The viewmodel interface between the backend (Server) and the view (MainWindow)
        /// </summary>
        ServerViewModel m_serverViewModel;

        /// <summary>
        /// Our exception manager.
        /// </summary>
        /// <remarks>
        /// This exception manager and it's delegates will prevent an unwarranted crash.
        /// </remarks>
        ExceptionManager m_exceptionManager;

        /// <summary>
        /// Which of the two keys is used depends on SoftwareInfo.IsBetaVersion.
        /// </summary>
        private const string APPCENTER_ID_BETA = "<APPCENTER_APP_SECRET_BETA>";
        private const string APPCENTER_ID_ENTERPRISE = "<APPCENTER_APP_SECRET_ENTERPRISE>";

        /// <summary>
        /// Main Data Storage Path
        /// </summary>
        private string m_appDataPath;

        /// <summary>
        /// Logs Directory of Data Storage Path
        /// </summary>
        private string m_logPath;

        /// <summary>
        /// Access to the command line options.
        /// </summary>
        public CommandLineOptions CommandLineOptions { get; set; }

        /// <summary>
        /// An additional instance of the application has been invoked.  Use this to forward the command line arguments.
        /// </summary>
        public void OnInstanceInvoked(string[] args)
        {
            // Arguments forwarded from another instance carry that instance's executable path
            // first; arguments from a different install location are ignored.
            var currentProcess = Assembly.GetEntryAssembly().Location;
            if (currentProcess != args[0])
            {
                return;
            }

            // Invoked from the single-instance channel, not the UI thread, so window access must
            // go through the dispatcher.
            Dispatcher.Invoke(() =>
            {
                if (this.MainWindow.WindowState == WindowState.Minimized)
                {
                    this.MainWindow.WindowState = WindowState.Normal;
                }
                this.MainWindow.Activate();

                // Re-parse the arguments and pass it off
                var refinedArgs = args.ToList();
                // Drops the executable path so only the real options are parsed, matching what
                // Main passes on.
                refinedArgs.RemoveAt(0);
                Parser.Default.ParseArguments<CommandLineOptions>(refinedArgs).WithParsed(options => this.CommandLineOptions = options);
            });
        }

        /// <summary>
        /// Start the application
        /// </summary>
        protected override async void OnStartup(StartupEventArgs e)
        {
            //Parse the command line options.
            Parser.Default.ParseArguments<CommandLineOptions>(e.Args).WithParsed(options => CommandLineOptions = options);

            // IsRestarting is cleared and saved before the 5 second wait, so a second failed start
            // does not wait again.
            if (Settings.Default.IsRestarting)
            {
                // Previous attempt was not successful.  Change settings and sleep
                Settings.Default.IsRestarting = false;
                Settings.Default.Save();
                System.Threading.Thread.Sleep(5000);
            }
            // If this is not the first instance, then return immediately
            if (SingleInstance.InitializeAsFirstInstance(this, "Gardezo PIM Server") == false)
            {
                // Shutdown is requested before any server, log or window is created, so OnExit
                // finds m_server null and only cleans up the single-instance registration.
                Current.Shutdown();
                return;
            }

            // Resolves to CommonApplicationData\Company\Title; Logs sits under it, and
            // CreateDirectory also creates any missing parent folders.
            m_appDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), SoftwareInfo.Company, SoftwareInfo.Title);
            m_logPath = Path.Combine(m_appDataPath, "Logs");
            Directory.CreateDirectory(m_logPath);

            // Built before AppLog and the server so failures from those steps can still be written
            // to the exception log.
            m_exceptionManager = new ExceptionManager(SoftwareInfo.Title, Path.Combine(m_logPath, "Exceptions"), useDefaultDialog: false, autoRestart: false, handleExceptions: false); //Initialize outside of try block

            m_applog = new AppLog(Path.Combine(m_logPath, "PimServerLog.txt"));

            base.OnStartup(e);

            // Registered after the log and exception manager exist, but before m_server is set;
            // those handlers read m_server without a null check.
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
            TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;

            //Before we start up make sure we have a server config... if not create one
            //This should only run the first time we fun the server... or if the server config is accidentally deleted.
            m_server = new BpimServer(m_appDataPath, m_applog);

            if (m_server.SystemConfigurationManager.EnableLogging)
            {
                m_applog.EnableDebugLogging();
            }

            //Analytics and Crash Reporting
            Crashes.ShouldAwaitUserConfirmation = () =>
            {
                if (m_server.SystemConfigurationManager.SendCrashReports)
                {
                    Crashes.NotifyUserConfirmation(UserConfirmation.Send);
                }
                else
                {
                    Crashes.NotifyUserConfirmation(UserConfirmation.DontSend);
                }
                return true;
            };
            AppCenter.Start(SoftwareInfo.IsBetaVersion ? APPCENTER_ID_BETA : APPCENTER_ID_ENTERPRISE, typeof(Crashes), typeof(Analytics));
            // Analytics and crash reporting both follow the one SendCrashReports setting.
            await Analytics.SetEnabledAsync(m_server.SystemConfigurationManager.SendCrashReports);
            await Crashes.SetEnabledAsync(m_server.SystemConfigurationManager.SendCrashReports);

            m_serverViewModel = new ServerViewModel(m_server, m_applog);
            m_serverViewModel.ServerIPAddress = IpAddress.ToString();
            var window = new MainWindow(m_server)
            {
                DataContext = m_serverViewModel,
                Title = $"{SoftwareInfo.GetText()} ({IpAddress})"
            };
            // The option is nullable, so the window keeps its own default unless the flag was
            // given on the command line.
            if (CommandLineOptions?.MinimizeToSystemTray != null)
            {
                window.MinimizeToSystemTray = CommandLineOptions.MinimizeToSystemTray.Value;
            }

            // Resetting Text replaces the on-screen log with a fresh header; the NLog file is not
            // touched.
            window.Clear += (s, e2) => { m_applog.Text = $"{DateTime.Now}   Log created - {SoftwareInfo.GetText()}\r\n"; };

            m_applog.LogInfo("Scanning for connected instruments...");

            // Present the mainwindow prior to doing anything
            window.Show();

            // The window is already shown, so an initialization failure is reported in a dialog
            // and startup still goes on to start the web server.
            try
            {
                //Initialize and start the server
                m_server.Initialize();

                window.EnableSettingsButton();
            }
            catch (Exception ex)
            {
                //error handling
                m_applog.LogError("Error initializing server.", ex);
                m_exceptionManager.LogException(ex, false);
                Current.Dispatcher.Invoke(() =>
                {
                    var logsPath = LogAggregator.CollectLogFiles(m_appDataPath, m_logPath, m_server.ActiveInstruments, m_server.ActiveInstrumentGroups);
                    new ExceptionDialog(ex, logsPath, false, m_server).ShowDialog();
                    if (m_server.SystemConfigurationManager.SendCrashReports)
                    {
                        Crashes.TrackError((ex));
                    }
                });
            }

            // Start the web server now
            await Task.Run(() =>
            {
                try
                {
                    // When the option is absent, web server output is redirected.
                    var redirectWebServerOutput = CommandLineOptions?.RedirectWebServerOutput ?? true;

                    // Start runs on the UI thread even inside Task.Run, so PortalUrl is set on the
                    // thread that owns the window.
                    window.Dispatcher.Invoke(() =>
                    {
                        m_server.Start(redirectWebServerOutput);
                        // The portal address always uses loopback, while the window title shows
                        // the first IPv4 host address.
                        window.PortalUrl = $"http://127.0.0.1:{m_server.SystemConfiguration.ServerPorts.WebServer}/";
                    });
                }
                catch (WebException ex)
                {
                    m_applog.LogError("Error starting web server.", ex);
                    m_exceptionManager.LogException(ex, false);
                    // Called from the worker thread without dispatching; the message suggests
                    // changing ports in the Settings dialog.
                    MessageBox.Show($"{ex.Message}.\n\nIf required, the Server ports can be selected in the Settings Dialog", "Failed to start server");
                }
                catch (Exception ex)
                {
                    m_applog.LogError("Error starting web server.", ex);
                    m_exceptionManager.LogException(ex, false);
                    Current.Dispatcher.Invoke(() =>
                    {
                        var logsPath = LogAggregator.CollectLogFiles(m_appDataPath, m_logPath, m_server.ActiveInstruments, m_server.ActiveInstrumentGroups);
                        new ExceptionDialog(ex, logsPath, false, m_server).ShowDialog();
                        if (m_server.SystemConfigurationManager.SendCrashReports)
                        {
                            Crashes.TrackError(ex);
                        }
                    });
                }
            });
            await Task.Run(() =>
            {
                try
                {
                    // Cleanup failures must not stop startup; they go to the console only.
                    LogFileManager.RemoveOldLogs(m_logPath, 50);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Unable to remove old log files. Exception: {ex}");
                }
            });
        }

        public static IPAddress IpAddress
        {
            get
            {
                IPHostEntry host = Dns.GetHostEntry(Dns.GetHostName());
                foreach (IPAddress ip in host.AddressList)
                {
                    if (ip.AddressFamily == AddressFamily.InterNetwork)
                    {
                        return ip;
                    }
                }
                return IPAddress.Loopback;
            }
        }

        /// <summary>
        /// Shut down the application. Clean up
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            // Runs before server cleanup.
            base.OnExit(e); // Must base. If not, the app loses its shutdown ability

            if (m_server != null)
            {
                // Errors while disposing instruments or stopping the server are swallowed so exit
                // always reaches SingleInstance.Cleanup.
                try
                {
                    // Dispose instruments and webserver
                    m_server.DisposeInstruments();
                    m_server.Stop();

                    if (m_server.SystemConfigurationManager.SendCrashReports)
                    {
                        Analytics.TrackEvent("Exit");
                    }
                }
                catch
                {
                }
            }

            //Any cleanup of the SingleInstance should happen last. This is really important for single.exe backwards compatiblity support.
            SingleInstance.Cleanup();
        }

        /// <remarks>
        /// Unhandled exception in Window or Win's Dispatcher (Thread)
        /// </remarks>
        private void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            m_applog?.LogError($"Dispatcher Unhandled Exception: {sender}", e.Exception);
            m_exceptionManager?.LogException(e.Exception);
            if (m_server.SystemConfigurationManager.SendCrashReports)
            {
                Crashes.TrackError(e.Exception);
            }

            // Marking the exception handled keeps the application running after a UI-thread fault.
            e.Handled = true;
        }

        /// <summary>
        /// Unhandled Exception for ALL threads
        /// </summary>
        /// <param name="sender">AppDomain</param>
        /// <param name="e">The thrown exception</param>
        private void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Exception ex = e.ExceptionObject as Exception;
            m_applog?.LogError($"Unhandled Exception: {sender}", ex);
            m_exceptionManager?.LogException(ex);

            // The dialog must run on the UI thread; Current can be null if the application object
            // is already gone.
            Current?.Dispatcher.Invoke(() =>
            {
                var logsPath = LogAggregator.CollectLogFiles(m_appDataPath, m_logPath, m_server.ActiveInstruments, m_server.ActiveInstrumentGroups);
                new ExceptionDialog(ex, logsPath, e.IsTerminating, m_server).ShowDialog();
                if (m_server.SystemConfigurationManager.SendCrashReports)
                {
                    Crashes.TrackError(ex);
                }
            });
        }
        private void OnUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            m_applog?.LogError($"Unobserved Task Exception: {sender}", e.Exception);
            m_exceptionManager?.LogException(e.Exception);
            if (m_server.SystemConfigurationManager.SendCrashReports)
            {
                Crashes.TrackError(e.Exception);
            }
            // Marks the exception as observed so it does not escalate into a process crash.
            e.SetObserved();
        }
    }
}
