/*
 * Keeps the IPA app's adjustable settings in two property bags taken from a parent bag,
 * "Application" for device-wide preferences and "User" for test setup, and exposes them as typed
 * properties that read with defaults and write straight back into the bags. SetProps swaps both
 * bags, and Update rebuilds the TxState, RxState and per-receive-port RTFState views over nested
 * bags. Update also migrates a legacy single "RTF" bag, stamps the version and refreshes a shared
 * Settings object. Most setters also copy their value into that Settings object, whose
 * PropertyChanged is exposed as SettingsChanged. Validate checks stored choices against the
 * Configuration and returns errors instead of throwing.
 */
using Gardezo.Platform;
using Range = Gardezo.Platform.Range;
using Gardezo.Platform.Pim;
using Gardezo.PimPalClient;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Gardezo.IpaCommon
{
    /// <summary>
    /// Represents the user-adjustable state of the IPA app. Maintains a connection to the IPA's app state properties
    /// and provides a programmatic interface for modifying the state.
    /// </summary>
    public class IPAState
    {
        /// <summary>
        /// Port, transceiver and band definitions; Update, Validate and the port lookups all read
        /// it, so it must be set before SetProps.
        /// </summary>
        private Configuration m_configuration;
        /// <summary>
        /// Device-wide preferences read and written by FlipDisplay, BeeperEnable, the timeouts,
        /// CalPromptDays and the contractor fields.
        /// </summary>
        private PropertyBag m_applicationProps;
        /// <summary>
        /// Test setup: holds Version, PortConfigurationId, Tags, the test options and the nested
        /// Tx, Rx and RTF port bags.
        /// </summary>
        private PropertyBag m_userProps;

        /// <summary>
        /// Rebuilt by Update with one entry per TransmitterID value, so instances fetched earlier
        /// keep pointing at the previous bags.
        /// </summary>
        private Dictionary<TransmitterID, TxState> m_tx = new Dictionary<TransmitterID, TxState>();
        private RxState m_rx;
        /// <summary>
        /// Keyed by receive port; a port whose RTFState failed to build is absent, and later
        /// RTF[port] lookups for it then throw KeyNotFoundException.
        /// </summary>
        private Dictionary<FrontPort, RTFState> m_rtf;
        /// <summary>
        /// Shared with each RxState and RTFState, which write into it from their setters; it is
        /// never reassigned, so SettingsChanged subscribers stay attached.
        /// </summary>
        private Settings m_settings = new Settings();
        /// <summary>
        /// In-memory only: cleared on each Update and never written to the bags, unlike Tags.
        /// </summary>
        private List<string> m_currentTags = new List<string>();
        /// <summary>
        /// Latest version number to save; if current version number
        /// is within 1 version of latest, we can upgrade smoothly.
        /// </summary>
        private const int LATEST_VERSION = 2;
        /// <summary>
        /// Default for CalPromptDays when the Application bag holds no value.
        /// </summary>
        public const int DEFAULT_CAL_PROMPT_DAYS = 45;

        /// <summary>
        /// Subscribers attach straight to m_settings, so they see changes from every mirrored
        /// setter and from the refresh in Update.
        /// </summary>
        public event IpaCommon.Settings.PropertyChangedHandler SettingsChanged
        {
            add { m_settings.PropertyChanged += value; }
            remove { m_settings.PropertyChanged -= value; }
        }

        /// <summary>
        /// Raised at the end of every Update with the stored Tags set; during the constructor no
        /// handler can be attached yet, so that first Update raises nothing.
        /// </summary>
        public event EventHandler<Platform.EventArgs<HashSet<string>>> TagsLoaded;

        /// <summary>
        /// Update runs here, so construction throws if the current port configuration or the RTF
        /// entry for its receive port cannot be found.
        /// </summary>
        public IPAState(Configuration configuration, PropertyBag props)
        {
            m_configuration = configuration;
            SetProps(props);
        }

        /// <summary>
        /// Returns the "Application" user property bag, or an empty (but non-null) bag if the Application bag has not yet been read.
        /// </summary>
        /// <param name="props">The PropertyBag holding "Application" as one of the contents.</param>
        /// <returns></returns>
        public static PropertyBag GetApplicationProps(PropertyBag props)
        {
            return props.Get<PropertyBag>("Application", new PropertyBag());
        }

        /// <summary>
        /// Returns the "User" user property bag, or an empty (but non-null) bag if the User bag has not yet been read.
        /// </summary>
        /// <param name="props">The PropertyBag holding "User" as one of the contents.</param>
        /// <returns></returns>
        public static PropertyBag GetUserProps(PropertyBag props)
        {
            return props.Get<PropertyBag>("User", new PropertyBag());
        }

        /// <summary>
        /// Changes the state to the specified property bag of user and application states.
        /// </summary>
        /// <param name="props">The PropertyBag holding the "User" and "Application" bags as its contents.</param>
        public void SetProps(PropertyBag props)
        {
            // Both bags are replaced before Update because the Settings refresh there reads from
            // each of them.
            m_applicationProps = GetApplicationProps(props);
            m_userProps = GetUserProps(props);

            Update();
        }

        private void Update()
        {
            // Each transmitter gets the nested user bag named after its enum value, e.g. key "Tx1"
            // for TransmitterID.Tx1.
            foreach (TransmitterID txId in Enum.GetValues(typeof(TransmitterID)))
            {
                m_tx[txId] = new TxState(txId, m_userProps.Get<PropertyBag>(txId.ToString(), () => new PropertyBag()));
            }
            m_rx = new RxState(m_userProps.Get<PropertyBag>("Rx", () => new PropertyBag()),m_settings);

            m_rtf = new Dictionary<FrontPort, RTFState>();
            // Distinct receive ports across all port configurations; e.g. configurations with Rx
            // Port1, Port1 and Port2 give [Port1, Port2].
            var rxPorts = ( from x in m_configuration.PortConfigurations
                            select x.Value.Rx ).Distinct().ToList();
            // A legacy single "RTF" bag is spread into one bag per receive port and then removed,
            // so later Updates take the else branch.
            if (m_userProps.Contains("RTF"))
            {
                var rtfProps = m_userProps.Get<PropertyBag>("RTF", () => new PropertyBag());
                foreach (var rxPort in rxPorts)
                {
                    // Each port gets its own new bag built from the legacy one, and only that bag
                    // receives the default Band below.
                    var newProps = new PropertyBag(rtfProps);

                    if (!newProps.Contains("Band"))
                    {
                        // The default band is the first band name of the first port configuration
                        // using this receive port; First throws if that configuration lists no
                        // band names.
                        var defaultBand = (from x in m_configuration.PortConfigurations.Values
                                           where x.Rx == rxPort
                                           select x).First().BandNames.First();
                        newProps.Set("Band", defaultBand);
                    }
                    // Port1 maps to "RTFPort1"; every other port maps to "RTFPort2", here and in
                    // the else branch.
                    var key = rxPort == FrontPort.Port1 ? "RTFPort1" : "RTFPort2";
                    m_userProps.Set(key, newProps);
                    m_rtf[rxPort] = new RTFState(newProps,m_settings);
                }
                m_userProps.Remove("RTF");
            }
            else
            {
                foreach (var rxPort in rxPorts)
                {
                    var key = rxPort == FrontPort.Port1 ? "RTFPort1" : "RTFPort2";
                    // A port whose bag cannot be read is logged and left out of m_rtf instead of
                    // failing the whole Update; the Settings refresh below still throws if that
                    // port is the current one.
                    try
                    {
                        RTFState rtf = new RTFState(m_userProps.Get<PropertyBag>(key, () => new PropertyBag()),m_settings);
                        m_rtf[rxPort] = rtf;
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(string.Format("[IPAState] UpdateState(): Unable to read {0}\n{1}", key, e));
                    }
                }
            }
            // Stamped after any migration above, so a state that read as the default 1 is stored
            // back as LATEST_VERSION.
            Version = LATEST_VERSION;
            // PortConfiguration falls back to a port derived from the Rx bag when no id is stored;
            // RTF must already hold an entry for its receive port.
            var currentPortConfig = PortConfiguration;
            // Refills the existing instance instead of assigning a new one, keeping the reference
            // held by the Rx and RTF views and the SettingsChanged subscribers; the RTF values
            // come from the current receive port.
            m_settings.ReplaceWith(new IpaCommon.Settings(
                BeeperEnable,
                TxPowersLinked,
                TestDuration_ms,
                DtpRlTestEnabled,
                DtpPimTestEnabled,
                PimThreshold_dBm,
                Rx.SweepStep_kHz,
                RTF[currentPortConfig.Rx].Product,
                RTF[currentPortConfig.Rx].BandName,
                RTF[currentPortConfig.Rx].Range_m,
                RTF[currentPortConfig.Rx].RLThreshold_dB,
                RTF[currentPortConfig.Rx].VelocityFactor,
                FlipDisplay,
                AutoSaveScreenshots,
                SleepModeTimeOut_min,
                ScreenDimTimeOut_min,
                CalPromptDays,
                ContractorName,
                ContractorDetails
            ));

            m_currentTags.Clear();
            // Listeners receive the persisted Tags set, while CurrentTags has just been emptied.
            TagsLoaded?.Invoke(this, new Platform.EventArgs<System.Collections.Generic.HashSet<string>>(Tags));

            System.Console.WriteLine("[IPAState.cs] UpdateState Finished");
        }

        /// <summary>
        /// Returns every problem found, empty when the stored state fits the configuration. It
        /// checks the port id, then the Rx product and band against that port's transceiver, then
        /// transmitter frequencies and power setpoints; an exception during the checks is added to
        /// the list and ends them.
        /// </summary>
        public List<Exception> Validate()
            {
            var errors = new List<Exception>();

            try
            {
                Configuration.PortConfiguration port;
                // A missing id is recorded, but the checks go on with whatever TryGetValue left in
                // port; any exception from that is caught below.
                if (!m_configuration.PortConfigurations.TryGetValue(this.PortConfigurationId, out port))
                {
                    errors.Add(new Exception(string.Format("Invalid port configuration {0}", this.PortConfigurationId)));
                }

                if (!m_configuration.Transceivers[port.Transceiver].Rx.Products.Contains(this.Rx.Product))
                {
                    errors.Add(new Exception(string.Format("Invalid product IM{0} for receiver", this.Rx.Product)));
                }

                // An unset BandName reads as "" and fails here unless the transceiver defines a
                // band with an empty name.
                if (!m_configuration.Transceivers[port.Transceiver].Rx.Bands.Keys.Contains(this.Rx.BandName))
                {
                    errors.Add(new Exception("Invalid band " + this.Rx.BandName + " for receiver"));
                }

                // Frequencies are checked for every transceiver, product and band in the
                // configuration, not only the selected port. An unset frequency reads as 0.0, so
                // it fails unless some band of that transmitter contains 0 kHz.
                foreach (var transceiver in m_configuration.Transceivers.Values)
                {
                    foreach (TransmitterID txId in Enum.GetValues(typeof(TransmitterID)))
                    {
                        foreach (int product in transceiver.Rx.Products)
                        {
                            foreach (string band in transceiver.Rx.Bands.Keys)
                            {
                                var foundFreq = false;
                                double freq_kHz = Tx[txId].GetFrequency_kHz(product, band);
                                foreach (string txBand in transceiver.Tx[txId].Bands.Keys)
                                {
                                    if (transceiver.Tx[txId].Bands[txBand].FrequencyBand_kHz.Contains(freq_kHz))
                                    {
                                        foundFreq = true;
                                        break;
                                    }
                                }
                                if (!foundFreq)
                                {
                                    errors.Add(new Exception(
                                        string.Format("Invalid frequency {0} for transmitter {1}", freq_kHz, txId)));
                                }

                            }
                        }

                        // Runs once per transceiver and transmitter; an unset setpoint reads as
                        // 0.0 dBm.
                        if (!transceiver.Tx[txId].PowerRange_dBm.Contains(Tx[txId].PowerSetpoint_dBm))
                        {
                            errors.Add(new Exception(string.Format("Invalid power {0} for transmitter {1}", Tx[txId].PowerSetpoint_dBm, txId)));
                        }

                    }
                }
            }
            catch (Exception e)
            {
                // Checks after the throwing one are skipped; e.g. a transceiver lacking a
                // transmitter in its Tx map ends the loops here.
                errors.Add(e);
            }

            return errors;
        }

        /// <summary>
        /// Builds a new Settings from the current values on each get; it is a separate object from
        /// the shared instance behind SettingsChanged.
        /// </summary>
        public Settings Settings
        {
            get
            {
                var currentPortConfig = PortConfiguration;
                return new IpaCommon.Settings(
                    BeeperEnable,
                    TxPowersLinked,
                    TestDuration_ms,
                    DtpRlTestEnabled,
                    DtpPimTestEnabled,
                    PimThreshold_dBm,
                    Rx.SweepStep_kHz,
                    RTF[currentPortConfig.Rx].Product,
                    RTF[currentPortConfig.Rx].BandName,
                    RTF[currentPortConfig.Rx].Range_m,
                    RTF[currentPortConfig.Rx].RLThreshold_dB,
                    RTF[currentPortConfig.Rx].VelocityFactor,
                    FlipDisplay,
                    AutoSaveScreenshots,
                    SleepModeTimeOut_min,
                    ScreenDimTimeOut_min,
                    CalPromptDays,
                    ContractorName, 
                    ContractorDetails
                );
            }
        }

        /// <summary>
        /// The state version, or 1 if it has not yet been written.
        /// </summary>
        public int Version
        {
            get { return m_userProps.Get<int>("Version", 1); }
            set { m_userProps.Set<int>("Version", value); }
        }
    
        public int PortConfigurationId
        {
            // With no stored id, the Rx bag's "Port" string picks the receive port ("1" or missing
            // gives Port1, any other value Port2), and the first port configuration with that Rx
            // supplies the id; First throws if none matches.
            get { return m_userProps.Get<int>("PortConfigurationId", () => { 
                FrontPort rxPort = m_userProps.Get<PropertyBag>("Rx", () => new PropertyBag()).Get<string>("Port", "1") == "1" ?
                                       FrontPort.Port1 : FrontPort.Port2;
                var currentPortConfiguration = (from x in m_configuration.PortConfigurations.Values
                                                where x.Rx == rxPort
                                                select x);
                return currentPortConfiguration.First().Id;
                
            }); }
            // The id is stored before the lookup, so an id missing from PortConfigurations is kept
            // even though the indexer then throws. The new port's RTF values go straight into
            // m_settings, bypassing the RTFState setters, so the RTF bags are left untouched.
            set 
            { 
                m_userProps.Set<int>("PortConfigurationId", value);
                var currentPortConfig = m_configuration.PortConfigurations[value];
                this.m_settings.RtfProduct = this.RTF[currentPortConfig.Rx].Product;
                this.m_settings.RtfBandName = this.RTF[currentPortConfig.Rx].BandName;
                this.m_settings.RtfRange_m = this.RTF[currentPortConfig.Rx].Range_m;
                this.m_settings.RtfRlThreshold_dB = this.RTF[currentPortConfig.Rx].RLThreshold_dB;
                this.m_settings.RtfVelocityFactor = this.RTF[currentPortConfig.Rx].VelocityFactor;
            }
        }

        /// <summary>
        /// Resolves the current id on each call; throws KeyNotFoundException if the stored id is
        /// not in the configuration.
        /// </summary>
        public Configuration.PortConfiguration PortConfiguration
        {
            get
            {
                return m_configuration.PortConfigurations[PortConfigurationId];
            }
        }
        /// <summary>
        /// Stored in the user bag only; unlike most settings it is not mirrored into m_settings.
        /// </summary>
        public bool SingleToneCw
        {
            get { return m_userProps.Get<bool>("SingleToneCw", false); }
            set { m_userProps.Set<bool>("SingleToneCw", value); }
        }
        public Dictionary<TransmitterID, TxState> Tx
        {
            get { return m_tx; }
        }

        public RxState Rx
        {
            get { return m_rx; }
        }

        public Dictionary<FrontPort, RTFState> RTF
        {
            get { return m_rtf; }
        }

        public List<string> CurrentTags
        {
            get { return m_currentTags; }
            set { m_currentTags = value; }
        }

        public HashSet<string> Tags
        {
            // Persisted in the user bag, unlike CurrentTags; an absent entry reads as an empty
            // set.
            get { return m_userProps.Get<HashSet<string>>("Tags", () => new HashSet<string>()); }
            set { m_userProps.Set<HashSet<string>>("Tags", value); m_userProps.RaisePropertyChanged("Tags"); }
        }

        /// <summary>
        /// From here on, each setter writes its bag and then the matching m_settings property,
        /// keeping the shared Settings and SettingsChanged listeners in step. Display, sleep,
        /// calibration prompt, beeper and contractor values use the Application bag; test options
        /// use the User bag.
        /// </summary>
        public bool FlipDisplay
        {
            get { return m_applicationProps.Get<bool>("FlipDisplay", false); }
            set { m_applicationProps.Set<bool>("FlipDisplay", value); m_settings.FlipDisplay = value; }
        }

        public bool AutoSaveScreenshots
        {
            get { return m_applicationProps.Get<bool>("AutoSaveScreenshots", true); }
            set { m_applicationProps.Set<bool>("AutoSaveScreenshots", value); m_settings.AutoSaveScreenshots = value; }
        }

        public int SleepModeTimeOut_min
        {
            get { return m_applicationProps.Get<int>("SleepModeTimeOut_min", 30); }
            set { m_applicationProps.Set<int>("SleepModeTimeOut_min", value); m_settings.SleepModeTimeOut_min = value; }
        }

        public int ScreenDimTimeOut_min
        {
            get { return m_applicationProps.Get<int>("ScreenDimTimeOut_min", 5); }
            set { m_applicationProps.Set<int>("ScreenDimTimeOut_min", value); m_settings.ScreenDimTimeOut_min = value; }
        }

        public int CalPromptDays
        {
            get { return m_applicationProps.Get<int>("CalPromptDays", DEFAULT_CAL_PROMPT_DAYS); }
            set { m_applicationProps.Set<int>("CalPromptDays", value); m_settings.CalPromptDays = value; }
        }

        public bool BeeperEnable
        {
            get { return m_applicationProps.Get<bool>("BeeperEnable", true); }
            set { m_applicationProps.Set<bool>("BeeperEnable", value); m_settings.BeeperEnable = value; }
        }

        /// <summary>
        /// The default of 30000 ms is one of UISettings.TestDurations_ms.
        /// </summary>
        public int TestDuration_ms
        {
            get { return m_userProps.Get<int>("TestDuration_ms", 30000); }
            set { m_userProps.Set<int>("TestDuration_ms", value); m_settings.TestDuration_ms = value; }
        }

        public bool DtpRlTestEnabled
        {
            get { return m_userProps.Get<bool>("DtpRlTestEnabled", true); }
            set { m_userProps.Set<bool>("DtpRlTestEnabled", value); m_settings.DtpRlTestEnabled = value; }
        }

        public bool DtpPimTestEnabled
        {
            get { return m_userProps.Get<bool>("DtpPimTestEnabled", true); }
            set { m_userProps.Set<bool>("DtpPimTestEnabled", value); m_settings.DtpPimTestEnabled = value; }
        }

        public double PimThreshold_dBm
        {
            get { return m_userProps.Get<double>("PimThreshold_dBm", -97.0); }
            set { m_userProps.Set<double>("PimThreshold_dBm", value); m_settings.PimThreshold_dBm = value; }
        }

        public bool TxPowersLinked
        {
            get { return m_userProps.Get<bool>("TxPowersLinked", true); }
            set { m_userProps.Set<bool>("TxPowersLinked", value); m_settings.TxPowersLinked = value; }
        }

        public string ContractorName
        {
            get { return m_applicationProps.Get<string>("ContractorName", ""); }
            set { m_applicationProps.Set<string>("ContractorName", value); m_settings.ContractorName = value; }
        }

        public string ContractorDetails
        {
            get { return m_applicationProps.Get<string>("ContractorDetails", ""); }
            set { m_applicationProps.Set<string>("ContractorDetails", value); m_settings.ContractorDetails = value; }
        }

        /// <summary>
        /// Per-transmitter view over its nested bag. Frequencies are keyed by product and band,
        /// sweep settings by band only, with band names passed through ReplaceInvalidCharacters to
        /// form the keys.
        /// </summary>
        public class TxState
        {
            private TransmitterID m_txId;
            private PropertyBag m_props;
            /// <summary>
            /// Characters removed from band names when building bag keys.
            /// </summary>
            private readonly char[] m_invalidCharacters = new char[] {' ', '+', '(', ')', '/' };

            public TxState(TransmitterID txId, PropertyBag props)
            {
                m_txId = txId;
                m_props = props;
            }

            public bool Enabled
            {
                get { return m_props.Get<bool>("Enabled", true); }
                set { m_props.Set<bool>("Enabled", value); }
            }

            /// <summary>
            /// This method looks up the frequency for the combination of transmitter, product and band
            /// </summary>
            /// <param name="product">Product to look up</param>
            /// <param name="bandName">Band name to look up</param>
            /// <returns>Frequency in kHz</returns>
            public double GetFrequency_kHz(int product, string bandName)
            {
                // Key example: product 3 and band "B1 (2100)" give "IM3_B1_2100_Frequency_kHz"; an
                // unset combination reads as 0.0.
                return m_props.Get<double>("IM" + product + "_" + ReplaceInvalidCharacters(bandName) + "_Frequency_kHz", 0.0);
            }

            /// <summary>
            /// This method sets the frequency for the combination of transmitter, product and band
            /// </summary>
            /// <param name="product">Product to set</param>
            /// <param name="bandName">Band name to set</param>
            /// <param name="freq_kHz">Frequency to set in kHz</param>
            public void SetFrequency(int product, string bandName, double freq_kHz)
            {
                m_props.Set<double>("IM" + product + "_" + ReplaceInvalidCharacters(bandName) + "_Frequency_kHz", freq_kHz);
            }


            /// <summary>
            /// This method looks up the sweep range for the combination of transmitter and band
            /// </summary>
            /// <param name="bandName">Band name to look up</param>
            /// <returns>Sweep Range in kHz</returns>
            public Range GetSweepRange_kHz(string bandName)
            {
                // No product in the key, so every product on a band shares one sweep range; an
                // unset range reads as Range.Empty.
                return m_props.Get<Range>("_" + ReplaceInvalidCharacters(bandName) + "_SweepRange_kHz", Range.Empty);
            }

            /// <summary>
            /// This method sets the sweep range for the combination of transmitter and band
            /// </summary>
            /// <param name="bandName">Band name to set</param>
            /// <param name="sweepRange_kHz">Sweep range to set in kHz</param>
            public void SetSweepRange(string bandName, Range sweepRange_kHz)
            {
                m_props.Set<Range>("_" + ReplaceInvalidCharacters(bandName) + "_SweepRange_kHz", sweepRange_kHz);
            }

            /// <summary>
            /// This method looks up the fixed frequency for sweeps for the combination of transmitter and band
            /// </summary>
            /// <param name="bandName">Band name to look up</param>
            /// <returns>Fixed Frequency for Sweeps in kHz</returns>
            public double GetSweepFixedFrequency_kHz(string bandName)
            {
                // With no stored fixed frequency, Tx1 defaults to the start of the band's sweep
                // range and any other transmitter to its end; e.g. a range of 1930000 to 1990000
                // kHz gives 1930000 for Tx1 and 1990000 otherwise.
                return m_props.Get<double>("_" + ReplaceInvalidCharacters(bandName) + "_SweepFixedFrequency_kHz",
                                            () => ( m_txId == TransmitterID.Tx1 ?
                                                        GetSweepRange_kHz(bandName).Start :
                                                        GetSweepRange_kHz(bandName).End
                                                  ) );
            }

            /// <summary>
            /// This method sets the fixed frequency for sweeps for the combination of transmitter and band
            /// </summary>
            /// <param name="bandName">Band name to set</param>
            /// <param name="freq_kHz">Frequency to set in kHz</param>
            public void SetSweepFixedFrequency(string bandName, double freq_kHz)
            {
                m_props.Set<double>("_" + ReplaceInvalidCharacters(bandName) + "_SweepFixedFrequency_kHz", freq_kHz);
            }

            /// <summary>
            /// Default 0.0 dBm; Validate checks it against each transceiver's PowerRange_dBm.
            /// </summary>
            public double PowerSetpoint_dBm
            {
                get { return m_props.Get<double>("PowerSetpoint_dBm", 0.0); }
                set { m_props.Set<double>("PowerSetpoint_dBm", value); }
            }

            /// <summary>
            /// Splits on each invalid character, drops empty pieces and joins with "_": "A (B)"
            /// gives "A_B", as do "A/B" and "A_B", so such band names share keys. A null name
            /// throws.
            /// </summary>
            private string ReplaceInvalidCharacters(string s)
            {
                string[] invalidCharacterSectors = s.Split(m_invalidCharacters, StringSplitOptions.RemoveEmptyEntries);
                return string.Join("_", invalidCharacterSectors);
            }
        }

        /// <summary>
        /// Receive-side view over the "Rx" user bag; only SweepStep_kHz is mirrored into the shared
        /// Settings, while Product and BandName are not.
        /// </summary>
        public class RxState
        {
            private PropertyBag m_props;
            private Settings m_settings;

            public RxState(PropertyBag props, Settings settings)
            {
                m_props = props;
                m_settings = settings;
            }

            public int Product
            {
                // Default product 3, the same default as RTFState.Product.
                get { return m_props.Get<int>("Product", 3); }
                set { m_props.Set<int>("Product", value); }
            }

            public string BandName
            {
                get { return m_props.Get<string>("Band", ""); }
                set { m_props.Set<string>("Band", value); }
            }

            public double SweepStep_kHz
            {
                // The default of 100 kHz is the first entry of UISettings.RxSweepSteps_kHz.
                get { return m_props.Get<double>("SweepStep_kHz", 100.0); }
                set { m_props.Set<double>("SweepStep_kHz", value); m_settings.RxSweepStep_kHz = value; }
            }
        }

        /// <summary>
        /// View over one receive port's RTF bag. Every setter also writes the shared Settings,
        /// whichever port this instance belongs to, so Settings holds the last value written until
        /// PortConfigurationId or Update reloads it from the current port.
        /// </summary>
        public class RTFState
        {
            private PropertyBag m_props;
            private Settings m_settings;

            public RTFState(PropertyBag props, Settings settings)
            {
                m_props = props;
                m_settings = settings;
            }

            public double Range_m
            {
                get { return m_props.Get<double>("Range_m", 100.0); }
                set { m_props.Set<double>("Range_m", value); m_settings.RtfRange_m = value; }
            }

            public double RLThreshold_dB
            {
                get { return m_props.Get<double>("RLThreshold_dB", -15); }
                set { m_props.Set<double>("RLThreshold_dB", value); m_settings.RtfRlThreshold_dB = value; }
            }

            public double VelocityFactor
            {
                get { return m_props.Get<double>("VelocityFactor", 0.82); }
                set { m_props.Set<double>("VelocityFactor", value); m_settings.RtfVelocityFactor = value; }
            }

            public int Product
            {
                get { return m_props.Get<int>("Product", 3); }
                set { m_props.Set<int>("Product", value); m_settings.RtfProduct = value; }
            }

            public string BandName
            {
                // An unset band reads as ""; Update fills "Band" only when migrating the legacy
                // "RTF" bag.
                get { return m_props.Get<string>("Band", ""); }
                set { 
                    m_props.Set<string>("Band", value); 
                    m_settings.RtfBandName = value;
                    Console.WriteLine("Setting RTF Band to " + value); 
                }
            }
        }
    }
}
