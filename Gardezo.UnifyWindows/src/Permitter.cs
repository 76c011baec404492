/*
 * Permission service for this platform: every check-and-request call completes at once with true,
 * and a permission-change request completes at once, with nothing shown.
 */
using System.Threading.Tasks;
using Gardezo.UnifyShared.Interfaces;

namespace Gardezo.UnifyWindows
{
    public class Permitter : IPermitter
    {
        public Task<bool> CheckAndRequestLocationPermission() => Task.FromResult(true);

        public Task<bool> CheckAndRequestBluetoothDiscoveryPermission() => Task.FromResult(true);

        public Task<bool> CheckAndRequestBluetoothConnectionPermission() => Task.FromResult(true);

        public Task RequestBluetoothPermissionChange() => Task.CompletedTask;
    }
}
