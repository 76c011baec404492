/*
 * Holds the user settings. Each one is a private field behind a property whose setter raises
 * PropertyChanged with a string key and the new value, but only when the value changes. The public
 * constants act both as those event keys and as the keys accepted by Set. Copy builds a separate
 * instance through the copy constructor. ReplaceWith overwrites every field from another instance
 * and then raises a single event with an empty key, while Set writes one field by key and raises
 * no event.
 */
using System;
using Gardezo.Platform;


namespace Gardezo.IpaCommon
{
    [Preserve(AllMembers = true)]
    public class Settings
    {
        /// <summary>
        /// Leaves every field at its default: false for flags, 0 for numbers and null for strings.
        /// </summary>
        public Settings()
        {
        }

        /// <summary>
        /// Reads all nineteen public properties of s and passes them by position. Event subscribers
        /// of s are not carried over, string references are shared, and a null s throws.
        /// </summary>
        public Settings(Settings s) : this(s.BeeperEnable, s.TxPowersLinked, s.TestDuration_ms,
            s.DtpRlTestEnabled, s.DtpPimTestEnabled, s.PimThreshold_dBm, s.RxSweepStep_kHz,
            s.RtfProduct, s.RtfBandName, s.RtfRange_m, s.RtfRlThreshold_dB, s.RtfVelocityFactor,
            s.FlipDisplay, s.AutoSaveScreenshots, s.SleepModeTimeOut_min, s.ScreenDimTimeOut_min,
            s.CalPromptDays, s.ContractorName, s.ContractorDetails)
        {
        }

        /// <summary>
        /// Assigns the fields directly rather than through the properties, so construction raises
        /// no PropertyChanged. A new setting has to be added here, in the copy constructor, in
        /// ReplaceWith and in Set alike.
        /// </summary>
        public Settings(bool beeperEnable, bool txPowersLinked, int testDuration_ms,
            bool dtpRlTestEnabled, bool dtpPimTestEnabled, double pimThreshold_dBm, double rxSweepStep_kHz,
            int rtfProduct, string rtfBandName, double rtfRange_m, double rtfRlThreshold_dB, double rtfVelocityFactor,
            bool flipDisplay, bool autoSaveScreenshots, int sleepModeTimeOut_min, int screenDimTimeOut_min,
            int calPromptDays, string contractorName, string contractorDetails)
        {
            // The copy constructor passes arguments by position, so any change to this parameter
            // order must be mirrored there.
            m_beeperEnable = beeperEnable;
            m_txPowersLinked = txPowersLinked;
            m_testDuration_ms = testDuration_ms;
            m_dtpRlTestEnabled = dtpRlTestEnabled;
            m_dtpPimTestEnabled = dtpPimTestEnabled;
            m_pimThreshold_dBm = pimThreshold_dBm;
            m_rxSweepStep_kHz = rxSweepStep_kHz;
            m_rtfProduct = rtfProduct;
            m_rtfBandName = rtfBandName;
            m_rtfRange_m = rtfRange_m;
            m_rtfRlThreshold_dB = rtfRlThreshold_dB;
            m_rtfVelocityFactor = rtfVelocityFactor;
            m_flipDisplay = flipDisplay;
            m_autoSaveScreenshots = autoSaveScreenshots;
            m_sleepModeTimeOut_min = sleepModeTimeOut_min;
            m_screenDimTimeOut_min = screenDimTimeOut_min;
            m_calPromptDays = calPromptDays;
            m_contractorName = contractorName;
            m_contractorDetails = contractorDetails;
        }

        /// <summary>
        /// Returns a new instance with the same values and no subscribers, so changing the copy
        /// raises no event on the original.
        /// </summary>
        public Settings Copy()
        {
            return new Settings(this);
        }

        /// <summary>
        /// Copies every field without the change checks, so no per-property events fire; settings
        /// must not be null.
        /// </summary>
        public void ReplaceWith(Settings settings)
        {
            m_beeperEnable = settings.BeeperEnable;
            m_txPowersLinked = settings.TxPowersLinked;
            m_testDuration_ms = settings.TestDuration_ms;
            m_dtpRlTestEnabled = settings.DtpRlTestEnabled;
            m_dtpPimTestEnabled = settings.DtpPimTestEnabled;
            m_pimThreshold_dBm = settings.PimThreshold_dBm;
            m_rxSweepStep_kHz = settings.RxSweepStep_kHz;
            m_rtfProduct = settings.RtfProduct;
            m_rtfBandName = settings.RtfBandName;
            m_rtfRange_m = settings.RtfRange_m;
            m_rtfRlThreshold_dB = settings.RtfRlThreshold_dB;
            m_rtfVelocityFactor = settings.RtfVelocityFactor;
            m_flipDisplay = settings.FlipDisplay;
            m_autoSaveScreenshots = settings.AutoSaveScreenshots;
            m_sleepModeTimeOut_min = settings.SleepModeTimeOut_min;
            m_screenDimTimeOut_min = settings.ScreenDimTimeOut_min;
            m_calPromptDays = settings.CalPromptDays;
            m_contractorName = settings.ContractorName;
            m_contractorDetails = settings.ContractorDetails;

            // Raised even when nothing differed. The empty key and null value match none of the
            // constants, so listeners that switch on them see no match.
            OnPropertyChanged("", null);
        }

        /// <summary>
        /// Writes the field for the key without raising PropertyChanged. Values are unboxed to the
        /// field's exact type: a boxed int for PIM_THRESHOLD throws InvalidCastException, so pass
        /// 5.0 instead. A null value for a bool, int or double field throws, while string fields
        /// accept null. Unknown keys fall through and change nothing.
        /// </summary>
        public void Set(string property, object value)
        {
            switch (property)
            {
                case BEEPER_ENABLE:
                    m_beeperEnable = (bool) value;
                    break;
                case TX_POWERS_LINKED:
                    m_txPowersLinked = (bool) value;
                    break;
                case TEST_DURATION:
                    m_testDuration_ms = (int) value;
                    break;
                case DTP_RL_TEST_ENABLED:
                    m_dtpRlTestEnabled = (bool) value;
                    break;
                case DTP_PIM_TEST_ENABLED:
                    m_dtpPimTestEnabled = (bool) value;
                    break;
                case PIM_THRESHOLD:
                    m_pimThreshold_dBm = (double) value;
                    break;
                case RX_SWEEP_STEP:
                    m_rxSweepStep_kHz = (double) value;
                    break;
                case RTF_BAND:
                    m_rtfBandName = (string) value;
                    break;
                case RTF_PRODUCT:
                    m_rtfProduct = (int)value;
                    break;
                case RTF_RANGE:
                    m_rtfRange_m = (double) value;
                    break;
                case RTF_RL_THRESHOLD:
                    m_rtfRlThreshold_dB = (double) value;
                    break;
                case RTF_VELOCITY_FACTOR:
                    m_rtfVelocityFactor = (double) value;
                    break;
                case FLIP_DISPLAY:
                    m_flipDisplay = (bool) value;
                    break;
                case AUTOSAVE_SCREENSHOTS:
                    m_autoSaveScreenshots = (bool) value;
                    break;
                case SLEEPMODE_TIMEOUT:
                    m_sleepModeTimeOut_min = (int) value;
                    break;
                case SCREENDIM_TIMEOUT:
                    m_screenDimTimeOut_min = (int) value;
                    break;
                case CAL_PROMPT_DAYS:
                    m_calPromptDays = (int) value;
                    break;
                case CONTRACTOR_NAME:
                    m_contractorName = (string) value;
                    break;
                case CONTRACTOR_DETAILS:
                    m_contractorDetails = (string) value;
                    break;
            }
        }

        /// <summary>
        /// Handler signature: the key constant, and the new value, which is boxed for value types.
        /// </summary>
        public delegate void PropertyChangedHandler(string property, object value);

        /// <summary>
        /// Raised by property setters on a change and once by ReplaceWith; the constructors and Set
        /// do not raise it.
        /// </summary>
        public event PropertyChangedHandler PropertyChanged;

        /// <summary>
        /// Key for BeeperEnable, used both by its setter's event and by Set.
        /// </summary>
        public const string BEEPER_ENABLE = "BeeperEnable";
        bool m_beeperEnable = false;

        public bool BeeperEnable
        {
            get { return m_beeperEnable; }
            set
            {
                // The equality check makes assigning the current value a no-op, so listeners get
                // one event per changing assignment.
                if (m_beeperEnable != value)
                {
                    m_beeperEnable = value;
                    OnPropertyChanged(BEEPER_ENABLE, value);
                }
            }
        }

        public const string TX_POWERS_LINKED = "TxPowersLinked";
        bool m_txPowersLinked = false;

        public bool TxPowersLinked
        {
            get { return m_txPowersLinked; }
            set
            {
                if (m_txPowersLinked != value)
                {
                    m_txPowersLinked = value;
                    OnPropertyChanged(TX_POWERS_LINKED, value);
                }
            }
        }

        public const string DTP_RL_TEST_ENABLED = "DtpRlTestEnabled";
        bool m_dtpRlTestEnabled;

        public bool DtpRlTestEnabled
        {
            get { return m_dtpRlTestEnabled; }
            set
            {
                if (m_dtpRlTestEnabled != value)
                {
                    m_dtpRlTestEnabled = value;
                    OnPropertyChanged(DTP_RL_TEST_ENABLED, value);
                }
            }
        }

        public const string DTP_PIM_TEST_ENABLED = "DtpPimTestEnabled";
        bool m_dtpPimTestEnabled = false;

        public bool DtpPimTestEnabled
        {
            get { return m_dtpPimTestEnabled; }
            set
            {
                if (m_dtpPimTestEnabled != value)
                {
                    m_dtpPimTestEnabled = value;
                    OnPropertyChanged(DTP_PIM_TEST_ENABLED, value);
                }
            }
        }

        public const string TEST_DURATION = "TestDuration_ms";
        /// <summary>
        /// A count of milliseconds, e.g. 30000 for thirty seconds.
        /// </summary>
        int m_testDuration_ms;

        public int TestDuration_ms
        {
            get { return m_testDuration_ms; }
            set
            {
                if (m_testDuration_ms != value)
                {
                    m_testDuration_ms = value;
                    OnPropertyChanged(TEST_DURATION, value);
                }
            }
        }

        public const string PIM_THRESHOLD = "PimThreshold_dBm";
        double m_pimThreshold_dBm;

        public double PimThreshold_dBm
        {
            get { return m_pimThreshold_dBm; }
            set
            {
                // Doubles are compared exactly, so 1.0 and 1.0000000001 count as different and
                // raise an event.
                if (m_pimThreshold_dBm != value)
                {
                    m_pimThreshold_dBm = value;
                    OnPropertyChanged(PIM_THRESHOLD, value);
                }
            }
        }

        public const string RX_SWEEP_STEP = "RxSweepStep_kHz";
        double m_rxSweepStep_kHz;

        public double RxSweepStep_kHz
        {
            get { return m_rxSweepStep_kHz; }
            set
            {
                if (m_rxSweepStep_kHz != value)
                {
                    m_rxSweepStep_kHz = value;
                    OnPropertyChanged(RX_SWEEP_STEP, value);
                }
            }
        }

        /// <summary>
        /// The key "RTFProduct" differs in capitalisation from the property name RtfProduct, as do
        /// the other RTF keys. Listeners must compare against the constant, not the property name.
        /// </summary>
        public const string RTF_PRODUCT = "RTFProduct";
        int m_rtfProduct;
        public int RtfProduct
        {
            get { return m_rtfProduct; }
            set
            {
                if (m_rtfProduct != value)
                {
                    m_rtfProduct = value;
                    OnPropertyChanged(RTF_PRODUCT, value);
                }
            }
        }

        public const string RTF_BAND = "RTFBand";
        string m_rtfBandName;

        public string RtfBandName
        {
            get { return m_rtfBandName; }
            set
            {
                // Logs to the console on every assignment, before the change check, so repeating
                // the same value is still logged.
                Console.WriteLine("[Settings] Setting RTF Band to {0}", value);
                // String inequality compares by value, and a change between null and any text also
                // raises an event.
                if (m_rtfBandName != value)
                {
                    m_rtfBandName = value;
                    OnPropertyChanged(RTF_BAND, value);
                }
            }
        }

        public const string RTF_RANGE = "RTFRange_m";
        double m_rtfRange_m;

        public double RtfRange_m
        {
            get { return m_rtfRange_m; }
            set
            {
                if (m_rtfRange_m != value)
                {
                    m_rtfRange_m = value;
                    OnPropertyChanged(RTF_RANGE, value);
                }
            }
        }

        public const string RTF_RL_THRESHOLD = "RTFRLThreshold_dB";
        double m_rtfRlThreshold_dB;

        public double RtfRlThreshold_dB
        {
            get { return m_rtfRlThreshold_dB; }
            set
            {
                if (m_rtfRlThreshold_dB != value)
                {
                    m_rtfRlThreshold_dB = value;
                    OnPropertyChanged(RTF_RL_THRESHOLD, value);
                }
            }
        }

        public const string RTF_VELOCITY_FACTOR = "RTFVelocityFactor";
        double m_rtfVelocityFactor;

        public double RtfVelocityFactor
        {
            get { return m_rtfVelocityFactor; }
            set
            {
                if (m_rtfVelocityFactor != value)
                {
                    m_rtfVelocityFactor = value;
                    OnPropertyChanged(RTF_VELOCITY_FACTOR, value);
                }
            }
        }

        public const string FLIP_DISPLAY = "FlipDisplay";
        bool m_flipDisplay = false;

        public bool FlipDisplay
        {
            get { return m_flipDisplay; }
            set
            {
                if (m_flipDisplay != value)
                {
                    m_flipDisplay = value;
                    OnPropertyChanged(FLIP_DISPLAY, value);
                }
            }
        }

        public const string AUTOSAVE_SCREENSHOTS = "AutoSaveScreenshots";
        bool m_autoSaveScreenshots = false;

        public bool AutoSaveScreenshots
        {
            get { return m_autoSaveScreenshots; }
            set
            {
                if (m_autoSaveScreenshots != value)
                {
                    m_autoSaveScreenshots = value;
                    OnPropertyChanged(AUTOSAVE_SCREENSHOTS, value);
                }
            }
        }

        public const string SLEEPMODE_TIMEOUT = "SleepModeTimeOut_min";
        /// <summary>
        /// A count of minutes.
        /// </summary>
        int m_sleepModeTimeOut_min;

        public int SleepModeTimeOut_min
        {
            get { return m_sleepModeTimeOut_min; }
            set
            {
                if (m_sleepModeTimeOut_min != value)
                {
                    m_sleepModeTimeOut_min = value;
                    OnPropertyChanged(SLEEPMODE_TIMEOUT, value);
                }
            }
        }

        public const string SCREENDIM_TIMEOUT = "ScreenDimTimeOut_min";
        int m_screenDimTimeOut_min;

        public int ScreenDimTimeOut_min
        {
            get { return m_screenDimTimeOut_min; }
            set
            {
                if (m_screenDimTimeOut_min != value)
                {
                    m_screenDimTimeOut_min = value;
                    OnPropertyChanged(SCREENDIM_TIMEOUT, value);
                }
            }
        }

        public const string CAL_PROMPT_DAYS = "CalPromptDays";
        int m_calPromptDays = 0;

        public int CalPromptDays
        {
            get { return m_calPromptDays; }
            set
            {
                if (m_calPromptDays != value)
                {
                    m_calPromptDays = value;
                    OnPropertyChanged(CAL_PROMPT_DAYS, value);
                }
            }
        }

        public const string CONTRACTOR_NAME = "ContractorName";
        string m_contractorName;

        public string ContractorName
        {
            get { return m_contractorName; }
            set
            {
                if (m_contractorName != value)
                {
                    m_contractorName = value;
                    OnPropertyChanged(CONTRACTOR_NAME, value);
                }
            }
        }

        public const string CONTRACTOR_DETAILS = "ContractorDetails";
        string m_contractorDetails;
        public string ContractorDetails
        {
            get { return m_contractorDetails; }
            set
            {
                if (m_contractorDetails != value)
                {
                    m_contractorDetails = value;
                    OnPropertyChanged(CONTRACTOR_DETAILS, value);
                }
            }
        }

        /// <summary>
        /// Public, so other code can raise the event directly. The null-conditional call does
        /// nothing when no handler is subscribed, and handlers run synchronously on the caller's
        /// thread.
        /// </summary>
        public void OnPropertyChanged(string property, object value)
        {
            PropertyChanged?.Invoke(property, value);
        }
    }
}
