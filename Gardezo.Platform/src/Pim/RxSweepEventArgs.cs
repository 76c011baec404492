/*
 * Event data for one receive-sweep point: frequency, calibrated power and raw power. The error
 * form stores only an exception, and each value getter rethrows it.
 */
namespace Gardezo.Platform.Pim;

public class RxSweepEventArgs : SweepEventArgs
{
    double m_rxFreq_kHz;
    double m_rxPower_dBm;
    double m_rxRawPower;

    public RxSweepEventArgs(int sweepNumber, double progress, bool finished, double rxFreq_kHz, double rxPower_dBm, double rxRawPower)
        : base(sweepNumber, progress, finished) 
    {
        m_rxFreq_kHz = rxFreq_kHz;
        m_rxPower_dBm = rxPower_dBm;
        m_rxRawPower = rxRawPower;
    }

    /// <summary>
    /// Error form: the value fields stay 0 and can only be reached after checking Exception.
    /// </summary>
    public RxSweepEventArgs(int sweepNumber, Exception exception)
        : base (sweepNumber, exception)
    { }

    public double RxFrequency_kHz
    {
        get 
        {
            // Rethrows the stored exception instead of returning a default value.
            if (m_exception != null)
                throw m_exception;
            return m_rxFreq_kHz; 
        }
    }

    public double RxPower_dBm
    {
        get
        {            
            if (m_exception != null)
                throw m_exception;
            return m_rxPower_dBm; 

        }
    }

    public double RxRawPower
    {
        get
        {
            if (m_exception != null)
                throw m_exception;
            return m_rxRawPower; 

        }
    }

    /// <summary>
    /// The exception is checked first because the getters used below would throw.
    /// </summary>
    public override string ToString()
    {
        if (m_exception != null)
        {
            return $"RxSweepEventArgs(Exception:{m_exception})";
        }

        return $"RxSweepEventArgs(SweepNumber:{this.SweepNumber}, RxFreq_kHz:{this.RxFrequency_kHz}, RxPower_dBm:{this.RxPower_dBm}, RxRawPower:{this.RxRawPower})";                
    }
}
