using Mirotix.Platform.PIM;

namespace Mirotix.IQACore
{
	/// <summary>
	/// Carries one transmitter's power-control debug readings as a CoreEvent: control flags,
	/// attenuator value and change in millivolts, measured and target power in dBm, a slope, and a
	/// time in milliseconds. The transmitter ID is fixed at construction, and code in this assembly
	/// fills in the other values through internal setters.
	/// </summary>
	public class TransmitterDebugInfo : CoreEvent
	{
		#region Fields

		private TransmitterID m_id;

		private bool m_powerControlEnabled;
		private bool m_controlState;
		private bool m_updateControl;
		private bool m_powerOK;
		private double m_attenuatorValue_mV;
		private double m_attenuatorValueChange_mV;
		private double m_power_dBm;
		private double m_targetPower_dBm;
		private double m_slope;
		private long m_powerTime_ms;
		#endregion

		internal TransmitterDebugInfo(TransmitterID id)
		{
			m_id = id;
		}

		public TransmitterID ID
		{
			get { return m_id; }
		}

		#region Member Properties

		public bool PowerControlEnabled
		{
			get { return m_powerControlEnabled; }
			internal set { m_powerControlEnabled = value; }
		}


		public bool ControlState
		{
			get { return m_controlState; }
			internal set { m_controlState = value; }
		}


		public bool UpdateControl
		{
			get { return m_updateControl; }
			internal set { m_updateControl = value; }
		}


		public bool PowerOK
		{
			get { return m_powerOK; }
			internal set { m_powerOK = value; }
		}

		public double AttenuatorValue_mV
		{
			get { return m_attenuatorValue_mV; }
			internal set { m_attenuatorValue_mV = value; }
		}


		public double AttenuatorValueChange_mV
		{
			get { return m_attenuatorValueChange_mV; }
			internal set { m_attenuatorValueChange_mV = value; }
		}


		public double Power_dBm
		{
			get { return m_power_dBm; }
			internal set { m_power_dBm = value; }
		}


		public double TargetPower_dBm
		{
			get { return m_targetPower_dBm; }
			internal set { m_targetPower_dBm = value; }
		}


		/// <summary>
		/// Computed rather than stored, as target minus measured, so a positive value means power
		/// is below target. Example: a target of 10 dBm and a power of 7.5 dBm give 2.5 dB.
		/// </summary>
		public double Deviation_dB
		{
			get { return m_targetPower_dBm - m_power_dBm; }
		}


		public double Slope
		{
			get { return m_slope; }
			internal set { m_slope = value; }
		}


		public long PowerTime_ms
		{
			get { return m_powerTime_ms; }
			internal set { m_powerTime_ms = value; }
		}
		#endregion
	}
}
