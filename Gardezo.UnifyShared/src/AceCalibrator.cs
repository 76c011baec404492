using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using Gardezo.PimPalClient;
using Gardezo.Platform.Pim;
using Gardezo.UnifyShared.Ace;
using Newtonsoft.Json.Linq;

namespace Gardezo.UnifyShared
{
    public abstract class AceCalibrator
    {
        protected Client m_pimPalClient;
        public abstract Models.IPADeviceModel Ipa { get; set; }
        protected bool IsDebug
        {
            get
            {
#if DEBUG
                return true;
#else
                return false;
#endif
            }
        }
        protected bool IsBeta
        {
            get
            {
#if BETA
                return true;
#else
                return false;
#endif
            }
        }
        protected bool AllowAceCache => IsDebug || (IsBeta && SignedIn && Authorised && IsBetaTester);
        protected bool SignedIn => AppResources.ConfigurationManager.AppState.Identity.State == Models.IdentityModel.IdentityState.SignedIn;
        protected bool Authorised => AppResources.ConfigurationManager.AppState.Identity.UserPermissions.Contains(NimbusCommon.Models.UserPermission.PerformCalibrations);
        protected bool IsBetaTester => AppResources.ConfigurationManager.AppState.Identity.UserPermissions.Contains(NimbusCommon.Models.UserPermission.BetaTester);

        protected readonly string m_clientName = "UnifyApp,iPAApp";
        public string StandardSerialNumber { get; protected set; } = "";
        public string StandardModel { get; protected set; } = "";
        protected string m_clientVersion;
        protected string m_serverVersion;
        public AceKit Kit { get; protected set; } = new AceKit();
        private AceKitState m_kitState;

        public AceCalibrator()
        {
            m_pimPalClient = new Client("https://www.instrument-cloud.example/");
        }

        public event EventHandler StateChanged;
        public void FireStateChanged()
        {
            StateChanged?.Invoke(this, null);
        }

        public event EventHandler KitStateChanged;
        protected void FireKitStateChanged()
        {
            KitStateChanged?.Invoke(this, null);
        }

        public event EventHandler EnabledStepsChanged;
        protected void FireEnabledStepsChanged()
        {
            EnabledStepsChanged?.Invoke(this, null);
        }


        public AceKitState KitState
        {
            get { return m_kitState; }
            protected set
            {
                Console.WriteLine($"[AceKitState: {value}");
                m_kitState = value;

                FireKitStateChanged();
            }
        }

        public string UnifyAppVersion { get; private set; }
        public Verification Verification { get; protected set; }
        
        public event EventHandler DutChanged;
        public string DutModel { get; private set; }
        public string DutSerialNumber { get; private set; }
        public FrontPort? DutPort { get; private set; }
        protected void SetDut(string model, string serialNumber, FrontPort? port)
        {
            DutModel = model;
            DutSerialNumber = serialNumber;
            DutPort = port;
            DutChanged?.Invoke(this, EventArgs.Empty);
        }
        
        // Function to provide non-UI dependent initialisation functionality
        protected virtual async Task Initialise()
        {
            var version = Assembly.GetEntryAssembly().GetName().Version;
            UnifyAppVersion = $"{version.Major}.{version.Minor}.{version.Build}";
            m_clientVersion = UnifyAppVersion + "," + Ipa.FirmwareVersion;

            try
            {
                var client = new HttpClient();
                var result = await client.GetAsync("https://www.instrument-cloud.example/version");
                var content = await result.Content.ReadAsStringAsync();
                var json = JObject.Parse(content);
                m_serverVersion = json.GetValue("version").ToString();
            }
            catch { }

            m_pimPalClient.AccessToken = AppResources.ConfigurationManager.AppState.Identity.AccessToken;

            m_configurations = await m_pimPalClient.GetCharacterisationConfiguration();
        }

        protected IEnumerable<CharacterisationConfiguration> m_configurations;

        public CharacterisationConfiguration GetConfiguration(string standardModel)
        {
            if (standardModel != "ACE-2000B")
                standardModel = "ACE-2000A";
            return m_configurations.First(c => c.Name == standardModel);
        }

        public void ClearVerification()
        {
            Verification = null;
        }
    }
}
