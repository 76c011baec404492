/*
 * Event data for one transmit-sweep point: frequency, calibrated power and raw power. The error
 * form stores only an exception, and each value getter rethrows it.
 */
namespace Gardezo.Platform.Pim;

public class TxSweepEventArgs : SweepEventArgs
{
    double m_txFreq_kHz;
    double m_txPower_dBm;
    double m_txRawPower;

    public TxSweepEventArgs(int sweepNumber, double progress, bool finished, double txFreq_kHz, double txPower_dBm, double txRawPower) : base(sweepNumber, progress, finished)
    {
        m_txFreq_kHz = txFreq_kHz;
        m_txPower_dBm = txPower_dBm;
        m_txRawPower = txRawPower;
    }

    /// <summary>
    /// Error form: the value fields stay 0 and are reachable only after checking Exception.
    /// </summary>
    public TxSweepEventArgs(int sweepNumber, Exception exception)
        : base (sweepNumber, exception) {}

    public double TxFrequency_kHz
    {
        get
        {          
            // Rethrows the stored exception instead of returning a value.
            if (m_exception != null)
                throw m_exception;         
            return m_txFreq_kHz; 
        }
    }

    public double TxPower_dBm
    {
        get
        {
            if (m_exception != null)
                throw m_exception;
            
            return m_txPower_dBm; 
        }
    }

    public double TxRawPower
    {
        get
        {
            if (m_exception != null)
                throw m_exception;
            return m_txRawPower; 
        }
    }

    public override string ToString()
    {
        if (m_exception != null)
        {
            return $"TxSweepEventArgs(Exception:{m_exception})";
        }

        // Reads the fields directly, which is safe here because the exception case has already
        // returned.
        return $"TxSweepEventArgs(SweepNumber:{this.SweepNumber}, TxFreq_kHz:{this.m_txFreq_kHz}, TxPower_dBm:{this.m_txPower_dBm}, TxRawPower:{this.m_txRawPower})";                
    }
}
