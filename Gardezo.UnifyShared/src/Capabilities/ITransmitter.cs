using System.Threading.Tasks;

namespace Gardezo.UnifyShared.Capabilities
{
    /// <summary>
    /// A device that can transmit a tone on a port (the stimulus).
    /// </summary>
    public interface ITransmitter
    {
        bool TransmitSupported { get; }

        Task StartAsync();

        Task StopAsync();

        Task<double> GetFrequencyAsync_kHz();

        Task SetFrequencyAsync_kHz(double value);
    }
}
