/*
 * Keeps the persisted settings of a PIM measurement server on top of the State base class. Each
 * value is read and written through the inherited m_props property bag, and the Default* members
 * read the separate m_defaults bag instead. Init builds the receiver, per-transmitter and RTF
 * sub-state objects over nested bags, then clears the cached collections so they are re-read
 * lazily. Port maps and cable losses are stored as 'key:value' string arrays and converted to
 * dictionaries by the private helpers, while products are stored as arrays. Collection getters
 * cache their parsed result, and only their setters write back to the bag.
 */
using System;
using System.Collections.Generic;

using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

using System.Linq;

using Mirotix.Platform.PIM;

using Mirotix.Platform;

namespace Gardezo.BPIM
{
	/// <summary>
	/// Every setting is addressed by a string key, so renaming a key leaves values already stored
	/// under the old key unread.
	/// </summary>
	class BPIMState : State
	{
		public BPIMState(string defaultsFileName = null) : base(defaultsFileName)
		{
		}
		/// <summary>
		/// Creates one TxState per TransmitterID value, each over a nested bag named by the enum
		/// member's ToString, so adding an enum member adds a bag key. Missing nested bags are
		/// replaced by empty ones. Nulling the four cache fields forces their getters to parse
		/// m_props again on next access.
		/// </summary>
		protected override void Init()
		{
			Rx = new RxState(this.m_props.Get<PropertyBag>("Rx", () => { return new PropertyBag(); }));
			Tx = new Dictionary<TransmitterID, TxState>();
			foreach(TransmitterID transmitter in Enum.GetValues(typeof(TransmitterID)))
			{
				Tx[transmitter] = new TxState(this.m_props.Get<PropertyBag>(transmitter.ToString(),() => { return new PropertyBag(); }));
			}
			m_products = null;
			m_rxPorts = null;
			m_txPorts = null;
			m_testPortCableLosses_dB = null;
			RTF = new RTFState(this.m_props.Get<PropertyBag>("RTF", () => { return new PropertyBag();}));
		}

		public Dictionary<TransmitterID, TxState> Tx { get; private set; }

		public RxState Rx { get; private set; }

		private List<Product> m_products;
		/// <summary>
		/// The getter copies the stored array into a list once and then keeps returning that same
		/// list. Changing the list in place does not reach m_props until the setter is called. The
		/// setter calls ToArray, so it needs a non-null list.
		/// </summary>
		public List<Product> Products
		{
			get
			{
				if(m_products == null)
				{
					m_products = new List<Product>(this.m_props.Get<Product[]>("Products", () => new Product[] { }));
				}
				return m_products;
			}
			set
			{
				m_products = value;
				this.m_props.Set("Products", m_products.ToArray());
			}
		}

		Dictionary<string, FrontPort> m_rxPorts;
		/// <summary>
		/// Maps a band name to a front port. If a stored entry is malformed, the read throws and
		/// the cache stays null, so the next read parses again.
		/// </summary>
		public Dictionary<string, FrontPort> RxPorts
		{
			get
			{
				if (m_rxPorts == null)
				{
					m_rxPorts = ArrayToPorts(m_props.Get<string[]>("RxPorts", () => new string[] { }));
				}
				return m_rxPorts;
			}
			set
			{
				m_rxPorts = value;
				m_props.Set("RxPorts", PortsToArray(m_rxPorts));
			}
		}

		Dictionary<string, FrontPort> m_txPorts;
		public Dictionary<string, FrontPort> TxPorts
		{
			get
			{
				if (m_txPorts == null)
				{
					m_txPorts = ArrayToPorts(m_props.Get<string[]>("TxPorts", () => new string[] { }));
				}
				return m_txPorts;
			}
			set
			{
				m_txPorts = value;
				m_props.Set("TxPorts", PortsToArray(m_txPorts));
			}
		}

		Dictionary<FrontPort, double> m_testPortCableLosses_dB;
		/// <summary>
		/// Same lazy pattern as RxPorts, but keyed by port with a loss value in dB, stored as
		/// 'FrontPort:loss' strings.
		/// </summary>
		public Dictionary<FrontPort, double> TestPortCableLosses_dB
		{
			get
			{
				if(m_testPortCableLosses_dB == null)
				{
					m_testPortCableLosses_dB = ArrayToPortCableLosses(m_props.Get<string[]>("TestPortCableLosses_dB", () => new string[] { }));
				}
				return m_testPortCableLosses_dB;
			}
			set
			{
				m_testPortCableLosses_dB = value;
				m_props.Set("TestPortCableLosses_dB", PortCableLossesToArray(m_testPortCableLosses_dB));
			}
		}

		/// <summary>
		/// Inverse of ArrayToPorts: key "B" with a port prints as "B:" plus the enum name, which
		/// Enum.Parse reads back. A key containing ':' would split into three parts and be rejected
		/// on reload.
		/// </summary>
		private string[] PortsToArray(Dictionary<string,FrontPort> ports)
		{
			return ports.Select(pair => (pair.Key + ":" + pair.Value)).ToArray();
		}

		/// <summary>
		/// Each entry must split on ':' into exactly two parts, or FormatException is thrown.
		/// Enum.Parse matches the port name case-sensitively and throws for unknown names, and a
		/// repeated band makes Dictionary.Add throw ArgumentException. An empty array gives an
		/// empty dictionary.
		/// </summary>
		private Dictionary<string,FrontPort> ArrayToPorts(string[] a)
		{
			Dictionary<string, FrontPort> result = new Dictionary<string,FrontPort>();
			foreach(string entry in a)
			{
				string[] s = entry.Split(':');
				if(s.Length != 2)
				{
					throw new FormatException(string.Format("Unable to parse '{0}'. Format is 'Band:FrontPort'", entry));
				}
				result.Add(s[0], (FrontPort)Enum.Parse(typeof(FrontPort), s[1]));
			}
			return result;
		}

		/// <summary>
		/// Uses the invariant culture so that 1.5 dB is written as 'Port:1.5' on every locale.
		/// ArrayToPortCableLosses parses with the same culture, so both sides must stay matched.
		/// </summary>
		private string[] PortCableLossesToArray(Dictionary<FrontPort, double> portCableLosses)
		{
			return portCableLosses.Select(pair => (pair.Key + ":" + pair.Value.ToString(System.Globalization.CultureInfo.InvariantCulture))).ToArray();
		}

		/// <summary>
		/// Parses 'FrontPort:loss' entries. Too many or too few ':' parts, an unknown port name or
		/// a repeated port all throw, as in ArrayToPorts.
		/// </summary>
		private Dictionary<FrontPort, double> ArrayToPortCableLosses(string[] a)
		{
			Dictionary<FrontPort, double> result = new Dictionary<FrontPort, double>();
			foreach (string entry in a)
			{
				string[] s = entry.Split(':');
				if (s.Length != 2)
				{
					throw new FormatException(string.Format("Unable to parse '{0}'. Format is 'FrontPort:TestPortCableLoss'", entry));
				}
				result.Add((FrontPort)Enum.Parse(typeof(FrontPort), s[0]), Convert.ToDouble(s[1], System.Globalization.CultureInfo.InvariantCulture));
			}
			return result;
		}



		/// <summary>
		/// Stored as the enum's name rather than its number, so the stored text survives reordering
		/// of ModeID members.
		/// </summary>
		public ModeID Mode
		{
			get
			{
				string modeString = m_props.Get<string>("Mode", "Time");
				ModeID mode = ModeID.Time;
				// Parsing ignores case. If the string does not parse, TryParse overwrites mode
				// with ModeID's zero value.
				Enum.TryParse(modeString, true, out mode);
				return mode;
			}
			set
			{
				m_props.Set<string>("Mode", value.ToString());
			}
		}

		/// <summary>
		/// Top-level key, separate from the SweepStep_kHz that RxState keeps in the nested "Rx"
		/// bag.
		/// </summary>
		public double SweepStep_kHz
		{
			get { return m_props.Get<double>("SweepStep_kHz", 200); }
			set { m_props.Set<double>("SweepStep_kHz", value); }
		}

		public int Samples
		{
			get { return m_props.Get<int>("Samples", 6000); }
			set { m_props.Set<int>("Samples", value); }
		}

		public bool LowNoiseSpectrumMonitor
		{
			get { return m_props.Get<bool>("LowNoiseSpectrumMonitor", false); }
			set { m_props.Set<bool>("LowNoiseSpectrumMonitor", value); }
		}

		public bool PeakHold
		{
			get { return m_props.Get<bool>("PeakHold", false); }
			set { m_props.Set<bool>("PeakHold", value); }
		}

		public RTFState RTF { get; private set; }

		/// <summary>
		/// Wraps a nested bag. Each setter checks m_readyOnly first, so a read-only instance throws
		/// InvalidOperationException before anything is written. Every RxState created in this file
		/// uses the one-argument, writable constructor.
		/// </summary>
		public class RxState
		{
			public RxState(PropertyBag props) : this(props, false)
			{
			}
			public RxState(PropertyBag props, bool readOnly)
			{			
				m_props = props;
				m_readyOnly = readOnly;
			}
			public Gardezo.Platform.Range SweepRange_kHz
			{
				// Absent keys read as Range.Empty.
				get { return m_props.Get<Range>("SweepRange_kHz", Range.Empty); }
				set
				{
					if (m_readyOnly)
						throw new InvalidOperationException("RxState is read only.");
					m_props.Set<Range>("SweepRange_kHz", value);
				}
			}
			public double SweepStep_kHz
			{
				get { return m_props.Get<double>("SweepStep_kHz", 200); }
				set
				{
					if (m_readyOnly)
						throw new InvalidOperationException("RxState is read only.");
					m_props.Set<double>("SweepStep_kHz", value);
				}
			}
			PropertyBag m_props;
			bool m_readyOnly;
		}

		/// <summary>
		/// Per-transmitter settings. Frequency and power setpoint read as 0 when their keys are
		/// absent from the nested bag.
		/// </summary>
		public class TxState
		{
			public TxState(PropertyBag props) : this(props, false)
			{
			}
			public TxState(PropertyBag props, bool readOnly)
			{			
				this.m_props = props;
				this.m_readyOnly = readOnly;
			}
			public double Frequency_kHz
			{
				get { return m_props.Get<double>("Frequency_kHz", 0); }
				set
				{
					if (m_readyOnly)
						throw new InvalidOperationException("TxState is read only.");
					m_props.Set<double>("Frequency_kHz", value);
				}
			}
			public Range SweepRange_kHz
			{
				get { return m_props.Get<Range>("SweepRange_kHz", Range.Empty); }
				set
				{
					if (m_readyOnly)
						throw new InvalidOperationException("TxState is read only.");
					m_props.Set<Range>("SweepRange_kHz", value);
				}
			}
			public double PowerSetpoint_dBm
			{
				get { return m_props.Get<double>("PowerSetpoint_dBm", 0); }
				set
				{
					if (m_readyOnly)
						throw new InvalidOperationException("TxState is read only.");
					m_props.Set<double>("PowerSetpoint_dBm", value);
				}
			}

			PropertyBag m_props;
			bool m_readyOnly;
		}

		/// <summary>
		/// Several properties here use bag keys that differ from their names, so the key strings,
		/// not the property names, decide which stored values are found.
		/// </summary>
		public class RTFState
		{
			public RTFState(PropertyBag props) : this(props, false)
			{
			}
			public RTFState(PropertyBag props, bool readOnly)
			{
				this.m_props = props;
				this.m_readyOnly = readOnly;
			}

			/// <summary>
			/// Stored under "RTFRange_m" and defaults to 100 m when absent.
			/// </summary>
			public double RTFMaxDistance_m
			{
				get { return m_props.Get<double>("RTFRange_m", 100.0); }
				set
				{
					if (m_readyOnly)
						throw new InvalidOperationException("RTFState is read only.");
					m_props.Set<double>("RTFRange_m", value);
				}
			}

			public double RTFVelocityFactor
			{
				get { return m_props.Get<double>("RTFVelocityFactor", 0.82); }
				set
				{
					if (m_readyOnly)
						throw new InvalidOperationException("RTFState is read only.");
					m_props.Set<double>("RTFVelocityFactor", value);
				}
			}

			List<Product> m_rtfproducts;
			/// <summary>
			/// When the stored array is empty, IM3L is added to the cached list only. It reaches
			/// the bag only if the setter is later called with the list.
			/// </summary>
			public List<Product> RTFIMProducts
			{
				get
				{
					if (m_rtfproducts == null)
					{
						m_rtfproducts = new List<Product>(this.m_props.Get<Product[]>("RTFIMProducts", () => new Product[] { }));
						if(m_rtfproducts.Count == 0)
						{
							m_rtfproducts.Add(Product.ByName("IM3L"));
						}
					}
					return m_rtfproducts;
				}
				set
				{
					if (m_readyOnly)
						throw new InvalidOperationException("RTFState is read only.");
					m_rtfproducts = value;
					this.m_props.Set("RTFIMProducts", m_rtfproducts.ToArray());
				}
			}

			/// <summary>
			/// Stored under the "RTFTone1Frequency_kHz" key.
			/// </summary>
			public double RTFFixedToneFrequency_kHz
			{
				get { return m_props.Get<double>("RTFTone1Frequency_kHz", 0); }
				set
				{
					if (m_readyOnly)
						throw new InvalidOperationException("RTFState is read only.");
					m_props.Set<double>("RTFTone1Frequency_kHz", value);
				}
			}

			/// <summary>
			/// Stored under the "RTFTone2FrequencyRange_kHz" key.
			/// </summary>
			public Range RTFSweptFrequencyRange_kHz
			{
				get { return m_props.Get<Range>("RTFTone2FrequencyRange_kHz", Range.Empty); }
				set
				{
					if (m_readyOnly)
						throw new InvalidOperationException("RTFState is read only.");
					m_props.Set<Range>("RTFTone2FrequencyRange_kHz", value);
				}
			}

			public bool RTFPerformRLSweep
			{
				get { return m_props.Get<bool>("RTFPerformRLSweep", true); }
				set
				{
					if (m_readyOnly)
						throw new InvalidOperationException("RTFState is read only.");
					m_props.Set<bool>("RTFPerformRLSweep", value);
				}
			}

			public Range RTFRLFrequencyRange_kHz
			{
				get { return m_props.Get<Range>("RTFRLFrequencyRange_kHz", Range.Empty); }
				set
				{
					if (m_readyOnly)
						throw new InvalidOperationException("RTFState is read only.");
					m_props.Set<Range>("RTFRLFrequencyRange_kHz", value);
				}
			}

			public double RTFPIMReference_dBm
			{
				get { return m_props.Get<double>("RTFPIMReference_dBm", -120); }
				set
				{
					if (m_readyOnly)
						throw new InvalidOperationException("RTFState is read only.");
					m_props.Set<double>("RTFPIMReference_dBm", value);
				}
			}

			public double RTFRLReference_dB
			{
				get { return m_props.Get<double>("RTFRLReference_dB", -60); }
				set
				{
					if (m_readyOnly)
						throw new InvalidOperationException("RTFState is read only.");
					m_props.Set<double>("RTFRLReference_dB", value);
				}
			}

			PropertyBag m_props;
			bool m_readyOnly;

		}

		/// <summary>
		/// These caches are filled from m_defaults on first read and kept afterwards. While
		/// m_defaults is null they stay null, so callers get null rather than an empty map.
		/// </summary>
		Dictionary<string, FrontPort> m_defaultRxPorts;
		Dictionary<string, FrontPort> m_defaultTxPorts;
		Dictionary<FrontPort, double> m_defaultTestPortCableLosses_dB;
		/// <summary>
		/// Parsed with the same rules and exceptions as RxPorts. There is no setter, so defaults
		/// are never written.
		/// </summary>
		public Dictionary<string, FrontPort> DefaultRxPorts
		{
			get
			{
				if (m_defaultRxPorts == null && m_defaults != null)
				{
					m_defaultRxPorts = ArrayToPorts(m_defaults.Get<string[]>("RxPorts", () => new string[] { }));
				}
				return m_defaultRxPorts;
			}
		}

		public Dictionary<string, FrontPort> DefaultTxPorts
		{
			get
			{
				if (m_defaultTxPorts == null && m_defaults != null)
				{
					m_defaultTxPorts = ArrayToPorts(m_defaults.Get<string[]>("TxPorts", () => new string[] { }));
				}
				return m_defaultTxPorts;
			}
		}

		public Dictionary<FrontPort, double> DefaultTestPortCableLosses_dB
		{
			get
			{
				if (m_defaultTestPortCableLosses_dB == null && m_defaults != null)
				{
					m_defaultTestPortCableLosses_dB = ArrayToPortCableLosses(m_defaults.Get<string[]>("TestPortCableLosses_dB", () => new string[] { }));
				}
				return m_defaultTestPortCableLosses_dB;
			}
		}

		public ModeID DefaultMode
		{
			get
			{
				// Without a defaults store the result is Time.
				ModeID m = ModeID.Time;
				// The parse ignores case. A failed parse leaves m as ModeID's zero value.
				if (m_defaults != null) Enum.TryParse(m_defaults.Get<string>("Mode", "Time"), true, out m);
				return m;
			}
		}
		public double DefaultSweepStep_kHz
		{
			get { return m_defaults == null ? 200 : m_defaults.Get<double>("SweepStep_kHz", 200); }
		}
		public int DefaultSamples
		{
			// Falls back to 3000 both when there is no defaults store and when the key is missing
			// from it.
			get { return m_defaults == null ? 3000 : m_defaults.Get<int>("Samples", 3000); }
		}

		public bool DefaultLowNoiseSpectrumMonitor
		{
			get { return m_defaults == null ? false : m_defaults.Get<bool>("LowNoiseSpectrumMonitor", false); }
		}

		RxState m_defaultRx;
		/// <summary>
		/// Returns null without a defaults store; otherwise returns a writable RxState over the
		/// defaults' "Rx" bag.
		/// </summary>
		public RxState DefaultRx
		{
			get
			{
				if(m_defaultRx == null && m_defaults != null)
				{
					m_defaultRx = new RxState(m_defaults.Get<PropertyBag>("Rx", () => { return new PropertyBag(); }));
				}
				return m_defaultRx;
			}
		}

		Dictionary<TransmitterID, TxState> m_defaultTx;
		/// <summary>
		/// Built the same way as Tx in Init, one entry per TransmitterID value, but read from
		/// m_defaults. Returns null without a defaults store.
		/// </summary>
		public Dictionary<TransmitterID, TxState> DefaultTx
		{
			get
			{
				if (m_defaultTx == null && m_defaults != null)
				{
					m_defaultTx = new Dictionary<TransmitterID, TxState>();
					foreach (TransmitterID transmitter in Enum.GetValues(typeof(TransmitterID)))
					{
						m_defaultTx[transmitter] = new TxState(m_defaults.Get<PropertyBag>(transmitter.ToString(), () => { return new PropertyBag(); }));
					}
				}
				return m_defaultTx;
			}
		}

		RTFState m_defaultRTF;
		/// <summary>
		/// Returns null without a defaults store; otherwise returns an RTFState over the defaults'
		/// "RTF" bag, so its getters apply the same fallbacks as RTF.
		/// </summary>
		public RTFState DefaultRTF
		{
			get
			{
				if (m_defaultRTF == null && m_defaults != null)
				{
					m_defaultRTF = new RTFState(m_defaults.Get<PropertyBag>("RTF", () => { return new PropertyBag(); }));
				}
				return m_defaultRTF;
			}
		}
	}
}
