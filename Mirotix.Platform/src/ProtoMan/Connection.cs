/*
 * Connection kinds and the contract for stream factories that discover devices and open streams to
 * them. A factory raises events when a device is found or lost, or when its signal strength
 * changes. Discovery can be started, stopped, paused and resumed. Create turns connection
 * parameters into a Stream.
 */
using ConnectionParameters = Gardezo.Platform.ProtoMan.ConnectionParameters;
using System.IO;

namespace Mirotix.Platform.ProtoMan
{
  public enum ConnectionType
  {
    USB,
    Bluetooth,
    WiFi,
    Internet,
    Simulation,
    Serial
  }

  public delegate void RSSIChangedHandler(object sender, string identifer, int rssi);
  public delegate void DeviceDiscoveredEventHandler(object sender, string identifier, ConnectionType type, string connectionString);

  public interface IStreamFactory
  {
    event DeviceDiscoveredEventHandler DeviceDiscovered;
    event DeviceDiscoveredEventHandler DeviceUndiscovered;
    event RSSIChangedHandler RSSIChanged;

    string Name { get; }

    void StartDiscovery();

    void StopDiscovery();

    void PauseDiscovery();

    void ResumeDiscovery();

    bool RemoveDiscoveredDevice(string identifier);

    Stream Create(ConnectionParameters parameters);
  }
}
