/*
 * Event data for one point of an RTF bandpass sweep. It carries either a frequency with primary
 * and reference powers, or an exception, and each value getter rethrows that stored exception
 * instead of returning a value.
 */
namespace Gardezo.Platform.Pim;

public class RtfBandpassSweepEventArgs : SweepEventArgs
{
    double m_sweepFreq_kHz;
    double m_powerPrimary_dBm;
    double m_powerReference_dBm;

    public RtfBandpassSweepEventArgs(int sweepNumber, double progress, bool finished, double sweepFreq_kHz, double powerPrimary_dBm, double powerReference_dBm)
        : base (sweepNumber, progress, finished) 
    {
        m_sweepFreq_kHz = sweepFreq_kHz;
        m_powerPrimary_dBm = powerPrimary_dBm;
        m_powerReference_dBm = powerReference_dBm;
    }

    /// <summary>
    /// Error form: the value fields stay 0 and are reachable only through Exception, since the
    /// getters throw.
    /// </summary>
    public RtfBandpassSweepEventArgs(int sweepNumber, Exception exception)
        : base (sweepNumber, exception) { }

    public double SweepFrequency_kHz
    {
        get 
        {
            // Rethrows the exception stored by the base class, so readers must check Exception
            // before reading values.
            if (m_exception != null)
                throw m_exception;
            return m_sweepFreq_kHz; 
        }
    }

    public double PowerPrimary_dBm
    {
        get
        {
            if (m_exception != null)
                throw m_exception;
            return m_powerPrimary_dBm; 

        }
    }

    public double PowerReference_dBm
    {
        get
        {
            if (m_exception != null)
                throw m_exception;

            return m_powerReference_dBm; 

        }
    }

    public override string ToString()
    {
        // The exception is checked first because the value getters used below would throw.
        if (m_exception != null)
        {
            return $"RtfBandpassSweepEventArgs(Exception:{m_exception})";
        }

        return $"RtfBandpassSweepEventArgs(SweepNumber:{this.SweepNumber}, RxFreq_kHz:{this.SweepFrequency_kHz}, " +
            $"PowerPrimary_dBm:{this.PowerPrimary_dBm}, PowerReference_dBm:{this.PowerReference_dBm})";
    }
}
