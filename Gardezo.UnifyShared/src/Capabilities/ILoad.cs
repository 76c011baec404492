using System.Threading.Tasks;

namespace Gardezo.UnifyShared.Capabilities
{
    /// <summary>
    /// A device that can act as a load on a port while another device measures (started and
    /// stopped with the mode).
    /// </summary>
    public interface ILoad
    {
        Task StartAsync();

        Task StopAsync();
    }
}
