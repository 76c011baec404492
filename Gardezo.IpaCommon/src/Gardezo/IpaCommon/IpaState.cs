/*
 * Keeps the instrument's test and display settings in two nested property bags, "Application" and
 * "User", taken from one root bag. SetProps picks out both bags and calls Update, which builds
 * transmitter, receiver and per-receive-port RTF wrappers over child bags, moves an older single
 * RTF entry to per-port entries, stamps the version, loads the shared Settings object through
 * ReplaceWith and raises TagsLoaded. The configuration must be stored before SetProps runs,
 * because Update and several defaults read its port configurations. Validate checks stored values
 * against the configuration, and the Settings property builds a fresh snapshot from the bags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Gardezo.Platform;
using Range = Gardezo.Platform.Range;
using Gardezo.Platform.Pim;

namespace Gardezo.IpaCommon
{
   /// <summary>
   /// Test settings backed by an application property bag and a user property bag. Each setter
   /// writes the bag and mirrors the value into m_settings so SettingsChanged listeners see it.
   /// </summary>
   public class IpaState
   {
      ///////////////////////////////////////////////////////////////////////////

      public class TxState
      {
         /// <summary>
         /// Each transmitter gets its own child bag; the id is used only to choose the default
         /// fixed sweep frequency.
         /// </summary>
         public TxState(TransmitterID txId, PropertyBag props)
         {
            m_txId = txId;
            m_props = props;
         }

         /// <summary>
         /// Reads as enabled until a value is stored.
         /// </summary>
         public bool Enabled
         {
            get { return m_props.Get("Enabled", true); }
            set { m_props.Set("Enabled", value); }
         }

         public double GetFrequency_kHz(int product, string bandName)
         {
            // The key embeds the product and the cleaned band name, so each product and band pair
            // keeps its own frequency. Unset frequencies read as 0.
            return m_props.Get(String.Format("IM{0}_{1}_Frequency_kHz",
                product, ReplaceInvalidCharacters(bandName)), 0.0);
         }

         /// <summary>
         /// Builds its key the same way as GetFrequency_kHz, so the two must change together. For
         /// example, product 3 and band "B (1+2)" give the key "IM3_B_1_2_Frequency_kHz".
         /// </summary>
         public void SetFrequency(int product, string bandName, double freq_kHz)
         {
            m_props.Set(String.Format("IM{0}_{1}_Frequency_kHz",
                product, ReplaceInvalidCharacters(bandName)), freq_kHz);
         }

         /// <summary>
         /// The key is an underscore, the cleaned band name and a suffix, for example
         /// "_B_1_2_SweepRange_kHz". Without a stored range this returns Range.Empty, whose Start
         /// or End then becomes the fixed-frequency default.
         /// </summary>
         public Range GetSweepRange_kHz(string bandName)
         {
            return m_props.Get("_" + ReplaceInvalidCharacters(bandName) + "_SweepRange_kHz", Range.Empty);
         }

         public void SetSweepRange(string bandName, Range sweepRange_kHz)
         {
            m_props.Set("_" + ReplaceInvalidCharacters(bandName) + "_SweepRange_kHz", sweepRange_kHz);
         }

         public double GetSweepFixedFrequency_kHz(string bandName)
         {
            // With no stored value, TX1 defaults to the start of the sweep range and the other
            // transmitter to its end.
            return m_props.Get("_" + ReplaceInvalidCharacters(bandName) + "_SweepFixedFrequency_kHz",
                () => (m_txId == TransmitterID.Tx1) ?
                  GetSweepRange_kHz(bandName).Start : GetSweepRange_kHz(bandName).End);
         }

         /// <summary>
         /// Once a value is stored for a band, it replaces the start or end default for that band.
         /// </summary>
         public void SetSweepFixedFrequency(string bandName, double freq_kHz)
         {
            m_props.Set("_" + ReplaceInvalidCharacters(bandName) + "_SweepFixedFrequency_kHz", freq_kHz);
         }

         /// <summary>
         /// One setpoint per transmitter, shared by all bands and products; Validate checks it
         /// against the transmitter's PowerRange_dBm.
         /// </summary>
         public double PowerSetpoint_dBm
         {
            get { return m_props.Get("PowerSetpoint_dBm", 0.0); }
            set { m_props.Set("PowerSetpoint_dBm", value); }
         }

         ///////////////////////////////////////////////////////////////////////

         private string ReplaceInvalidCharacters(string s)
         {
            // Runs of the listed characters collapse to one underscore and leading or trailing
            // ones are dropped. For example "B (1+2)" becomes "B_1_2". Different band names can
            // therefore map to the same key.
            string[] pieces = s.Split(m_invalidCharacters, StringSplitOptions.RemoveEmptyEntries);
            return string.Join("_", pieces);
         }

         ///////////////////////////////////////////////////////////////////////

         private TransmitterID m_txId;
         private PropertyBag m_props;

         /// <summary>
         /// Adding a character here changes the key of any stored band name that contains it, so
         /// values saved under the old key are no longer found.
         /// </summary>
         private readonly char[] m_invalidCharacters = new char[] { ' ', '+', '(', ')', '/' };
      }

      ///////////////////////////////////////////////////////////////////////////

      public class RxState
      {
         /// <summary>
         /// Only the sweep step setter copies its value into the shared Settings; the Product and
         /// BandName setters write the bag alone.
         /// </summary>
         public RxState(PropertyBag props, Settings settings)
         {
            m_props = props;
            m_settings = settings;
         }

         /// <summary>
         /// Defaults to 3; Validate checks the value against the products of the current receiver.
         /// </summary>
         public int Product
         {
            get { return m_props.Get("Product", 3); }
            set { m_props.Set("Product", value); }
         }

         /// <summary>
         /// Defaults to an empty name; Validate checks it against the current receiver's band
         /// names.
         /// </summary>
         public string BandName
         {
            get { return m_props.Get("Band", ""); }
            set { m_props.Set("Band", value); }
         }

         /// <summary>
         /// The default of 100.0 kHz is the first option in UISettings.RxSweepSteps_kHz.
         /// </summary>
         public double SweepStep_kHz
         {
            get { return m_props.Get("SweepStep_kHz", 100.0); }
            set
            {
               m_props.Set("SweepStep_kHz", value);
               m_settings.RxSweepStep_kHz = value;
            }
         }

         ///////////////////////////////////////////////////////////////////////

         private PropertyBag m_props;
         private Settings m_settings;
      }

      ///////////////////////////////////////////////////////////////////////////

      public class RTFState
      {
         /// <summary>
         /// One instance exists per receive port, each over its own bag, but all share one
         /// Settings. A setter on any port's state therefore writes the shared Settings, even when
         /// that port is not the receive port of the current configuration.
         /// </summary>
         public RTFState(PropertyBag props, Settings settings)
         {
            m_props = props;
            m_settings = settings;
         }

         /// <summary>
         /// Defaults to 100 m when the port's bag holds no value.
         /// </summary>
         public double Range_m
         {
            get { return m_props.Get("Range_m", 100.0); }
            set
            {
               m_props.Set("Range_m", value);
               m_settings.RtfRange_m = value;
            }
         }

         /// <summary>
         /// Defaults to -15 dB, inside the -75 to 0 dB range in UISettings.RLDisplayRange_dB.
         /// </summary>
         public double RLThreshold_dB
         {
            get { return m_props.Get("RLThreshold_dB", -15.0); }
            set
            {
               m_props.Set("RLThreshold_dB", value);
               m_settings.RtfRlThreshold_dB = value;
            }
         }

         /// <summary>
         /// Defaults to 0.82 when not stored.
         /// </summary>
         public double VelocityFactor
         {
            get { return m_props.Get("VelocityFactor", 0.82); }
            set
            {
               m_props.Set("VelocityFactor", value);
               m_settings.RtfVelocityFactor = value;
            }
         }

         /// <summary>
         /// Same default of 3 as the receiver's Product, stored separately per port.
         /// </summary>
         public int Product
         {
            get { return m_props.Get("Product", 3); }
            set
            {
               m_props.Set("Product", value);
               m_settings.RtfProduct = value;
            }
         }

         /// <summary>
         /// Defaults to an empty name. Update fills in "Band" only while moving the older single
         /// RTF entry, not when it reads per-port entries.
         /// </summary>
         public string BandName
         {
            get { return m_props.Get("Band", ""); }
            set
            {
               m_props.Set("Band", value);
               m_settings.RtfBandName = value;

               Console.WriteLine("Setting RTF Band to " + value);
            }
         }

         ///////////////////////////////////////////////////////////////////////

         private PropertyBag m_props;
         private Settings m_settings;
      }

      ///////////////////////////////////////////////////////////////////////////

      public IpaState(Configuration configuration, PropertyBag props)
      {
         // Must come before SetProps, since Update reads port configurations from it.
         m_configuration = configuration;
         SetProps(props);
      }

      /// <summary>
      /// Handlers attach to the one Settings object made by the field initializer. That object is
      /// never reassigned, so subscriptions made before a later SetProps still receive changes.
      /// </summary>
      public event Settings.PropertyChangedHandler SettingsChanged
      {
         add { m_settings.PropertyChanged += value; }
         remove { m_settings.PropertyChanged -= value; }
      }

      /// <summary>
      /// Raised at the end of each Update. The constructor's own Update runs before any handler can
      /// subscribe, so handlers only see loads from later SetProps calls.
      /// </summary>
      public event EventHandler<EventArgs<HashSet<string>>> TagsLoaded;


      //////////////////////////////////////////////////////////////////////////

      public static PropertyBag GetApplicationProps(PropertyBag props)
      {
         // Returns the "Application" child bag, or a new empty bag when the root has none.
         return props.Get("Application", new PropertyBag());
      }

      public static PropertyBag GetUserProps(PropertyBag props)
      {
         return props.Get("User", new PropertyBag());
      }

      /// <summary>
      /// Can be called again with another root bag; every wrapper and the shared Settings are then
      /// reloaded from it.
      /// </summary>
      public void SetProps(PropertyBag props)
      {
         m_applicationProps = GetApplicationProps(props);
         m_userProps = GetUserProps(props);

         Update();
      }

      void Update()
      {
         // Every TransmitterID value gets a state, stored under its enum name as the key in the
         // user bag.
         foreach (TransmitterID txId in Enum.GetValues(typeof(TransmitterID)))
         {
            // TxState objects are rebuilt on every SetProps, so references taken earlier point at
            // the old bags.
            m_tx[txId] = new TxState(txId, m_userProps.Get(txId.ToString(), () => new PropertyBag()));
         }

         // Receiver settings live in the "Rx" child bag, which also holds the legacy "Port" value
         // read by PortConfigurationId.
         m_rx = new RxState(m_userProps.Get("Rx", () => new PropertyBag()), m_settings);

         // A new dictionary on each load, so ports from a previous configuration do not remain.
         m_rtf = new Dictionary<FrontPort, RTFState>();
         // Configurations that share a receive port give one entry, so each port gets one RTF
         // state.
         var rxPorts = m_configuration.PortConfigurations.Select(x => x.Value.Rx).Distinct().ToList();
         // An older single "RTF" entry is copied once to every receive port under a per-port key
         // and then removed. Ports without a band get the first band of their port configuration.
         if (m_userProps.Contains("RTF"))
         {
            var props = m_userProps.Get("RTF", () => new PropertyBag());
            foreach (var rxPort in rxPorts)
            {
               var p = new PropertyBag(props);
               if (!p.Contains("Band"))
               {
                  // First throws when no configuration uses this port or it lists no band names;
                  // that exception is not caught here.
                  var band = m_configuration.PortConfigurations.Values.First(x => x.Rx == rxPort).BandNames.First();
                  p.Set("Band", band);
               }
               // Any receive port other than Port1 is stored under the Port2 key.
               var key = (rxPort == FrontPort.Port1) ? "RTFPort1" : "RTFPort2";
               // After this the "RTF" key is removed, so later loads take the per-port branch.
               m_userProps.Set(key, p);
               m_rtf[rxPort] = new RTFState(p, m_settings);
            }
            m_userProps.Remove("RTF");
         }
         else
         {
            foreach (var rxPort in rxPorts)
            {
               var key = (rxPort == FrontPort.Port1) ? "RTFPort1" : "RTFPort2";

               try
               {
                  var props = m_userProps.Get(key, () => new PropertyBag());
                  var rtfState = new RTFState(props, m_settings);
                  m_rtf[rxPort] = rtfState;
               }
               catch (Exception ex)
               {
                  // A port that fails to load is logged and left out of RTF, so later RTF[pc.Rx]
                  // lookups for it will throw.
                  Console.WriteLine(String.Format("[IPAState] UpdateState(): Unable to read {0}\n{1}", key, ex));
               }
            }
         }

         // Marks the user bag as converted, because the per-port RTF layout is now in place.
         Version = LATEST_VERSION;

         // Reads PortConfigurationId, whose default may itself be derived from the legacy Rx port.
         var pc = PortConfiguration;
         // RTF values come from the receive port of the current port configuration. ReplaceWith
         // keeps the same Settings instance, so SettingsChanged subscriptions stay attached.
         m_settings.ReplaceWith(new Settings(
            BeeperEnable,
            TxPowersLinked,
            TestDuration_ms,
            DtpRlTestEnabled,
            DtpPimTestEnabled,
            PimThreshold_dBm,
            Rx.SweepStep_kHz,
            RTF[pc.Rx].Product,
            RTF[pc.Rx].BandName,
            RTF[pc.Rx].Range_m,
            RTF[pc.Rx].RLThreshold_dB,
            RTF[pc.Rx].VelocityFactor,
            FlipDisplay,
            AutoSaveScreenshots,
            SleepModeTimeOut_min,
            ScreenDimTimeOut_min,
            CalPromptDays,
            ContractorName,
            ContractorDetails
         ));

         // Current tags are cleared on each load before listeners receive the stored tag set.
         m_currentTags.Clear();
         // Passes the set returned by the Tags getter, which is a new empty set when nothing is
         // stored.
         TagsLoaded?.Invoke(this, new EventArgs<HashSet<string>>(Tags));
         Console.WriteLine("[IPAState.cs] UpdateState Finished");
      }

      /// <summary>
      /// Collects problems without throwing. An unexpected exception ends validation early and is
      /// added as the last item.
      /// </summary>
      public List<Exception> Validate()
      {
         // An empty list means every check passed.
         var ret = new List<Exception>();
         try
         {
            Configuration.PortConfiguration portConfiguration;
            // A missing id is reported, but the checks that follow still run.
            if (!m_configuration.PortConfigurations.TryGetValue(PortConfigurationId, out portConfiguration))
            {
               ret.Add(new Exception(string.Format("Invalid port configuration {0}", PortConfigurationId)));
            }

            // If the port configuration was not found, portConfiguration is null here and the
            // resulting exception is caught below.
            if (!m_configuration.Transceivers[portConfiguration.Transceiver].Rx.Products.Contains(Rx.Product))
               ret.Add(new Exception(string.Format("Invalid product IM{0} for receiver", Rx.Product)));

            // Uses the band name stored for the receiver, not the RTF band name.
            if (!m_configuration.Transceivers[portConfiguration.Transceiver].Rx.Bands.Keys.Contains(Rx.BandName))
               ret.Add(new Exception("Invalid band " + Rx.BandName + " for receiver"));

            // For example, a transceiver with 2 products and 3 receive bands leads to 6 stored
            // frequencies being checked for each transmitter.
            foreach (var transceiver in m_configuration.Transceivers.Values)
            {
               foreach (TransmitterID txId in Enum.GetValues(typeof(TransmitterID)))
               {
                  foreach (int product in transceiver.Rx.Products)
                  {
                     foreach (string bandName in transceiver.Rx.Bands.Keys)
                     {
                        bool found = false;
                        // Every transmitter frequency must fall inside some band of that
                        // transmitter, checked for every product and band of every transceiver.
                        double freq = Tx[txId].GetFrequency_kHz(product, bandName);
                        foreach (var txBand in transceiver.Tx[txId].Bands.Keys)
                        {
                           // The frequency is keyed by a receive band name but checked against the
                           // transmitter's own bands; one match is enough.
                           if (transceiver.Tx[txId].Bands[txBand].FrequencyBand_kHz.Contains(freq))
                           {
                              found = true;
                              break;
                           }
                        }
                        if (!found)
                           ret.Add(new Exception(String.Format("Invalid frequency {0} for transmitter {1}", freq, txId)));
                     }

                  }

                  // Checked once per transmitter for each transceiver, after all its frequency
                  // checks.
                  if (!transceiver.Tx[txId].PowerRange_dBm.Contains(Tx[txId].PowerSetpoint_dBm))
                     ret.Add(new Exception(String.Format("Invalid power {0} for transmitter {1}", Tx[txId].PowerSetpoint_dBm, txId)));
               }
            }

         }
         catch (Exception ex)
         {
            // Problems found before the exception are kept ahead of it in the list.
            ret.Add(ex);
         }

         return ret;
      }

      ///////////////////////////////////////////////////////////////////////

      public Settings Settings
      {
         // Each call builds a new Settings from the bags, not from the shared instance. It carries
         // none of the SettingsChanged subscriptions, and IpaState does not read it back.
         get
         {
            var pc = PortConfiguration;
            return new Settings(
               BeeperEnable,
               TxPowersLinked,
               TestDuration_ms,
               DtpRlTestEnabled,
               DtpPimTestEnabled,
               PimThreshold_dBm,
               Rx.SweepStep_kHz,
               RTF[pc.Rx].Product,
               RTF[pc.Rx].BandName,
               RTF[pc.Rx].Range_m,
               RTF[pc.Rx].RLThreshold_dB,
               RTF[pc.Rx].VelocityFactor,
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

      public int Version
      {
         // Bags written before any version was stored read as 1.
         get { return m_userProps.Get<int>("Version", 1); }
         set { m_userProps.Set("Version", value); }
      }

      /// <summary>
      /// The id is looked up in the configuration's PortConfigurations, both here and in the
      /// setter.
      /// </summary>
      public int PortConfigurationId
      {
         // When no id is stored, the default uses the legacy Rx "Port" value ("1" means Port1) and
         // the first configuration on that port.
         get { return m_userProps.Get("PortConfigurationId", () =>
         {
            // Default value
            var rxPort = (m_userProps.Get("Rx", () => new PropertyBag()).Get("Port", "1") == "1") ? FrontPort.Port1 : FrontPort.Port2;
            // First throws when no port configuration uses that receive port.
            return m_configuration.PortConfigurations.Values.First(x => x.Rx == rxPort).Id;
         }); }
         set
         {
            // Changing the port configuration re-syncs the RTF settings from the newly selected
            // receive port.
            m_userProps.Set("PortConfigurationId", value);

            // Expects the id to name an existing port configuration and RTF to hold a state for
            // its receive port.
            var pc = m_configuration.PortConfigurations[value];
            // Only the RTF fields are copied, because the receiver sweep step does not depend on
            // the port.
            m_settings.RtfProduct = RTF[pc.Rx].Product;
            m_settings.RtfBandName = RTF[pc.Rx].BandName;
            m_settings.RtfRange_m = RTF[pc.Rx].Range_m;
            m_settings.RtfRlThreshold_dB = RTF[pc.Rx].RLThreshold_dB;
            m_settings.RtfVelocityFactor = RTF[pc.Rx].VelocityFactor;
         }
      }

      /// <summary>
      /// Resolves the current id each time, so it follows changes made through PortConfigurationId.
      /// </summary>
      public Configuration.PortConfiguration PortConfiguration
      {
         get { return m_configuration.PortConfigurations[PortConfigurationId]; }
      }

      /// <summary>
      /// Written to the user bag only and not part of Settings, so SettingsChanged handlers are not
      /// notified of it.
      /// </summary>
      public bool SingleToneCw
      {
         get { return m_userProps.Get("SingleToneCw", false); }
         set { m_userProps.Set("SingleToneCw", value); }
      }

      /// <summary>
      /// The dictionary object stays the same, but Update replaces its entries on each SetProps.
      /// </summary>
      public Dictionary<TransmitterID, TxState> Tx
      {
         get { return m_tx; }
      }

      private Dictionary<TransmitterID, TxState> m_tx = new Dictionary<TransmitterID, TxState>();

      public RxState Rx
      {
         get { return m_rx; }
      }

      public Dictionary<FrontPort, RTFState> RTF
      {
         get { return m_rtf; }
      }

      /// <summary>
      /// Held only in memory and not in any bag. Update clears whichever list is current at that
      /// time.
      /// </summary>
      public List<string> CurrentTags
      {
         get { return m_currentTags; }
         set { m_currentTags = value; }
      }

      public HashSet<string> Tags
      {
         // The default set is returned but not stored, so changes to it are lost unless they are
         // written back through the setter.
         get { return m_userProps.Get("Tags", () => new HashSet<string>()); }
         set
         {
            m_userProps.Set("Tags", value);
            // Raised explicitly because changing the set's contents in place would not go through
            // Set.
            m_userProps.RaisePropertyChanged("Tags");
         }
      }

      //////////////////////////////////////////////////////////////////////

      public bool FlipDisplay
      {
         // Display, power-saving, beeper and contractor settings use the application bag, while
         // test settings use the user bag.
         get { return m_applicationProps.Get("FlipDisplay", false); }
         set
         {
            m_applicationProps.Set("FlipDisplay", value);
            m_settings.FlipDisplay = value;
         }
      }

      public bool AutoSaveScreenshots
      {
         get { return m_applicationProps.Get("AutoSaveScreenshots", true); }
         set
         {
            m_applicationProps.Set("AutoSaveScreenshots", value);
            m_settings.AutoSaveScreenshots = value;
         }
      }

      public int SleepModeTimeOut_min
      {
         // The default of 30 minutes is one of the options in UISettings.SleepTimeOuts_minutes.
         get { return m_applicationProps.Get("SleepModeTimeOut_min", 30); }
         set
         {
            m_applicationProps.Set("SleepModeTimeOut_min", value);
            m_settings.SleepModeTimeOut_min = value;
         }
      }

      public int ScreenDimTimeOut_min
      {
         // The default of 5 minutes is one of the options in UISettings.ScreenDimTimeOuts_minutes.
         get { return m_applicationProps.Get("ScreenDimTimeOut_min", 5); }
         set
         {
            m_applicationProps.Set("ScreenDimTimeOut_min", value);
            m_settings.ScreenDimTimeOut_min = value;
         }
      }

      public int CalPromptDays
      {
         // Uses the public constant DEFAULT_CAL_PROMPT_DAYS, 45, when no value is stored.
         get { return m_applicationProps.Get("CalPromptDays", DEFAULT_CAL_PROMPT_DAYS); }
         set
         {
            m_applicationProps.Set("CalPromptDays", value);
            m_settings.CalPromptDays = value;
         }
      }

      public bool BeeperEnable
      {
         get { return m_applicationProps.Get("BeeperEnable", true); }
         set
         {
            m_applicationProps.Set("BeeperEnable", value);
            m_settings.BeeperEnable = value;
         }
      }

      //////////////////////////////////////////////////////////////////////

      public int TestDuration_ms
      {
         // The default of 30000 ms, or 30 s, is the second option in UISettings.TestDurations_ms.
         get { return m_userProps.Get("TestDuration_ms", 30000); }
         set
         {
            m_userProps.Set("TestDuration_ms", value);
            m_settings.TestDuration_ms = value;
         }
      }

      public bool DtpRlTestEnabled
      {
         get { return m_userProps.Get("DtpRlTestEnabled", true); }
         set
         {
            m_userProps.Set("DtpRlTestEnabled", value);
            m_settings.DtpRlTestEnabled = value;
         }
      }

      public bool DtpPimTestEnabled
      {
         get { return m_userProps.Get("DtpPimTestEnabled", true); }
         set
         {
            m_userProps.Set("DtpPimTestEnabled", value);
            m_settings.DtpPimTestEnabled = value;
         }
      }

      public double PimThreshold_dBm
      {
         // The default of -97 dBm lies inside the -140 to -40 dBm range of
         // UISettings.PIMDisplayRange_dBm.
         get { return m_userProps.Get("PimThreshold_dBm", -97.0); }
         set
         {
            m_userProps.Set("PimThreshold_dBm", value);
            m_settings.PimThreshold_dBm = value;
         }
      }

      public bool TxPowersLinked
      {
         // Defaults to linked, so both transmitter powers are treated together until this is
         // cleared.
         get { return m_userProps.Get<bool>("TxPowersLinked", true); }
         set
         {
            m_userProps.Set<bool>("TxPowersLinked", value);
            m_settings.TxPowersLinked = value;
         }
      }

      public string ContractorName
      {
         // Defaults to an empty name; it is stored with the application settings, not the user
         // ones.
         get { return m_applicationProps.Get("ContractorName", ""); }
         set
         {
            m_applicationProps.Set("ContractorName", value);
            m_settings.ContractorName = value;
         }
      }
      public string ContractorDetails
      {
         get { return m_applicationProps.Get("ContractorDetails", ""); }
         set
         {
            m_applicationProps.Set("ContractorDetails", value);
            m_settings.ContractorDetails = value;
         }
      }
      //////////////////////////////////////////////////////////////////////

      private Configuration m_configuration;

      /// <summary>
      /// Both bags are replaced by SetProps, and every property reads them on each access rather
      /// than caching values.
      /// </summary>
      private PropertyBag m_applicationProps;
      private PropertyBag m_userProps;

      private RxState m_rx;
      /// <summary>
      /// Keyed by receive port; a port whose entry failed to load has no key here.
      /// </summary>
      private Dictionary<FrontPort, RTFState> m_rtf;

      /// <summary>
      /// Written by Update on every load; stored bags without a version read as 1.
      /// </summary>
      private const int LATEST_VERSION = 2;

      public const int DEFAULT_CAL_PROMPT_DAYS = 45;

      /// <summary>
      /// Created once and only updated in place through its setters and ReplaceWith.
      /// </summary>
      private Settings m_settings = new Settings();

      /// <summary>
      /// Starts empty and is emptied again by each Update.
      /// </summary>
      private List<string> m_currentTags = new List<string>();
   }
}
