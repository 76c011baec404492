using System;
using System.IO;
using Gardezo.Platform;
using Gardezo.Platform.Resources;

using Gardezo.Report.Version2;
using Gardezo.UnifyShared.Api;
using Gardezo.UnifyShared.Interfaces;
using Gardezo.UnifyShared.ViewModels;
using Gardezo.UnifyShared.Ace;
using Gardezo.UnifyShared.Models;
using Gardezo.UnifyShared.Notifications;
using Gardezo.UnifyShared.ViewModels.Calibration;
using Gardezo.CaaCore;
using System.Globalization;

namespace Gardezo.UnifyShared
{
    public static class AppResources
    {

        #region Properties
        public const string AUTH0_DOMAIN = "auth.instrument-maker.example";
        public const string AUTH0_CLIENT_ID = "YOUR_AUTH0_CLIENT_ID";
#if BETA
        public const string AUTH0_AUDIENCE = "http://www.instrument-maker.example/api/unifybeta";
#else
        public const string AUTH0_AUDIENCE = "http://www.instrument-maker.example/api/unify";
#endif

        public const string NIMBUS_SERVER = "https://www.instrument-cloud.example/";

        // File extensions
        public const string StateFileExtension = ".ivs";
        public const string ReportFileExtension = ".zip";
        public const string OldReportFileExtension = ".rpt";
        public const string TraceFileExtension = ".csv";

        // IVS required constants
        public static string[] OriginalColourScheme = new string[] { "#6CB042", "#E5BF00", "#008DF2", "#CC0000" };
        public static string[] DarkThemeColourScheme = new string[] { "#9ccc65", "#ffee58", "#ef5350", "#7986cb", "#4fc3f7", "#4db6ac", "#ffa726", "#ab47bc" };
        public static string[] LightThemeColourScheme = new string[] { "#558b2f", "#f9a825", "#c62828", "#283593", "#0277bd", "#00695c", "#ef6c00", "#6a1b9a" };

        public static string[] TraceColors = DarkThemeColourScheme;
        public static string[] AxisColors = DarkThemeColourScheme;


        #endregion

        #region Static Constructor
        static AppResources()
        {
            ConfigureFileSystem();

            EmbeddedResourceProvider = new EmbeddedResourceProvider(typeof(AppResources).Assembly, "Gardezo.UnifyShared");
        }


        public static void ConfigureFileSystem()
        {
            // Folder storage
            AppStorageDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Gardezo", "Unify");
            DefaultUserStorageDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

            DefaultReportsDirectory = DefaultUserStorageDirectory;
            DefaultTracesDirectory = DefaultUserStorageDirectory;

            CaaResources.DATA_PATH = AppStorageDirectory;
            CaaResources.CALIBRATION_PATH = Path.Combine(AppStorageDirectory, "Calibrations");

            CaaResources.CONFIG_OVERRIDE_PATH = Path.Combine(AppStorageDirectory, "Override");
            PortAssignmentFilePath = Path.Combine(AppStorageDirectory, "PortAssignment.xml");

            StatesDirectory = Path.Combine(AppStorageDirectory, "States");
            ReportDirectory = Path.Combine(AppStorageDirectory, "Report");
            TempDirectory = Path.Combine(AppStorageDirectory, "Temp");
            AceCalDirectory = Path.Combine(AppStorageDirectory, "AceCal");

            // File storage
            string clientIdFilePath = Path.Combine(AppStorageDirectory, "client.id");

            // If an iVA folder exists, but there isn't an Unify folder, assume upgrade and move folder
            string OldStoragePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Gardezo", "iVA");
            if (Directory.Exists(OldStoragePath) && !Directory.Exists(AppStorageDirectory))
            {
                try
                {
                    Directory.Move(OldStoragePath, AppStorageDirectory);
                }
                catch (Exception e)
                {
                    Console.WriteLine($"Failed to move application data folder: {e}");
                }
            }

            // Clear out old temporary files
            ClearDirectory(TempDirectory);

            // Create directories
            Directory.CreateDirectory(TempDirectory);
            Directory.CreateDirectory(StatesDirectory);
            Directory.CreateDirectory(CaaResources.CALIBRATION_PATH);

            // Load or create persistent client ID
            try
            {
                FileInfo clientIdFile = new FileInfo(clientIdFilePath);
                if (clientIdFile.Exists)
                {
                    using (StreamReader reader = new StreamReader(clientIdFile.FullName))
                        ClientID = new Guid(reader.ReadToEnd());
                }
                else
                {
                    ClientID = Guid.NewGuid();
                    using (StreamWriter writer = new StreamWriter(clientIdFile.Open(FileMode.Create)))
                        writer.Write(ClientID.ToString());
                }
            }
            catch (Exception) { }
        }
       #endregion

        #region Get Properties
        public static bool IsModelInitialised { get; private set; } = false;

        public static bool IsViewInitialised { get; private set; } = false;

        public static Guid ClientID { get; private set; }

        public static IdentityViewModel IdentityViewModel { get; private set; }

        public static NavigationViewModel NavigationViewModel { get; private set; }

        public static SettingsViewModel SettingsViewModel { get; private set; }

        public static DevicesViewModel DevicesViewModel { get; private set; }
        public static DeviceManager DeviceManager { get; private set; }

        public static InstrumentManager InstrumentManager { get; private set; }

        public static NotificationManager NotificationManager { get; private set; }

        public static UnifyApiServer UnifyApiServer { get; private set; }

        public static NotificationsViewModel NotificationsViewModel { get; private set; }

        public static ConfigurationManager ConfigurationManager { get; private set; }

        public static FeatureManager FeatureManager { get; private set; }

        public static WhatsNewManager WhatsNewManager { get; private set; }

        public static ReportViewModel ReportViewModel { get; private set; }

        public static FileReceiver FileReceiver { get; private set; }

        public static ReportModel ReportModel { get; private set; }

        public static StimulusViewModel StimulusViewModel { get; private set; }

        public static CalibrationViewModel CalibrationViewModel { get; private set; }

        public static IDispatcher MainThreadDispatcher { get; private set; }

        public static EmbeddedResourceProvider EmbeddedResourceProvider { get; private set; }

        public static string Version { get; private set; }

        public static string DeviceId { get; private set; }

        public static ILocator Locator { get; private set; }

        public static ICamera Camera { get; private set; }

        public static IAuthenticator Authenticator { get; private set; }

        public static IPopupper Popupper { get; private set; }

        public static IUriHandler UriHandler { get; private set; }

        public static IFileBrowser FileBrowser { get; private set; }

        public static IFileSender FileSender { get; private set; }

        public static IFileViewer FileViewer { get; set; }

        public static IMemoryManager MemoryManager { get; private set; }

        public static IPermitter Permitter { get; private set; }

        public static IAudio Audio { get; private set; }

        public static ISentry Sentry { get; private set; }

        public static bool NavBehaviourAvailable { get; private set; } = false;

        #region File Storage

        public static string AppStorageDirectory { get; private set; }

        public static string DefaultUserStorageDirectory { get; private set; }


        public static string StatesDirectory { get; private set; }

        public static string ReportDirectory { get; private set; }

        public static string DefaultReportsDirectory { get; private set; }

        public static string TempDirectory { get; private set; }

        public static string AceCalDirectory { get; private set; }

        public static string DefaultTracesDirectory { get; private set; }

        public static string PortAssignmentFilePath { get; private set; }

        #endregion

        #endregion

        #region Initialisation
        /// <summary>
        /// Performs model initialisation and if specified attempt to provide good defaults
        /// for other initialisation parameters.
        /// </summary>
        public static void InitModel(
            ILocator locator,
            IMemoryManager memoryManager,
            IAuthenticator authenticator,
            ISentry sentry,
            IAudio audio,
            IFileBrowser fileBrowser,
            string version,
            string deviceId)
        {
            Locator = locator;
            MemoryManager = memoryManager;
            Authenticator = authenticator;
            Sentry = sentry;
            Audio = audio;
            FileBrowser = fileBrowser;

            Version = version;
            DeviceId = deviceId;

            // Create a new Dispatcher, overriding the default Dispatcher in the Report File.
            DefaultDispatcher d = new DefaultDispatcher();
            Bundle.Dispatcher = d;

            MainThreadDispatcher = d;

            // Initialise core components
            NotificationManager = new NotificationManager();
            InstrumentManager = new InstrumentManager();

            DeviceManager = new DeviceManager(NotificationManager);
            ConfigurationManager = new ConfigurationManager(NotificationManager, DeviceManager);
            FeatureManager = new FeatureManager(ConfigurationManager, DeviceManager);
            WhatsNewManager = new WhatsNewManager(ConfigurationManager);

            // Init model view models
            SettingsViewModel = new SettingsViewModel(WhatsNewManager);
            ReportModel = new ReportModel();

            NavigationViewModel = new NavigationViewModel(NotificationManager, ConfigurationManager);

            ReportViewModel = new ReportViewModel(ReportModel);

            // Calibration view
            CalibrationViewModel = new CalibrationViewModel(ConfigurationManager);

            // Start api server

            UnifyApiServer = new Api.UnifyApiServer(DeviceManager, ConfigurationManager, InstrumentManager);
            DeviceManager.InitDiscovery();
            if (ConfigurationManager.AppState.TcpApiServerEnabled)
            {
                try
                {
                    UnifyApiServer.Start(new UnifyApi.TcpServerTransport((int)ConfigurationManager.AppState.TcpApiServerPort));
                }
                catch (Exception e)
                {
                    NotificationManager.AddNotification(new Notification(NotificationType.Error,
                        "TcpApiServerEnabled", "TcpApiServerStartError", e.ToString()));
                }
            }

            // Only need to load user modes if app has been properly setup
            if (ConfigurationManager.UserState != null)
                ConfigurationManager.LoadModesAsync();

            IsModelInitialised = true;
        }

        /// <summary>
        /// Initialises the UI by providing the platform specific UI interface implementations.
        /// </summary>
        /// <param name="mainThreadDispatcher">The platform specific main thread dispatcher.</param>
        /// <param name="popupper">The platform specific popup implementation.</param>

        public static void InitView(IDispatcher mainThreadDispatcher, IPopupper popupper, IUriHandler uriHandler,
            IFileSender fileSender, IFileViewer fileViewer, IPermitter permitter, ICamera camera, bool dockingAvailable = true)
        {
            MainThreadDispatcher = Bundle.Dispatcher = mainThreadDispatcher;
            Popupper = popupper;
            UriHandler = uriHandler;
            FileSender = fileSender;
            FileViewer = fileViewer;
            Permitter = permitter;
            Camera = camera;


            if (!Strings.Manager.IsSupportedCulture(System.Threading.Thread.CurrentThread.CurrentCulture))
                Strings.Culture = new CultureInfo("en-US");

            IdentityViewModel = new IdentityViewModel(ConfigurationManager, FeatureManager);
            DevicesViewModel = new DevicesViewModel(DeviceManager);
            NotificationsViewModel = new NotificationsViewModel(NotificationManager);

            FileReceiver = new FileReceiver();

            StimulusViewModel = new StimulusViewModel(ConfigurationManager);

            NavBehaviourAvailable = dockingAvailable;
            IsViewInitialised = true;
        }
        #endregion

        #region Private Method

        private static void ClearDirectory(string directoryPath)
        {
            if (Directory.Exists(directoryPath))
                foreach (string file in Directory.EnumerateFiles(directoryPath))
                    try
                    {
                        File.Delete(file);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e);
                    }
        }
        #endregion
    }
}
