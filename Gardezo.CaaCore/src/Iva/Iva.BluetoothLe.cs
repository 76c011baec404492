/*
 * Covers the iVA's Bluetooth LE overrides of the analyser base class: every one of them throws
 * NotSupportedException through a shared factory. None of them returns a Task. Because the methods
 * are expression-bodied and not async, the exception is thrown during the call itself and is not
 * stored in a returned task, so callers must catch it around the call rather than when awaiting.
 */
using System;
using System.Threading.Tasks;
using Stream = System.IO.Stream;

namespace Gardezo.CaaCore.Iva
{
    /// <summary>
    /// The iVA has no Bluetooth LE radio and its protocol no BLE calls: every BLE operation of
    /// Caa is refused.
    /// </summary>
    public partial class Iva
    {
        /// <summary>
        /// Builds a new exception for each call with a fixed message.
        /// </summary>
        private static Exception NoBluetoothLe() => new NotSupportedException("The iVA has no Bluetooth LE interface.");

        /// <summary>
        /// The stream is neither read nor disposed.
        /// </summary>
        public override Task BluetoothLeNcpFirmwareUpdateAsync(Stream stream) => throw NoBluetoothLe();
        public override Task<uint> BluetoothLeInitAsync() => throw NoBluetoothLe();
        public override Task<uint> BluetoothLeStartAsync() => throw NoBluetoothLe();
        public override Task<uint> BluetoothLeStopAsync() => throw NoBluetoothLe();
        public override Task<ushort> BluetoothLeGetStateAsync() => throw NoBluetoothLe();
        public override Task<uint> BluetoothLeGetStatusAsync() => throw NoBluetoothLe();
        public override Task<bool> BluetoothLeGetConnectedAsync() => throw NoBluetoothLe();
        public override Task<BtLeDiagnosticData> BluetoothLeGetDiagDataAsync() => throw NoBluetoothLe();
        public override Task<BtLeTxPowerData> BluetoothLeGetTxPowerDataAsync() => throw NoBluetoothLe();
        public override Task<uint> BluetoothLeSetTxPowerAsync(double min_dBm, double max_dBm) => throw NoBluetoothLe();
        public override Task<BtLeConnectionParams> BluetoothLeGetConnectionParamsAsync() => throw NoBluetoothLe();
        public override Task<uint> BluetoothLeSayHelloAsync() => throw NoBluetoothLe();
        public override Task<uint> BluetoothLeSendMsgAsync(string msg) => throw NoBluetoothLe();
        public override Task<string> BluetoothLeReadMsgAsync() => throw NoBluetoothLe();
        public override Task<uint> BluetoothLeStartPeriodicAdvertisingAsync() => throw NoBluetoothLe();
        public override Task<uint> BluetoothLeStopPeriodicAdvertisingAsync() => throw NoBluetoothLe();
        public override Task<uint> BluetoothLeGetPeriodicAdvertisingStatusAsync() => throw NoBluetoothLe();
    }
}
