using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using Gardezo.Platform;
using Gardezo.BpimCommon;
using Gardezo.Platform.Pim;
using Range = Gardezo.Platform.Range;

namespace Gardezo.BpimBackEnd
{
    /// <summary>
    /// State object used to hold state of BPIM application on the RxTest server. This object is
    /// stored on the RxTest server and is used as part of the request object and the response
    /// object from RxTest operation functions on the server.
    /// </summary>
    public class BpimState : State
    {
        /// <summary>
        /// Read lazily from the "Products" property on first get and written straight through on
        /// set; null means not loaded yet.
        /// </summary>
        private List<Platform.Pim.Product>                      m_products;
        /// <summary>
        /// Keyed by the text before the colon in each stored "Key:FrontPort" entry, so two entries
        /// with the same key cannot both load.
        /// </summary>
        private Dictionary<String, Platform.Pim.FrontPort>      m_rxPorts;
        private Dictionary<String, Platform.Pim.FrontPort>      m_txPorts;
        /// <summary>
        /// Stored as "FrontPort:loss" strings in the invariant culture, so a decimal point survives
        /// on a server with any regional setting.
        /// </summary>
        private Dictionary<Platform.Pim.FrontPort, Double>      m_testPortCableLosses_dB;
        /// <summary>
        /// The Default* caches are read only from the defaults store and stay null when there is no
        /// defaults store.
        /// </summary>
        private Dictionary<String, Platform.Pim.FrontPort>      m_defaultRxPorts;
        private Dictionary<String, Platform.Pim.FrontPort>      m_defaultTxPorts;
        private Dictionary<Platform.Pim.FrontPort, Double>      m_defaultTestPortCableLosses_dB;

        /// <summary>
        /// Built on first access from m_defaults; nothing here ever writes back into the defaults
        /// store.
        /// </summary>
        private RxState                                         m_defaultRx;
        private Dictionary<TransmitterID, TxState>              m_defaultTx;
        private RtfState                                        m_defaultRtf;

        /// <summary>
        /// Constructor.
        /// </summary>
        public BpimState(String defaultsFileName = null) : base(defaultsFileName)
        {
        }

        /// <summary>
        /// Initialize this object.
        /// </summary>
        override protected void Init()
        {
            // Load state settings
            Rx = new RxState(m_props.Get<PropertyBag>("Rx", ()=> { return new PropertyBag(); }));
            // One TxState for every TransmitterID value, each backed by the sub-bag whose key is
            // that value's name, so adding an enum member adds a stored section with no other
            // change.
            Tx = new Dictionary<TransmitterID, TxState>();
            foreach (var tx in Enum.GetValues(typeof(TransmitterID)))
            {
                // A missing sub-bag yields a new empty PropertyBag, so every TxState getter then
                // returns its own default value.
                Tx[(TransmitterID)tx] = new TxState(m_props.Get<PropertyBag>(((TransmitterID)tx).ToString(), () => { return new PropertyBag(); }));
            }
            // The cached collections are cleared here so the next get reloads them from m_props
            // instead of keeping values from before this Init.
            m_products  = null;
            m_txPorts   = null;
            m_rxPorts   = null;
            m_testPortCableLosses_dB = null;
            Rtf = new RtfState(m_props.Get<PropertyBag>("RTF", () => { return new PropertyBag(); }));
        }

        /// <summary>
        /// Gets the Tx state
        /// </summary>
        public Dictionary<TransmitterID, TxState> Tx { get; private set; }

        /// <summary>
        /// Gets the Rx state
        /// </summary>
        public RxState Rx { get; private set; }

        /// <summary>
        /// Get/Set PIM Products
        /// </summary>
        public List<Platform.Pim.Product> Products 
        { 
            get
            {
                if(m_products == null)
                {
                    // The list is a copy of the stored array, so adding to or removing from it
                    // changes nothing in the store until the setter runs. Assigning the same list
                    // back through the setter writes it out.
                    m_products = new List<Platform.Pim.Product>(m_props.Get<Platform.Pim.Product[]>("Products", () => { return new Platform.Pim.Product[] {}; }));
                }
                return m_products;
            }

            set
            {
                m_products = value;
                // A null value throws here after the cache has already been set to null, so the
                // next get reloads from the store.
                m_props.Set<Platform.Pim.Product[]>("Products", m_products.ToArray());
            }
        }

        /// <summary>
        /// Get/Set the list of Rx ports
        /// </summary>
        public Dictionary<String, Platform.Pim.FrontPort> RxPorts
        {
            get
            {
                if(m_rxPorts == null)
                {
                    // A malformed entry throws a FormatException, and that exception is seen on
                    // every get because the cache stays null.
                    m_rxPorts = ArrayToPorts(m_props.Get<String[]>("RxPorts", () => { return new String[]{}; }));
                }
                return m_rxPorts;
            }

            set
            {
                m_rxPorts = value;
                // The whole dictionary is written again on each assignment. Changes made to the
                // returned dictionary are not saved until it is assigned back.
                m_props.Set<String[]>("RxPorts", PortsToArray(m_rxPorts));
            }
        }

        /// <summary>
        /// Get/Set the list of Tx ports
        /// </summary>
        public Dictionary<String, Platform.Pim.FrontPort> TxPorts
        {
            get
            {
                if(m_txPorts == null)
                {
                    m_txPorts = ArrayToPorts(m_props.Get<String[]>("TxPorts", () => { return new String[]{}; }));
                }
                return m_txPorts;
            }

            set
            {
                m_txPorts = value;
                m_props.Set<String[]>("TxPorts", PortsToArray(m_txPorts));
            }
        }

        /// <summary>
        /// Get/Set the list of Test Port Cable Losses
        /// </summary>
        public Dictionary<Platform.Pim.FrontPort, Double> TestPortCableLosses_dB
        {
            get
            {
                if(m_testPortCableLosses_dB == null)
                {
                    // An empty or missing property gives an empty dictionary, not null.
                    m_testPortCableLosses_dB = ArrayToPortCableLosses(m_props.Get<String[]>("TestPortCableLosses_dB", () => { return new String[]{}; }));
                }
                return m_testPortCableLosses_dB;
            }

            set
            {
                m_testPortCableLosses_dB = value;
                m_props.Set<String[]>("TestPortCableLosses_dB", PortCableLossesToArray(m_testPortCableLosses_dB));
            }
        }

        // convert a dictionary of port/port pairs to an array of "Key:Value" pairs
        private static String[] PortsToArray(Dictionary<String, Platform.Pim.FrontPort> ports)
        {
            // Example: key "B1" with port A1 becomes "B1:A1". A key holding a colon would write an
            // entry that ArrayToPorts rejects.
            return ports.Select(pair =>  pair.Key + ":" + pair.Value.ToString()).ToArray();
        }

        // convert an array of "Key:Value" pairs to a dictionary of port/port pairs
        private static Dictionary<String, Platform.Pim.FrontPort> ArrayToPorts(String[] entries)
        {
            Dictionary<String, Platform.Pim.FrontPort> dict = new Dictionary<String, Platform.Pim.FrontPort>();
            foreach(var entry in entries)
            {
                // Splitting on every colon means any extra colon gives more than two parts and
                // fails the length check below.
                String[] pair = entry.Split(new Char[]{':'});
                if(pair.Length != 2)
                {
                    throw new FormatException(String.Format("Unable to parse '{0}'. Format is 'Band:FrontPort'", entry));
                }
                // Enum.Parse is case-sensitive here and throws on an unknown port name. Add throws
                // on a repeated key, so duplicates are rejected rather than overwritten.
                dict.Add(pair[0], (Platform.Pim.FrontPort)Enum.Parse(typeof(Platform.Pim.FrontPort), pair[1]));
            }
            return dict;
        }

        // convert a dictionary of port/double pairs to an array of "Key:Value" pairs
        private static String[] PortCableLossesToArray(Dictionary<Platform.Pim.FrontPort, Double> portCableLosses)
        {
            // Example: A1 with a loss of 0.35 becomes "A1:0.35" in every culture, matching the
            // invariant parse in ArrayToPortCableLosses.
            return portCableLosses.Select(pair =>  pair.Key.ToString() + ":" + pair.Value.ToString((NumberFormatInfo.InvariantInfo))).ToArray();
        }

        // convert an array of "Key:Value" pairs to a dictionary of port/double pairs
        private static Dictionary<Platform.Pim.FrontPort, Double> ArrayToPortCableLosses(String[] entries)
        {
            Dictionary<Platform.Pim.FrontPort, Double> dict = new Dictionary<Platform.Pim.FrontPort, Double>();
            foreach(var entry in entries)
            {
                String[] pair = entry.Split(new Char[]{':'});
                if(pair.Length != 2)
                {
                    throw new FormatException(String.Format("Unable to parse '{0}'. Format is 'FrontPort:TestPortCableLoss'", entry));
                }
                // A repeated port, an unknown port name or a loss that is not a number throws, and
                // the whole load fails.
                dict.Add((Platform.Pim.FrontPort)Enum.Parse(typeof(Platform.Pim.FrontPort), pair[0]), Convert.ToDouble(pair[1], (NumberFormatInfo.InvariantInfo)));
            }
            return dict;
        }

        /// <summary>
        /// Get/Set the operating Mode.  Valid values are Band or Time.
        /// </summary>
        public ModeId Mode
        {
            get
            {
                // The mode is stored as text, so a value that cannot be parsed does not throw.
                String value = m_props.Get<String>("Mode", "Time");
                ModeId outValue = ModeId.Time;
                // The parse ignores case. On failure TryParse sets outValue to default(ModeId),
                // not to the Time set above, so an unknown stored string maps to whichever member
                // has value zero.
                Enum.TryParse<ModeId>(value, true, out outValue);
                return outValue;
            }

            set
            {
                m_props.Set<String>("Mode", value.ToString());
            }
        }

        /// <summary>
        /// Get/Set the trigger mode.  Valid values are Continuous or SingleTest.
        /// </summary>
        public TriggerMode TriggerMode
        {
            get
            {
                String value = m_props.Get<String>("TriggerMode", "Continuous");
                TriggerMode outValue = BpimCommon.TriggerMode.Continuous;
                // This parse is case-sensitive, unlike the Mode getter. On failure the result is
                // default(TriggerMode), not the Continuous set above.
                Enum.TryParse<TriggerMode>(value, out outValue);
                return outValue;
            }

            set
            {
                m_props.Set<String>("TriggerMode", value.ToString());
            }
        }

        /// <summary>
        /// Gets/Sets the amount of time to test in single trigger mode. 10s default
        /// </summary>
        public Int32 SingleTriggerTestTime_s
        {
            get
            {
                return m_props.Get<Int32>("SingleTriggerTestTime_s", 10);
            }

            set
            {
                m_props.Set<Int32>("SingleTriggerTestTime_s", value);
            }
        }

        /// <summary>
        /// Gets/Sets whether to run PIM Locator
        /// </summary>
        public Boolean PimLocator
        { 
            // Held only in memory; unlike the other settings it is never written to m_props and is
            // reset for each new instance.
            get;
            set;
        }

        /// <summary>
        /// Get/Set the TX sweep step in kHz
        /// </summary>
        public Double TxSweepStep_kHz
        {
            get
            {
                // Shares the "SweepStep_kHz" key name with RxState.SweepStep_kHz, but the two live
                // in different bags: this one is in the top level and that one in the "Rx"
                // sub-bag.
                return m_props.Get<Double>("SweepStep_kHz", 200.0);
            }

            set
            {
                m_props.Set<Double>("SweepStep_kHz", value);
            }
        }

        /// <summary>
        /// Gets or Sets the number of power samples per sweep frequency. Default 6000 samples.
        /// </summary>
        public Int32 Samples
        {
            get
            {
                // The default here, 6000, differs from the 3000 fallback in DefaultSamples, so a
                // missing key gives different values in the saved state and in the defaults.
                return m_props.Get<Int32>("Samples", 6000);
            }

            set
            {
                m_props.Set<Int32>("Samples", value);
            }
        }

        /// <summary>
        /// Gets or Sets whether low noise spectrum monitor is selected. Default value is disabled.
        /// </summary>
        public Boolean LowNoiseSpectrumMonitor
        {
            get
            {
                return m_props.Get<Boolean>("LowNoiseSpectrumMonitor", false);
            }

            set
            {
                m_props.Set<Boolean>("LowNoiseSpectrumMonitor", value);
            }
        }

        /// <summary>
        /// Gets or Sets whether Peak Hold is enabled for analog inputs. Default value is disabled.
        /// </summary>
        public Boolean PeakHold
        {
            get
            {
                return m_props.Get<Boolean>("PeakHold", false);
            }

            set
            {
                m_props.Set<Boolean>("PeakHold", value);
            }
        }

        /// <summary>
        /// Gets or Sets TX powers linked. Default value is enabled.
        /// </summary>
        public Boolean TxPowersLinked
        {
            get
            {
                return m_props.Get<Boolean>("TxPowersLinked", true);
            }

            set
            {
                m_props.Set<Boolean>("TxPowersLinked", value);
            }
        }

        /// <summary>
        /// Gets or Sets Production Test Name. Default value is empty string.
        /// </summary>
        public String ProductionTestName
        {
            get
            {
                return m_props.Get<String>("ProductionTestName", "");
            }

            set
            {
                m_props.Set<String>("ProductionTestName", value);
            }
        }

        
        /// <summary>
        /// Return the last known RTF values. This is used during RTF.
        /// </summary>
        public RtfState Rtf
        { 
            get;
            private set;
        }
        
        // Defaults.  These are read from the defaults file and are used to initialize the state.

        /// <summary>
        /// Get the list of default Rx ports
        /// </summary>
        public Dictionary<String, Platform.Pim.FrontPort> DefaultRxPorts
        {
            get
            {
                // Without a defaults store this returns null rather than an empty dictionary, so
                // callers must check for null.
                if(m_defaultRxPorts == null && m_defaults != null)
                {
                    m_defaultRxPorts = ArrayToPorts(m_defaults.Get<String[]>("RxPorts", () => { return new String[]{}; }));
                }
                return m_defaultRxPorts;
            }
        }

        /// <summary>
        /// Get the list of default Tx ports
        /// </summary>
        public Dictionary<String, Platform.Pim.FrontPort> DefaultTxPorts
        {
            get
            {
                if(m_defaultTxPorts == null && m_defaults != null)
                {
                    m_defaultTxPorts = ArrayToPorts(m_defaults.Get<String[]>("TxPorts", () => { return new String[]{}; }));
                }
                return m_defaultTxPorts;
            }
        }

                /// <summary>
        /// Get the list of default Test Port Cable Losses
        /// </summary>
        public Dictionary<Platform.Pim.FrontPort, Double> DefaultTestPortCableLosses_dB
        {
            get
            {
                if(m_defaultTestPortCableLosses_dB == null && m_defaults != null)
                {
                    m_defaultTestPortCableLosses_dB = ArrayToPortCableLosses(m_defaults.Get<String[]>("TestPortCableLosses_dB", () => { return new String[]{}; }));
                }
                return m_defaultTestPortCableLosses_dB;
            }
        }

              /// <summary>
        /// Gets the Default operating Mode.  Valid values are Band or Time.
        /// </summary>
        public ModeId DefaultMode
        {
            get
            {
                ModeId mode = ModeId.Time;
                // Without a defaults store the result is Time. On a parse failure the result is
                // default(ModeId), as in Mode.
                if (m_defaults != null) Enum.TryParse(m_defaults.Get<String>("Mode", "Time"), true, out mode);
                return mode;
            }
        }

        /// <summary>
        /// Gets the Default trigger mode.  Valid values are Continuous or SingleTest.
        /// </summary>
        public TriggerMode DefaultTriggerMode
        {
            get
            {
                // Without a defaults store the fallback value is used.
                String value = m_defaults == null ? "Continuous" : m_defaults.Get<String>("TriggerMode", "Continuous");
                TriggerMode outValue = BpimCommon.TriggerMode.Continuous;
                Enum.TryParse<TriggerMode>(value, out outValue);
                return outValue;
            }
        }

        /// <summary>
        /// Gets the Default amount of time to test in single trigger mode. 10s default
        /// </summary>
        public Int32 DefaultSingleTriggerTestTime_s
        {
            get
            {
                return m_defaults == null ? 10 : m_defaults.Get<Int32>("SingleTriggerTestTime_s", 10);
            }

        }

        /// <summary>
        /// Gets the Default TX sweep step in kHz
        /// </summary>
        public Double DefaultTxSweepStep_kHz
        {
            get
            {
                return m_defaults == null ? 200.0 : m_defaults.Get<Double>("SweepStep_kHz", 200.0);
            }

        }

        /// <summary>
        /// Gets the Default number of power samples per sweep frequency. default 3000 samples.
        /// </summary>
        public Int32 DefaultSamples
        {
            get
            {
                return m_defaults == null ? 3000 : m_defaults.Get<Int32>("Samples", 3000);
            }
        }

        /// <summary>
        /// Gets the Default whether low noise spectrum monitor is selected. Default value is disabled.
        /// </summary>
        public Boolean DefaultLowNoiseSpectrumMonitor
        {
            get
            {
                return m_defaults == null ? false : m_defaults.Get<Boolean>("LowNoiseSpectrumMonitor", false);
            }
           
        }

        /// <summary>
        /// Gets the Default whether Peak Hold is enabled for analog inputs. Default value is disabled.
        /// </summary>
        public Boolean DefaultPeakHold
        {
            get
            {
                return m_defaults == null ? false : m_defaults.Get<Boolean>("PeakHold", false);
            }

        }

        /// <summary>
        /// Gets the Default TX powers linked. Default value is enabled.
        /// </summary>
        public Boolean DefaultTxPowersLinked
        {
            get
            {
                return m_defaults == null ? true : m_defaults.Get<Boolean>("TxPowersLinked", true);
            }

        }

        /// <summary>
        /// Gets the Default Production Test Name. Default value is empty string.
        /// </summary>
        public String DefaultProductionTestName
        {
            get
            {
                return m_defaults == null ? "" : m_defaults.Get<String>("ProductionTestName", "");
            }

        }

        /// <summary>
        /// Gets defaults Rx
        /// </summary>
        public RxState DefaultRx
        {
            get 
            {
                if(m_defaultRx == null && m_defaults != null)
                {
                    // The RxState built here is writable, so setting its values changes the bag
                    // read from m_defaults.
                    m_defaultRx = new RxState(m_defaults.Get<PropertyBag>("Rx", () => { return new PropertyBag(); }));
                }
                return m_defaultRx;
            }
        }

        /// <summary>
        /// Gets default Tx
        /// </summary>
        public Dictionary<TransmitterID, TxState> DefaultTx
        {
            get
            {
                if(m_defaultTx == null && m_defaults != null)
                {
                    m_defaultTx = new Dictionary<TransmitterID, TxState>();
                    // The defaults use the same per-transmitter key names as Init, so saved and
                    // default Tx sections line up entry for entry.
                    foreach (var tx in Enum.GetValues(typeof(TransmitterID)))
                    {
                        m_defaultTx[(TransmitterID)tx] = new TxState(m_defaults.Get<PropertyBag>(((TransmitterID)tx).ToString(), () => { return new PropertyBag(); }));
                    }
                }
                return m_defaultTx;
            }
        }  

        /// <summary>
        /// Gets default Rtf
        /// </summary>
        public RtfState DefaultRtf
        {
            get
            {
                if(m_defaultRtf == null && m_defaults != null)
                {
                    m_defaultRtf = new RtfState(m_defaults.Get<PropertyBag>("RTF", () => { return new PropertyBag(); }));
                }
                return m_defaultRtf;
            }
        }
        
        /// <summary>
        /// Rx state
        /// </summary>
        public class RxState
        {
            /// <summary>
            /// Shared with the owning store: every setter writes straight into this bag, and no
            /// copy is kept.
            /// </summary>
            private PropertyBag m_props;
            private bool        m_readyOnly;

            /// <summary>
            /// Constructor.
            /// </summary>
            public RxState(PropertyBag props) : this(props, false)
            {
            }

            /// <summary>
            /// Constructor.
            /// </summary>
            public RxState(PropertyBag props, Boolean readOnly)
            {
                m_props = props;
                m_readyOnly = readOnly;
            }

            /// <summary>
            /// Get/Set the Rx sweep range.
            /// </summary>
            public Range SweepRange_kHz
            {
                get
                {
                    return m_props.Get<Range>("SweepRange_kHz", Range.Empty);
                }

                set
                {
                    // The read-only flag is checked only in setters; getters always read through.
                    if(m_readyOnly)
                    {
                        throw new InvalidOperationException("RxState is read only.");
                    }
                    m_props.Set<Range>("SweepRange_kHz", value);
                }
            }

            /// <summary>
            /// Get/Set the Rx sweep step
            /// </summary>
            public Double SweepStep_kHz
            {
                get
                {
                    return m_props.Get<Double>("SweepStep_kHz", 200.0);
                }

                set
                {
                    if(m_readyOnly)
                    {
                        throw new InvalidOperationException("RxState is read only.");
                    }
                    m_props.Set<Double>("SweepStep_kHz", value);
                }
            }
        }

        /// <summary>
        /// Tx state
        /// </summary>
        public class TxState
        {
            private PropertyBag m_props;
            private bool        m_readyOnly;

            /// <summary>
            /// Constructor.
            /// </summary>
            public TxState(PropertyBag props) : this(props, false)
            {
            }

            /// <summary>
            /// Constructor.
            /// </summary>
            public TxState(PropertyBag props, Boolean readOnly)
            {
                m_props = props;
                m_readyOnly = readOnly;
            }
            
            /// <summary>
            /// Gets/Sets the Tx Frequency, RTF Only
            /// </summary>
            public Double Frequency_kHz
            {
                get
                {
                    // Zero is returned when no frequency has been stored.
                    return m_props.Get<Double>("Frequency_kHz", 0);
                }

                set
                {
                    if(m_readyOnly)
                    {
                        throw new InvalidOperationException("TxState is read only.");
                    }
                    m_props.Set<Double>("Frequency_kHz", value);
                }
            }
            
            /// <summary>
            /// Get/Set the Tx sweep range.
            /// </summary>
            public Range SweepRange_kHz
            {
                get
                {
                    return m_props.Get<Range>("SweepRange_kHz", Range.Empty);
                }

                set
                {
                    if(m_readyOnly)
                    {
                        throw new InvalidOperationException("TxState is read only.");
                    }
                    m_props.Set<Range>("SweepRange_kHz", value);
                }
            }

            /// <summary>
            /// Gets/Sets Tx power per band
            /// </summary>
            public Double PowerSetpoint_dBm
            {
                get
                {
                    return m_props.Get<Double>("PowerSetpoint_dBm", 0.0);
                }

                set
                {
                    if(m_readyOnly)
                    {
                        throw new InvalidOperationException("TxState is read only.");
                    }
                    m_props.Set<Double>("PowerSetpoint_dBm", value);
                }
            }
        }

        /// <summary>
        /// Return the last known BPIM values. This is used during RTF.
        /// </summary>
        public class RtfState
        {
            private PropertyBag m_props;
            private bool        m_readyOnly;
            /// <summary>
            /// A cache of the stored array, filled on first get; null means not loaded yet.
            /// </summary>
            private List<Platform.Pim.Product> m_rtfproducts;

            /// <summary>
            /// Constructor.
            /// </summary>
            public RtfState(PropertyBag props) : this(props, false)
            {
            }

            /// <summary>
            /// Constructor.
            /// </summary>
            public RtfState(PropertyBag props, Boolean readOnly)
            {
                m_props = props;
                m_readyOnly = readOnly;
            }

            /// <summary>
            /// Gets or Sets the RTF port.
            /// </summary>
            public Platform.Pim.FrontPort RtfPort
            {
                get
                {
                    // Ports not yet stored all report A1, so an unset port cannot be told apart
                    // from one set to A1.
                    return m_props.Get<Platform.Pim.FrontPort>("RTFPort", Platform.Pim.FrontPort.Port1);
                }

                set
                {
                    if(m_readyOnly)
                    {
                        throw new InvalidOperationException("RTFState is read only.");
                    }
                    m_props.Set<Platform.Pim.FrontPort>("RTFPort", value);
                }
            }

            /// <summary>
            /// Gets or Sets the RTF Tx Port
            /// </summary>
            public Platform.Pim.FrontPort RtfTxPort
            {
                get
                {
                    return m_props.Get<Platform.Pim.FrontPort>("RTFTxPort", Platform.Pim.FrontPort.Port1);
                }

                set
                {
                    if(m_readyOnly)
                    {
                        throw new InvalidOperationException("RTFState is read only.");
                    }
                    m_props.Set<Platform.Pim.FrontPort>("RTFTxPort", value);
                }
            }

            /// <summary>
            /// Gets or Sets the RTF Rx Port
            /// </summary>
            public Platform.Pim.FrontPort RtfRxPort
            {
                get
                {
                    return m_props.Get<Platform.Pim.FrontPort>("RTFRxPort", Platform.Pim.FrontPort.Port1);
                }

                set
                {
                    if(m_readyOnly)
                    {
                        throw new InvalidOperationException("RTFState is read only.");
                    }
                    m_props.Set<Platform.Pim.FrontPort>("RTFRxPort", value);
                }
            }

            /// <summary>
            /// Gets or Sets the maximum RTF distance
            /// </summary>
            public Double RtfMaxDistance_m
            {
                get
                {
                    // The stored key is "RTFRange_m" although the property is named for a maximum
                    // distance. Keep the key as it is so saved values still load.
                    return m_props.Get<Double>("RTFRange_m", 100.0);
                }

                set
                {
                    if(m_readyOnly)
                    {
                        throw new InvalidOperationException("RTFState is read only.");
                    }
                    m_props.Set<Double>("RTFRange_m", value);
                }
            }

            /// <summary>
            /// Gets or Sets RTF cable velocity factor
            /// </summary>
            public Double RtfVelocityFactor
            {
                get
                {
                    return m_props.Get<Double>("RTFVelocityFactor", 0.82);
                }

                set
                {
                    if(m_readyOnly)
                    {
                        throw new InvalidOperationException("RTFState is read only.");
                    }
                    m_props.Set<Double>("RTFVelocityFactor", value);
                }
            }

            /// <summary>
            /// Gets or Sets the IM products used during RTF
            /// </summary>
            public List<Platform.Pim.Product> RtfImProducts
            {
                get
                {
                    if(m_rtfproducts == null)
                    {
                        // An empty stored array falls back to IM3L, so the returned list is never
                        // empty after loading. The fallback exists only in memory until the setter
                        // saves a list.
                        m_rtfproducts = new List<Platform.Pim.Product>(m_props.Get<Platform.Pim.Product[]>("RTFIMProducts", () => { return new Platform.Pim.Product[] {}; }));
                        //Default will be IM3L
                        if (m_rtfproducts.Count == 0) {
                            m_rtfproducts.Add(Platform.Pim.Product.ByName("IM3L")); 
                        }
                    }
                    return m_rtfproducts;
                }

                // Only the setter checks the read-only flag. The list returned by the getter can
                // still be changed in memory, but that change is not saved.
                set
                {
                    if(m_readyOnly)
                    {
                        throw new InvalidOperationException("RTFState is read only.");
                    }
                    m_rtfproducts = value;
                    // A null value throws here after the cache is cleared, and the next get
                    // reloads from the store.
                    m_props.Set<Platform.Pim.Product[]>("RTFIMProducts", m_rtfproducts.ToArray());
                }
            }

            /// <summary>
            /// Gets or Sets the range of TX1L frequencies in kHz
            /// </summary>
            public Range RtfTx1FrequencyRange_kHz
            {
                get
                {
                    // The stored key says "Tone1" while the property says "Tx1". Renaming either
                    // one breaks reading values that were saved under the old key.
                    return m_props.Get<Range>("RTFTone1FrequencyRange_kHz", Range.Empty);
                }

                set
                {
                    if(m_readyOnly)
                    {
                        throw new InvalidOperationException("RTFState is read only.");
                    }
                    m_props.Set<Range>("RTFTone1FrequencyRange_kHz", value);
                }
            }

            /// <summary>
            /// Gets or Sets the range of TX2 frequencies in kHz
            /// </summary>
            public Range RtfTx2FrequencyRange_kHz
            {
                get
                {
                    return m_props.Get<Range>("RTFTone2FrequencyRange_kHz", Range.Empty);
                }

                set
                {
                    if(m_readyOnly)
                    {
                        throw new InvalidOperationException("RTFState is read only.");
                    }
                    m_props.Set<Range>("RTFTone2FrequencyRange_kHz", value);
                }
            }

            /// <summary>
            /// Gets or Sets whether to perform return loss sweeps as part of RTF
            /// </summary>
            public Boolean RtfPerformReturnLossSweep
            {
                get
                {
                    return m_props.Get<Boolean>("RTFPerformRLSweep", true);
                }

                set
                {
                    if (m_readyOnly)
                    {
                        throw new InvalidOperationException("RTFState is read only.");
                    }
                    m_props.Set<Boolean>("RTFPerformRLSweep", value);
                }
            }
            
            /// <summary>
            /// Gets or Sets the range of return loss frequencies in kHz
            /// </summary>
            public Range RtfRlFrequencyRange_kHz
            {
                get
                {
                    return m_props.Get<Range>("RTFRLFrequencyRange_kHz", Range.Empty);
                }

                set
                {
                    if(m_readyOnly)
                    {
                        throw new InvalidOperationException("RTFState is read only.");
                    }
                    m_props.Set<Range>("RTFRLFrequencyRange_kHz", value);
                }
            }

            /// <summary>
            /// Gets or Sets the minimum reference power used during RTF for PIM in dBm
            /// </summary>
            public Double RtfPimReference_dBm
            {
                get
                {
                    return m_props.Get<Double>("RTFPIMReference_dBm", -120.0);
                }

                set
                {
                    if(m_readyOnly)
                    {
                        throw new InvalidOperationException("RTFState is read only.");
                    }
                    m_props.Set<Double>("RTFPIMReference_dBm", value);
                }
            }
 
            /// <summary>
            /// Gets or Sets the minimum reference used during RTF for return loss in dB
            /// </summary>
            public Double RtfRlReference_dB
            {
                get
                {
                    return m_props.Get<Double>("RTFRLReference_dB", -60.0);
                }

                set
                {
                    if(m_readyOnly)
                    {
                        throw new InvalidOperationException("RTFState is read only.");
                    }
                    m_props.Set<Double>("RTFRLReference_dB", value);
                }
            }
        }
    }
}
