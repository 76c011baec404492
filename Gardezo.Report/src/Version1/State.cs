using System;
using System.Xml.Serialization;
using Gardezo.Platform;
using Range = Gardezo.Platform.Range;

namespace Gardezo.Report.Version1
{
	/// <summary>
	///   Instrument settings under which report items were measured. Items refer to a state by ID,
	///   and equal states are shared within a bundle.
	/// </summary>
	[Serializable]
	public class State
	{
		[XmlAttribute("ID")]
		public Guid ID { get; set; }

		public double PIMThreshold_dBm { get; set; }
		public double RLThreshold_dB { get; set; }

		public double Tx1Frequency_kHz { get; set; }
		public Range Tx1FrequencyRange_kHz { get; set; }
		public double Tx2Frequency_kHz { get; set; }
		public Range Tx2FrequencyRange_kHz { get; set; }
		public double IMFrequency_kHz { get; set; }
		public Range RxFrequencyRange_kHz { get; set; }

		public int Product { get; set; }
		public string Band { get; set; }

		public double PowerSetpoint1_dBm { get; set; }
		public double PowerSetpoint2_dBm { get; set; }
		public bool Tx1Enabled { get; set; }
		public bool Tx2Enabled { get; set; }

		public double RTFRange_m { get; set; }

		public string TxPort { get; set; }
		public string RxPort { get; set; }

		/// <summary>
		///   True when every setting still has the value a new State gives it.
		/// </summary>
		public bool IsEmpty => Equals(new State());

		public State()
		{
			ID = Guid.NewGuid();
		}

		/// <summary>
		///   True when both states hold the same settings; the ID is not compared.
		/// </summary>
		public bool Matches(State other)
		{
			return Equals(other);
		}

		public override bool Equals(object obj)
		{
			State other = obj as State;
			if (other == null)
				return false;
			return other.PIMThreshold_dBm == PIMThreshold_dBm && other.RLThreshold_dB == RLThreshold_dB
				&& other.Tx1Frequency_kHz == Tx1Frequency_kHz && Range.Equals(other.Tx1FrequencyRange_kHz, Tx1FrequencyRange_kHz)
				&& other.Tx2Frequency_kHz == Tx2Frequency_kHz && Range.Equals(other.Tx2FrequencyRange_kHz, Tx2FrequencyRange_kHz)
				&& other.IMFrequency_kHz == IMFrequency_kHz && Range.Equals(other.RxFrequencyRange_kHz, RxFrequencyRange_kHz)
				&& other.Product == Product && other.Band == Band
				&& other.PowerSetpoint1_dBm == PowerSetpoint1_dBm && other.PowerSetpoint2_dBm == PowerSetpoint2_dBm
				&& other.Tx1Enabled == Tx1Enabled && other.Tx2Enabled == Tx2Enabled
				&& other.RTFRange_m == RTFRange_m && other.TxPort == TxPort && other.RxPort == RxPort;
		}

		public override int GetHashCode()
		{
			return HashCode.Combine(PIMThreshold_dBm, Tx1Frequency_kHz, Tx2Frequency_kHz, IMFrequency_kHz, Product, Band, PowerSetpoint1_dBm, PowerSetpoint2_dBm);
		}
	}
}
