namespace Gardezo.Bluetooth.Shared;

/// <summary>
/// Serial-over-GATT characteristics: the client writes to Rx and receives notifications on Tx
/// (the Nordic UART Service layout).
/// </summary>
public static class Constants
{
    public const string RxCharacteristicUuid = "6E400002-B5A3-F393-E0A9-E50E24DCCA9E";
    public const string TxCharacteristicUuid = "6E400003-B5A3-F393-E0A9-E50E24DCCA9E";
}
