using System.Threading.Tasks;

namespace Gardezo.UnifyShared.Interfaces
{
    /// <summary>
    /// Asks the host's user for the permissions device discovery needs.
    /// </summary>
    public interface IPermitter
    {
        Task<bool> CheckAndRequestBluetoothDiscoveryPermission();

        Task<bool> CheckAndRequestBluetoothConnectionPermission();

        Task RequestBluetoothPermissionChange();
    }
}
