/*
 * Abstract transmitter exposing only asynchronous frequency get and set, in kHz.
 */
namespace Gardezo.CaaCore;

public abstract class CaaTransmitter
{
    public abstract Task<double> GetFrequencyAsync_kHz();
    public abstract Task SetFrequencyAsync_kHz(double value);
}
