/*
 * Provides a Bluetooth LE stream over GATT. Open resolves the device by its 64-bit address, opens
 * the configured service exclusively, finds the Rx and Tx characteristics and subscribes to Tx
 * notifications; only a successful subscription marks the stream open. Incoming notifications are
 * appended to a shared circular buffer under a lock and announced through OnDataReceived, and Read
 * drains that buffer without blocking. Write sends to the Rx characteristic in chunks no larger
 * than the session's PDU size minus protocol headers, and an event keeps that size current. Close
 * unsubscribes and releases everything so that Open can be called again.
 */
using Gardezo.Platform;
using Gardezo.Platform.ProtoMan;
using System;
using System.Data;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using Windows.Storage.Streams;
using static Gardezo.Bluetooth.Shared.Constants;

namespace Gardezo.Bluetooth.Windows;

public class GattStream : Gardezo.Platform.ProtoMan.Stream
{
    public static readonly string DEVICE_NAME = "DeviceName";
    public static readonly string DEVICE_ADDRESS = "DeviceAddress";
    public static readonly string SERVICE_UUID = "ServiceUuid";

    // https://learn.microsoft.com/en-us/uwp/api/windows.devices.bluetooth.bluetoothconnectionstatus
    private static readonly int E_DEVICE_NOT_AVAILABLE = unchecked((int)0x800710DF);
    /// <summary>
    /// These header sizes are subtracted from the session's MaxPduSize to get the largest payload
    /// per write. For a MaxPduSize of 247, each write carries at most 240 bytes.
    /// </summary>
    private const int L2CAP_HEADER_SIZE = 4;
    private const int GATT_HEADER_SIZE = 3;

    private readonly ulong _deviceAddress;
    private readonly string _serviceUuid;
    private BluetoothLEDevice _bluetoothLeDevice;
    private GattDeviceService _serialService;
    private GattCharacteristic _rxCharacteristic;
    private GattCharacteristic _txCharacteristic;
    /// <summary>
    /// Holds notification bytes until Read takes them. Both sides lock on this buffer object
    /// because the notification handler may run on a different thread from the reader.
    /// </summary>
    private CircularBuffer<byte> _rxBuffer = new CircularBuffer<byte>(16384);
    private bool _isOpen = false;
    /// <summary>
    /// Stays zero until Open reads the session's PDU size.
    /// </summary>
    private int _maxPacketSize = 0;

    public GattStream(ConnectionParameters parameters)
    {
        _deviceAddress = parameters.GetUInt64(DEVICE_ADDRESS);
        _serviceUuid = parameters.GetString(SERVICE_UUID);
    }
    public override void Accept()
    {
        throw new InvalidOperationException("GATT transport does not support server operations");
    }
    public override void Close()
    {
        // Notifications are switched off first, while the service and characteristic are still
        // alive. A failure is only logged, so the rest of the teardown still runs.
        if (_txCharacteristic != null)
        {
            try
            {
                SetNotificationEnabled(_txCharacteristic, false).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                Log($"Failed to disable TxCharacteristic notifications: {ex}");
            }
        }

        if (_serialService != null)
        {
            _serialService.Session.MaxPduSizeChanged -= Session_MaxPduSizeChanged;
        }

        if (_bluetoothLeDevice != null)
        {
            _bluetoothLeDevice.ConnectionStatusChanged -= BluetoothLeDevice_ConnectionStatusChanged;
        }

        _bluetoothLeDevice?.Dispose();
        _bluetoothLeDevice = null;
        _serialService?.Dispose();
        _serialService = null;
        _rxCharacteristic = null;
        _txCharacteristic = null;
        // After Close every handle is null, so IsOpen is false and Open can rebuild the connection
        // from scratch.
        _isOpen = false;
    }
    public override bool IsOpen()
    {
        // True only after Open has enabled Tx notifications and both characteristics were found.
        return _isOpen && _rxCharacteristic != null && _txCharacteristic != null;
    }
    public override void Open()
    {
        try
        {
            _bluetoothLeDevice = BluetoothLEDevice.FromBluetoothAddressAsync(_deviceAddress).GetAwaiter().GetResult();

            if (_bluetoothLeDevice == null)
            {
                throw new Exception($"Failed to connect to device. ({_deviceAddress})");
            }

            _bluetoothLeDevice.ConnectionStatusChanged += BluetoothLeDevice_ConnectionStatusChanged;

            // Note: BluetoothLEDevice.GattServices property will return an empty list for unpaired devices. For all uses we recommend using GetGattServicesAsync.
            var servicesResult = _bluetoothLeDevice.GetGattServicesAsync(BluetoothCacheMode.Uncached).GetAwaiter().GetResult();

            // This uncached query is checked only for its status; the serial service is then
            // looked up separately by UUID.
            if (servicesResult.Status != GattCommunicationStatus.Success)
            {
                throw new ConnectionException($"Failed to get services. Status: {servicesResult.Status}");
            }

            var serialServicesResult = _bluetoothLeDevice.GetGattServicesForUuidAsync(Guid.Parse(_serviceUuid), BluetoothCacheMode.Uncached).GetAwaiter().GetResult();

            if (serialServicesResult.Status != GattCommunicationStatus.Success)
            {
                throw new ConnectionException("Failed to get services for UUID. (" + _serviceUuid + ")");
            }

            _serialService = serialServicesResult.Services.FirstOrDefault();

            _serialService.OpenAsync(GattSharingMode.Exclusive).GetAwaiter().GetResult();

            // Keeping the session alive holds the link open between writes. The payload size is
            // computed now and refreshed whenever the PDU size changes.
            _serialService.Session.MaintainConnection = true;
            _maxPacketSize = _serialService.Session.MaxPduSize - L2CAP_HEADER_SIZE - GATT_HEADER_SIZE;
            _serialService.Session.MaxPduSizeChanged += Session_MaxPduSizeChanged;

            var accessStatus = _serialService.RequestAccessAsync().GetAwaiter().GetResult();

            if (accessStatus != DeviceAccessStatus.Allowed)
            {
                throw new ConnectionException($"Error accessing device. Status {accessStatus}");
            }

            var rxResult = _serialService.GetCharacteristicsForUuidAsync(Guid.Parse(RxCharacteristicUuid)).GetAwaiter().GetResult();
            if (rxResult.Status != GattCommunicationStatus.Success)
            {
                throw new ConnectionException($"Rx characteristic not found. Status {rxResult.Status}");
            }
            _rxCharacteristic = rxResult.Characteristics.FirstOrDefault();
            if (_rxCharacteristic == null)
            {
                throw new ConnectionException("Rx characteristic not found.");
            }
            
            var txResult = _serialService.GetCharacteristicsForUuidAsync(Guid.Parse(TxCharacteristicUuid)).GetAwaiter().GetResult();
            if (txResult.Status != GattCommunicationStatus.Success)
            {
                throw new ConnectionException($"Tx characteristic not found. Status {txResult.Status}");
            }
            _txCharacteristic = txResult.Characteristics.FirstOrDefault();
            if (_txCharacteristic == null)
            {
                throw new ConnectionException("Tx characteristic not found.");
            }
            // If the descriptor write fails, SetNotificationEnabled only logs it, so Open returns
            // normally with IsOpen still false.
            SetNotificationEnabled(_txCharacteristic, true).GetAwaiter().GetResult();
        }
        catch (Exception e) when (e.HResult == E_DEVICE_NOT_AVAILABLE)
        {
            throw new Exception("Bluetooth radio is not on.");
        }
    }

    private void Session_MaxPduSizeChanged(GattSession sender, object args)
    {
        _maxPacketSize = sender.MaxPduSize - L2CAP_HEADER_SIZE - GATT_HEADER_SIZE;
    }

    private void BluetoothLeDevice_ConnectionStatusChanged(BluetoothLEDevice? sender, object? args) => Log($"BTLE device {sender?.Name} connection status changed - {sender?.ConnectionStatus}");

    /// <summary>
    /// Writes the client configuration descriptor to turn notifications on or off, and attaches or
    /// detaches the value handler only when the device accepts the write. The handler is attached
    /// to _txCharacteristic, whatever characteristic is passed. Access denial is logged rather than
    /// thrown, and other exceptions reach the caller.
    /// </summary>
    private async Task SetNotificationEnabled(GattCharacteristic characteristic, bool enabled)
    {
        if (enabled)
        {
            try
            {
                var status = await characteristic.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Notify);

                if (status == GattCommunicationStatus.Success)
                {
                    _txCharacteristic.ValueChanged += OnTxCharacteristicValueChanged;
                    // This is the only place that marks the stream open.
                    _isOpen = true;
                }
                else
                {
                    Log($"Failed to enable notifications on characteristic {characteristic?.Uuid}");
                }
            }
            catch (UnauthorizedAccessException e)
            {
                Log($"Failed to enable notifications on characteristic {characteristic?.Uuid}. {e}");
            }
        }
        else
        {
            try
            {
                var status = await characteristic.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.None);
                if (status == GattCommunicationStatus.Success)
                {
                    _txCharacteristic.ValueChanged -= OnTxCharacteristicValueChanged;
                }
            }
            catch (UnauthorizedAccessException e)
            {
                Log($"Failed to disable notifications on characteristic {characteristic?.Uuid}. {e}");
            }
        }
    }

    private void OnTxCharacteristicValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
    {
        try
        {
            // Each notification value is copied out and appended whole. A failure is logged and
            // does not stop later notifications.
            byte[] data = args.CharacteristicValue.ToArray();

            lock (_rxBuffer)
            {
                _rxBuffer.Write(data, 0, data.Length);
            }

            OnDataReceived(EventArgs.Empty);
        }
        catch (Exception ex)
        {
            Log($"BTLE data receive error - {ex}");
        }
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        lock (_rxBuffer)
        {
            // Returns fewer bytes than requested, or 0, when the buffer holds less. For count 100
            // with 30 bytes buffered, 30 bytes are copied and 30 is returned.
            var bytesToRead = Math.Min(count, _rxBuffer.Count);
            _rxBuffer.Read(buffer, offset, bytesToRead);

            return bytesToRead;
        }
    }

    /// <summary>
    /// Blocks the caller until every chunk has been written; the first failed chunk throws.
    /// </summary>
    public override void Write(byte[] buffer, int offset, int count)
    {
        // Writes go to the Rx characteristic, while Tx carries data from the device.
        if (_rxCharacteristic == null)
        {
            throw new ConnectionException("Write failed. GATT connection is closed (Rx characteristic is null).");
        }

        // Running the chunk loop on the thread pool and blocking on the task lets the awaits
        // complete without needing the calling thread's context.
        var writeTask = Task.Run(async () =>
        {
            while (count > 0)
            {
                try
                {
                    var requestLength = count;
                    // With a 240-byte limit, a 500-byte write goes out as 240, 240 and 20 bytes,
                    // each sent without a response from the device.
                    if (requestLength > _maxPacketSize)
                    {
                        requestLength = _maxPacketSize;
                    }
                    // count drops and offset advances only once the write is confirmed.

                    var status = await _rxCharacteristic.WriteValueAsync(buffer.AsBuffer(offset, requestLength), GattWriteOption.WriteWithoutResponse);
                    if (status != GattCommunicationStatus.Success)
                    {
                        Log($"Write failed: {status}");
                        throw new ConnectionException($"GATT write failed: {status}");
                    }
                    else
                    {
                        count -= requestLength;
                        offset += requestLength;
                    }
                }
                catch (Exception ex)
                {
                    Log($"Write failed: {ex}");
                    throw;
                }
            }
        });

        writeTask.GetAwaiter().GetResult();
    }

}
