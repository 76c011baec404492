using ConnectionParameters = Gardezo.Platform.ProtoMan.ConnectionParameters;

namespace Mirotix.Platform.ProtoMan
{
    /// <summary>
    /// Base of the stream factories: holds the name and the discovery flag and raises the
    /// discovery events for its subclasses, which scan and create the streams.
    /// </summary>
    public abstract class AbstractStreamFactory : IStreamFactory
    {
        protected AbstractStreamFactory(string name)
        {
            Name = name;
        }

        public event DeviceDiscoveredEventHandler DeviceDiscovered;
        public event DeviceDiscoveredEventHandler DeviceUndiscovered;
        public event RSSIChangedHandler RSSIChanged;

        public string Name { get; private set; }

        /// <summary>
        /// True between StartDiscovery and StopDiscovery; a periodic scan stops when it goes false.
        /// </summary>
        public bool Discovering { get; protected set; }

        public abstract void StartDiscovery();

        public abstract void StopDiscovery();

        public virtual void PauseDiscovery()
        {
            StopDiscovery();
        }

        public virtual void ResumeDiscovery()
        {
            StartDiscovery();
        }

        public virtual bool RemoveDiscoveredDevice(string identifier)
        {
            return false;
        }

        public abstract Stream Create(ConnectionParameters parameters);

        protected void FireDeviceDiscovered(string identifier, ConnectionType type, string connectionString)
        {
            DeviceDiscovered?.Invoke(this, identifier, type, connectionString);
        }

        protected void FireDeviceUndiscovered(string identifier, ConnectionType type, string connectionString)
        {
            DeviceUndiscovered?.Invoke(this, identifier, type, connectionString);
        }
    }
}
