/*
 * Holds a snapshot of one transmitter's power-control values. Only code inside this assembly
 * creates it and sets its values, while outside code may only read them.
 */
namespace Gardezo.IqaCore;
using Gardezo.Platform.Pim;

public class TransmitterDebugInfo : CoreEvent
{
    private readonly TransmitterID m_id;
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

    /// <summary>
    /// The ID is fixed here. Every other value starts at its default (false or 0) until internal
    /// code sets it.
    /// </summary>
    internal TransmitterDebugInfo(TransmitterID id)
    {
        m_id = id;
    }

    public TransmitterID ID => m_id;

    public bool PowerControlEnabled { get => m_powerControlEnabled; internal set => m_powerControlEnabled = value; }

    public bool ControlState { get => m_controlState; internal set => m_controlState = value; }

    public bool UpdateControl { get => m_updateControl; internal set => m_updateControl = value; }

    public bool PowerOK { get => m_powerOK; internal set => m_powerOK = value; }

    public double AttenuatorValue_mV { get => m_attenuatorValue_mV; internal set => m_attenuatorValue_mV = value; }

    public double AttenuatorValueChange_mV { get => m_attenuatorValueChange_mV; internal set => m_attenuatorValueChange_mV = value; }

    public double Power_dBm { get => m_power_dBm; internal set => m_power_dBm = value; }

    public double TargetPower_dBm { get => m_targetPower_dBm; internal set => m_targetPower_dBm = value; }

    /// <summary>
    /// Computed on each read as target minus measured, so it is positive when power is below
    /// target: a target of 30.0 and a power of 27.5 give 2.5.
    /// </summary>
    public double Deviation_dB { get => m_targetPower_dBm - m_power_dBm; }

    public double Slope { get => m_slope; internal set => m_slope = value; }

    public long PowerTime_ms { get => m_powerTime_ms; internal set => m_powerTime_ms = value; }
}
