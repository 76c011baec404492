/*
 * Base event data for sweep notifications. It carries either progress with a finished flag, or an
 * exception. Progress and Finished rethrow that exception, while Exception and Handled can be read
 * freely, so handlers should test Exception first.
 */
namespace Gardezo.Platform.Pim;

public abstract class SweepEventArgs : EventArgs, IMessage
{
    private double m_progress;
    private bool m_finished;
    protected Exception m_exception;

    public SweepEventArgs(int sweepNumber, double progress, bool finished)
    {
        this.SweepNumber = sweepNumber;
        this.m_progress = progress;
        this.m_finished = finished;
    }

    public SweepEventArgs(int sweepNumber, Exception exception)
    {
        this.SweepNumber = sweepNumber;
        this.m_exception = exception;
    }

    public int SweepNumber { get; private set; }

    public double Progress
    {
        get
        {
            // Accessing progress on an error event raises the stored exception.
            if (m_exception != null)
                throw m_exception;
            return m_progress;
        }
    }

    public bool Finished
    {
        get
        {
            if (m_exception != null)
                throw m_exception;
            return m_finished;
        }
    }

    /// <summary>
    /// Readable without throwing, so handlers can tell error events from progress events.
    /// </summary>
    public Exception Exception { get { return m_exception; } }
    public bool Handled { get; set; }
}
