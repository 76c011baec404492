/*
 * Provides a classic Bluetooth client stream. Open pairs with the device at the configured
 * address, connects to the service UUID and wraps the client's network stream. A background task
 * polls that stream and raises OnDataReceived while bytes are waiting, and callers then pull them
 * with the non-blocking Read. Close disposes the client and clears the stream field, which is also
 * what ends the polling task.
 */
using InTheHand.Net;
using InTheHand.Net.Bluetooth;
using InTheHand.Net.Sockets;
using Gardezo.Platform;
using Gardezo.Platform.ProtoMan;
using System;
using System.Net.Sockets;
using System.Threading.Tasks;
using Thread = System.Threading.Thread;

namespace Gardezo.Bluetooth.Windows;

class BluetoothStream : Stream
{
    /// <summary>
    /// These keys are looked up in ConnectionParameters, and the factory writes the same keys into
    /// the serial string it reports for each discovered device.
    /// </summary>
    public static readonly string DEVICE_NAME = "DeviceName";
    public static readonly string DEVICE_ADDRESS = "DeviceAddress";
    public static readonly string SERVICE_UUID = "ServiceUuid";

    private BluetoothAddress _deviceAddress;
    private Guid _serviceUuid;
    private BluetoothClient _client = null;
    private NetworkStream _stream = null;
    private Task _streamWatcher;

    public BluetoothStream(ConnectionParameters parameters)
    {
        _deviceAddress = BluetoothAddress.Parse(parameters.GetString(DEVICE_ADDRESS));
        _serviceUuid = Guid.Parse(parameters.GetString(SERVICE_UUID));
    }

    public override void Accept()
    {
        throw new InvalidOperationException("Bluetooth transport does not support server operations");
    }

    public override void Open()
    {
        if (IsOpen())
        {
            return;
        }

        // A fresh client is created on every Open call that finds the stream not connected.
        _client = new BluetoothClient();

        try
        {
            // Attempt to connect
            BluetoothSecurity.PairRequest(_deviceAddress);
            _client.Connect(_deviceAddress, _serviceUuid);
        }
        catch (Exception ex)
        {
            // When the failure message mentions an unreachable network, the stored pairing is
            // removed, pairing is requested again and the connection is retried once. An exception
            // from that retry propagates unwrapped, and every other failure is wrapped with a
            // message asking the user to check the device.
            if (ex.Message.Contains("unreachable network"))
            {
                BluetoothSecurity.RemoveDevice(_deviceAddress);
                BluetoothSecurity.PairRequest(_deviceAddress);
                _client.Connect(_deviceAddress, _serviceUuid);
            }
            else
            {
                throw new Exception(
                    "Connection Failed, Please make sure device is powered on and available", ex);
            }

        }

        _stream = _client.GetStream();
        // Timeouts are in milliseconds, so a blocking read or write gives up after 20 ms.
        _stream.ReadTimeout = 20;
        _stream.WriteTimeout = 20;

        // Start background task to obverse stream and fire OnDataReceived
        _streamWatcher = new Task(() =>
        {
            // Polls every 10 ms and raises OnDataReceived on each pass while unread bytes remain,
            // so subscribers keep being notified until they drain the stream. The loop ends only
            // when Close clears _stream or the stream is disposed.
            while (true)
            {
                try
                {
                    if (_stream == null)
                    {
                        return;
                    }

                    if (_stream.DataAvailable)
                    {
                        OnDataReceived(EventArgs.Empty);
                    }

                    Thread.Sleep(10);
                }
                catch (NullReferenceException)
                {
                    return;
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
            }
        });
        _streamWatcher.Start();
    }
    public override bool IsOpen()
    {
        if (_client == null)
        {
            return false;
        }
        return _client.Connected;
    }
    public override void Close()
    {
        if (_client == null)
        {
            return;
        }
        // The remote device may already have dropped the link, so only a connected client is
        // closed before disposal.
        if (_client.Connected)
        {
            _client.Close();
        }
        _client.Dispose();
        _client = null;
        // Clearing _stream is what makes the polling task exit on its next pass.
        _stream = null;
        OnClosed(EventArgs.Empty);
    }
    public override int Read(byte[] buffer, int offset, int count)
    {
        if (IsOpen())
        {
            try
            {
                // Reading only when data is available keeps Read from blocking. It returns 0 when
                // the stream is closed, when nothing is waiting, or when the read throws.
                if (_stream.DataAvailable)
                {
                    return _stream.Read(buffer, offset, count);
                }
            }
            catch (Exception)
            {
            }
        }
        return 0;
    }
    public override void Write(byte[] buffer, int offset, int count)
    {
        if (IsOpen())
        {
            try
            {
                _stream.Write(buffer, offset, count);
            }
            catch (Exception)
            {
            }
        }
    }
}
