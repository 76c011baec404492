/*
 * Holds the serializable state of an IPA: mode, clock, the selected port configuration and band,
 * per-transmitter and receiver readings, battery, RTF details and test flags. The constructor
 * creates each nested object, with one TxData for every TransmitterID. In a new instance only
 * reference-typed leaves such as strings, SweepRange_kHz and CalibrationKeys start null. Compiler
 * warnings are disabled for the whole file.
 */
using System;
using Gardezo.Platform;
using Range = Gardezo.Platform.Range;
using Gardezo.Platform.Pim;
using Newtonsoft.Json;
using System.Collections.Generic;

#pragma warning disable

namespace Gardezo.IpaCommon
{
	/// <summary>
	/// The state information associated with an interference phase analyzer (IPA).
	/// </summary>
	[Serializable]
	[Preserve(AllMembers = true)]
	public class IpaData
	{
		public IpaData()
		{
			Tx = new Dictionary<TransmitterID, TxData>();
			foreach (TransmitterID id in Enum.GetValues(typeof(TransmitterID)))
				Tx[id] = new TxData();
			Rx = new RxData();
			Battery = new BatteryData();
			Rtf = new RtfData();
		}

		public string CCID { get; set; }
		public bool Locked { get; set; }
		public ModeId Mode { get; set; }
		public DateTime Clock { get; set; }
		public int PortConfigurationId { get; set; }
		public string BandName { get; set; }
		public Dictionary<TransmitterID, TxData> Tx { get; set; }
		public RxData Rx { get; set; }
		public BatteryData Battery { get; set; }
		public RtfData Rtf { get; set; }
		public bool Testing { get; set; }
		public Disablement TestingDisablements { get; set; }
		/// <summary>
		/// Computed on each read rather than stored: true only when TestingDisablements equals
		/// Disablement.None.
		/// </summary>
		public bool TestingEnabled => TestingDisablements == Disablement.None;
		public int TestTimer_ms { get; set; }
		public Interruption? Interruption { get; set; }
		public bool RecordResultEnabled { get; set; }
		public bool RecordPlotEnabled { get; set; }
		public bool EnteringSleepSoon { get; set; }
		public bool ReportsLocked { get; set; }
		public bool SingleToneCw { get; set; }

		/// <summary>
		/// The transmitter-specific state information owned by the IPA.
		/// </summary>
		[Serializable]
		[Preserve(AllMembers = true)]
		public class TxData
		{
			public TxData()
			{
			}

			public bool Enabled { get; set; }
			public bool On { get; set; }
			public double PowerSetpoint_dBm { get; set; }
			public double? Power_dBm { get; set; }
			public bool PowerOk { get; set; }
			public double Frequency_kHz { get; set; }
			/// <summary>
			/// Range here is the Gardezo.Platform type, aliased to avoid a clash with System.Range.
			/// </summary>
			public Range SweepRange_kHz { get; set; }
			public double SweepFixedFrequency_kHz { get; set; }
			public double IsolatorTemp_C { get; set; }
			public double HpaTemp_C { get; set; }
		}

		/// <summary>
		/// The receiver-specfic state information owned by the IPA.
		/// </summary>
		[Serializable]
		[Preserve(AllMembers = true)]
		public class RxData
		{
			public RxData()
			{
			}

			public double Frequency_kHz { get; set; }
			public double? Power_dBm { get; set; }
			public double? PeakPower_dBm { get; set; }
			public int Product { get; set; }
		}

		/// <summary>
		/// The battery-specific state information owned by the IPA.
		/// </summary>
		[Serializable]
		[Preserve(AllMembers = true)]
		public class BatteryData
		{
			public BatteryData()
			{
			}

			public double Voltage { get; set; }
			public int Percentage { get; set; }
			public bool Charging { get; set; }
			public double Temperature_C { get; set; }
		}

		/// <summary>
		/// The RTF-specific state information of the IPA.
		/// </summary>
		[Serializable]
		[Preserve(AllMembers = true)]
		public class RtfData
		{
			public RtfData()
			{
			}

			public string Model { get; set; }
			public string SerialNumber { get; set; }
			public string FwVersion { get; set; }
						
			public DateTime CalibrationDate { get; set; }
			public DateTime CalibrationDueDate { get; set; }
			public int? CalibrationEventId { get; set; }
			public DtpState State { get; set; }
			/// <summary>
			/// Not created by the constructor, so it is null until assigned.
			/// </summary>
			public List<int> CalibrationKeys { get; set; }
			public bool Calibrated { get; set; }
			public Disablement CalibrationDisablements { get; set; }
			/// <summary>
			/// Computed on each read: true only when CalibrationDisablements equals
			/// Disablement.None.
			/// </summary>
			public bool CalibrationEnabled => CalibrationDisablements == Disablement.None;
			public double Progress { get; set; }

			public double Range_m { get; set; }
			public double VelocityFactor { get; set; }
		}
	}
}
#pragma warning restore
