/*
 * Base for factories that discover devices and build streams for them. Subclasses implement
 * discovery and Create, and they report results through the protected Fire methods. Each Fire
 * method raises its event with this factory as sender, and all except the RSSI one log the event
 * first. Name is set once by the constructor. Tag and Logger shape log lines the same way they do
 * in Stream.
 */
namespace Gardezo.Platform.ProtoMan
{
    public abstract class StreamFactory : IStreamFactory
    {
        /// <summary>
        /// Holds "Stream", the same key that SimulatedStreamFactory writes first in the connection
        /// strings it reports.
        /// </summary>
        public readonly static string STREAM = "Stream";
        public StreamFactory(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        public abstract void StartDiscovery();

        public abstract void StopDiscovery();

        public abstract bool RemoveDiscoveredDevice(ConnectionParameters parameters);

        public abstract Stream Create(ConnectionParameters parameters);

        public event DiscoveryCompleteEventHandler DiscoveryComplete;

        public event DeviceDiscoveredEventHandler DeviceDiscovered;

        public event DeviceUndiscoveredEventHandler DeviceUndiscovered;

        public event RssiChangedHandler RssiChanged;

        public ILogger Logger { get; set; }

        public string Tag { get; set; }


        protected void FireDiscoveryComplete()
        {
            Log("Discovery Complete.");
            DiscoveryComplete?.Invoke(this);
        }

        protected void FireDeviceDiscovered(string identifier, DeviceType deviceType, ConnectionType connectionType, string connectionString)
        {
            Log($"Discovered {deviceType} {identifier} {connectionType} [{connectionString}]");
            DeviceDiscovered?.Invoke(this, identifier, deviceType, connectionType, connectionString);
        }

        protected void FireDeviceUndiscovered(string identifier, ConnectionType connectionType)
        { 
            Log($"Undiscovered {identifier} {connectionType}");
            DeviceUndiscovered?.Invoke(this, identifier, connectionType);
        }

        protected void FireRssiChanged(string identifier, int rssi)
        {
            // Unlike the other Fire methods, this one writes no log line, so RSSI updates leave no
            // trace in the log.
            RssiChanged?.Invoke(this, identifier, rssi);
        }

        protected void Log(string format, params object[] args)
        {
            if (string.IsNullOrEmpty(Tag))
            {
                Logger?.Log(format, args);
                return;
            }

            Logger?.Log(this.Tag + ":" + format, args);
        }
    }
}
