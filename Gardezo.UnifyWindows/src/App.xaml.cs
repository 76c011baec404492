using System;
using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using CommandLine;
using Gardezo.Bluetooth.Windows;
using Gardezo.CaaCore;
using Gardezo.FtdiSharp;
using Gardezo.IpaCommon;
using Gardezo.Platform;
using Gardezo.UnifyShared;
using Gardezo.UnifyWindows.Controls;

namespace Gardezo.UnifyWindows
{
    /// <summary>
    /// Start of the Unify app: parses the command line, hands 032's host services to 012's
    /// AppResources (model, then view), registers the serial IPA connections and shows MainWindow.
    /// The command line options are applied once the main window has rendered.
    /// </summary>
    public partial class App : Application
    {
        CommandLineOptions m_options;

        public static new App Current => (App)Application.Current;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            m_options = Parser.Default.ParseArguments<CommandLineOptions>(e.Args)
                .MapResult(options => options, _ => new CommandLineOptions());

            // Registered before InitModel, whose device discovery starts every IPA factory.
            IPAManager.AddConnectionFactory(new WindowsSerialConnectionFactory());
            // The iVA/iWA analysers are found over Bluetooth by name and over USB (FTDI), rescanned
            // each second.
            CaaManager.AddStreamFactory(new BluetoothStreamFactory(CaaManager.IvaBluetoothClassicStreamName,
                CaaManager.GARDEZO_IVA_SERVICE, CaaManager.GARDEZO_DEVICE_NAME_REGEX, Platform.ProtoMan.DeviceType.Iva));
            CaaManager.AddStreamFactory(new FtUsbStreamFactory(CaaManager.IvaUsbStreamName, Platform.Protoman.DeviceType.Iva,
                -1, CaaManager.GARDEZO_CAA_USB_BAUD_RATE, 1000));

            AppResources.InitModel(new Locator(), new MemoryManager(), new Authenticator(), new SentryTracker(),
                new Audio(), new FileBrowser(), SoftwareInfo.Version, Environment.MachineName);
            AppResources.InitView(new MainThreadDispatcher(Dispatcher, Environment.CurrentManagedThreadId),
                new Popupper(Dispatcher), new UriHandler(), new FileSender(), new FileViewer(), new Permitter(),
                new Camera(Dispatcher));

            new MainWindow().Show();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            IPAManager.Stop();
            base.OnExit(e);
        }

        /// <summary>
        /// Applies the command line once: the API server port and switch, then the file to open
        /// (a state .ivs becomes the current state; a report .zip or .rpt is opened in the report).
        /// </summary>
        public async void HandleCommandLineOptions()
        {
            CommandLineOptions options = m_options;
            m_options = null;
            if (options == null)
            {
                return;
            }

            var appState = AppResources.ConfigurationManager.AppState;
            if (options.ApiServerPort.HasValue && options.ApiServerPort.Value != appState.TcpApiServerPort)
            {
                // The port is read only when the server starts, so a running server is restarted on it.
                bool enabled = appState.TcpApiServerEnabled;
                appState.TcpApiServerEnabled = false;
                appState.TcpApiServerPort = options.ApiServerPort.Value;
                appState.TcpApiServerEnabled = enabled;
            }
            if (options.ApiServerEnabled.HasValue)
            {
                appState.TcpApiServerEnabled = options.ApiServerEnabled.Value;
            }

            if (!string.IsNullOrEmpty(options.FileName))
            {
                try
                {
                    await OpenFile(Path.GetFullPath(options.FileName));
                }
                catch (Exception ex)
                {
                    AppResources.NotificationManager.AddSystemExceptonNotification(ex);
                }
            }
        }

        static async Task OpenFile(string fileName)
        {
            string extension = Path.GetExtension(fileName).ToLowerInvariant();
            if (extension == AppResources.StateFileExtension)
            {
                var result = AppResources.ConfigurationManager.ImportUserState(fileName);
                foreach (var notification in result.Notifications)
                {
                    AppResources.NotificationManager.AddNotification(notification);
                }
            }
            else if (extension == AppResources.ReportFileExtension || extension == AppResources.OldReportFileExtension)
            {
                await AppResources.ReportModel.ImportAsync(fileName, false);
            }
            else
            {
                throw new NotSupportedException($"Unsupported file type: {fileName}");
            }
        }

        /// <summary>
        /// Hooks the shell calls when a window gets its native handle; they do nothing.
        /// </summary>
        public static void OnMainWindowSourceInitialized(object sender, EventArgs e)
        {
        }

        public static void OnWindowSourceInitialized(object sender, EventArgs e)
        {
        }

        // The NumericTextBox template's parts hand their events to the control's handlers.
        void OnNumericTextBoxKeyPress(object sender, RoutedEventArgs e) => NumericTextBox.OnKeyPress(sender, e);

        void OnNumericTextBoxLostFocus(object sender, RoutedEventArgs e) => NumericTextBox.OnLostFocus(sender, e);

        void OnNumericTextBoxSpinUp(object sender, RoutedEventArgs e) => NumericTextBox.OnSpinUp(sender, e);

        void OnNumericTextBoxSpinDown(object sender, RoutedEventArgs e) => NumericTextBox.OnSpinDown(sender, e);
    }
}
