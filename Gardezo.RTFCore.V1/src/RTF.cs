using System;
using System.IO.Ports;
using System.Linq;

using Mirotix.FTDISharp;
using Mirotix.Platform;
using Mirotix.SpectralAnalysis.Modulation;

using PDP = Mirotix.PDP;

namespace Gardezo.RTFCore
{
	/// <summary>
	/// Events which can be raised by RTF
	/// </summary>
	public class StoppedEventArgs : EventArgs
	{
		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="canceled">True if reflectometer was cancelled, false if an exception occured</param>
		/// <param name="exception">If non-null, this is the exception which occured to cause the stop</param>
		public StoppedEventArgs(bool canceled, Exception exception)
		{
			Canceled = canceled;
			Exception = exception;
		}

		/// <summary>
		/// True if stop was requested by user control-C or UI cancel
		/// </summary>
		public bool Canceled { get; private set; }

		/// <summary>
		/// Stores exception which caused stop, if exception stopped the RTF
		/// </summary>
		public Exception Exception { get; private set; }
	}

	/// <summary>
	/// Synth information structure
	/// </summary>
	public class SynthInfo
	{
		/// <summary>
		/// Synth frequency in kHz
		/// </summary>
		public uint Frequency_kHz;

		/// <summary>
		/// Synth output frequency for receiver compensating for IF in kHz
		/// </summary>
		public uint RxFrequency_kHz;

		/// <summary>
		/// If true, synth is locked onto reference input provided
		/// </summary>
		public bool Lock;

		/// <summary>
		/// Synth output power level (16 possible entries from -4 to +5 dBm)
		/// </summary>
		public sbyte Power;

		/// <summary>
		/// Output mode for synth (RX, COMB, TX or REFL)
		/// </summary>
		public SynthMode Mode;

		/// <summary>
		/// IF section frequency offset correction factor
		/// </summary>
		public double IFoffset;

		/// <summary>
		/// Constructor which populates structure with data from protocol synth information
		/// </summary>
		/// <param name="synth">Synth information</param>
		/// <param name="info">Protocol synth information structure</param>
		internal SynthInfo(Synth synth, ProtoMan.RTF.SynthInfo info)
		{
			// This first lookup uses the reported frequency, which already includes the
			// correction; it only serves to estimate the uncorrected frequency for the second
			// lookup.
			double corr = synth.GetFrequencyCorrection_kHz((int)info.Frequency_kHz);

			// NB: This double correction is required to compensate for the DDS having already been corrected for frequency
			// error based on the correction compensation factor dependent on Tx sweep frequency - however,
			// we need to compensate for the receiver frequency here too
			// NB: We also need to remove saved frequency correction before this calculation
			corr = synth.GetFrequencyCorrection_kHz((int)(info.Frequency_kHz - Math.Round(corr)));
			// The correction is subtracted from a uint; if the correction exceeds the reported
			// frequency the result goes negative and the cast wraps.
			Frequency_kHz = (uint)(info.Frequency_kHz - corr);
			// The receiver frequency also removes the synth's IF offset. For example, 900000 kHz
			// with an offset of 70000 kHz and zero correction gives 830000 kHz.
			RxFrequency_kHz = (uint)(info.Frequency_kHz - synth.FrequencyOffset_kHz - corr);

			Lock = info.Lock;
			Mode = (SynthMode)info.Mode;

			IFoffset = synth.GetFilterOffsetCorrectionFactor;

			// Only four protocol power levels are mapped; any other value throws, so a new level
			// in the protocol needs a case here.
			switch (info.Power)
			{
			case ProtoMan.RTF.OutputPower.Neg4:
				Power = -4;
				break;

			case ProtoMan.RTF.OutputPower.Neg1:
				Power = -1;
				break;

			case ProtoMan.RTF.OutputPower.Pos2:
				Power = 2;
				break;

			case ProtoMan.RTF.OutputPower.Pos5:
				Power = 5;
				break;

			default:
				throw (new ArgumentOutOfRangeException("Unsupported output power"));
			}
		}
	}

	/// <summary>
	/// Receiver information
	/// </summary>
	public class ReceiverInfo
	{
		/// <summary>
		/// RSSI power level from primary receiver
		/// </summary>
		public double RssiPrimary;

		/// <summary>
		/// RSSI power level from reference receiver
		/// </summary>
		public double RssiReference;

		/// <summary>
		/// Vphase power level from primary receiver
		/// </summary>
		public double VPhase;

		/// <summary>
		/// Peak-min vphase measured power
		/// </summary>
		public double VPhaseMin;

		/// <summary>
		/// Peak-max vphase measured power
		/// </summary>
		public double VPhaseMax;

		/// <summary>
		/// True if receiver is ready (ADC is operating)
		/// </summary>
		public bool Ready;

		/// <summary>
		/// Receive mode of RTF (used to determine scaling factors which need to be applied)
		/// </summary>
		public RTFMode Mode;

		/// <summary>
		/// RTF output frequency in kHz
		/// </summary>
		public double Frequency_kHz;

		/// <summary>
		/// Measured RSSI power level in dBm from primary Rx during PIM measurement if primary Rx channel is in use
		/// </summary>
		public double? PowerPrimary_dBm;

		/// <summary>
		/// Measured RSSI power level in dBm from reference Rx during reflectometer measurement if reference Rx channel is in use
		/// </summary>
		public double? PowerReference_dBm;

		/// <summary>
		/// Measured VPhase in degrees between primary receiver and reference receiver during PIM measurement
		/// </summary>
		public double? Phase_deg;

		/// <summary>
		/// Constructor converting servier information into this structure
		/// </summary>
		/// <param name="rtf">RTF information</param>
		/// <param name="info">Receiver information</param>
		internal ReceiverInfo(RTF rtf, ProtoMan.RTF.RxInfo info)
		{
			// Each reading is an accumulated sum divided by its sample count; a zero count gives
			// NaN or infinity rather than an exception, since the division is done in double.
			RssiPrimary = (double)info.RssiPrimary.Value / info.RssiPrimary.Samples;
			RssiReference = (double)info.RssiReference.Value / info.RssiReference.Samples;
			VPhase = (double)info.Vphase.Value / info.Vphase.Samples;
			VPhaseMin = info.MinPhase;
			VPhaseMax = info.MaxPhase;
			Ready = info.Ready;
			// The mode is derived from the reported switch state, not from what was requested.
			Mode = RTF.GetMode(new SwitchState(info.State));
			// The frequency is the last one this RTF swept to, not a value reported by the
			// receiver, so it is stale if the reading predates the last sweep change.
			Frequency_kHz = rtf.m_lastSweepFreq;
		}
		
	}

	/// <summary>
	/// RTF status information
	/// </summary>
	public class RTFInfo
	{
		/// <summary>
		/// True if RTF is ready for commands
		/// </summary>
		public bool Ready;

		/// <summary>
		/// Voltage at RTF box sensor
		/// </summary>
		public UInt16 Voltage12V;

		/// <summary>
		/// RTF status polling interval in milliseconds
		/// </summary>
		public uint PollInterval;

		/// <summary>
		/// Active alarms
		/// </summary>
		public RTFAlarmID Alarms;

		/// <summary>
		/// Resets that occured to get RTF to this point
		/// </summary>
		public RTFResetID Resets;

		/// <summary>
		/// RTF temperature in celsius
		/// </summary>
		public float Temperature;

		/// <summary>
		/// Constructor taking protocol information and converting into this class
		/// </summary>
		/// <param name="info">RTF information from the protocol</param>
		internal RTFInfo(ProtoMan.RTF.Info info)
		{
			Ready = info.Ready;
			Voltage12V = info.Voltage12V;
			PollInterval = info.PollInterval;
			Alarms = (RTFAlarmID)info.Alarms;
			Resets = (RTFResetID)info.Resets;
			// NB: convert from tenths of a degree c to real degrees c
			Temperature = info.Temp / 10.0f;
		}
	}
}
