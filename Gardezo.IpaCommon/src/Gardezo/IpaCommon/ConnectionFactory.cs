/*
 * Declares a connection source that callers start and stop, which reports added and removed
 * ConnectionInfo through events and lets callers remove one.
 */
namespace Gardezo.IpaCommon
{
    public delegate void ConnectionEventHandler(ConnectionInfo connectionInfo);

    public interface IConnectionFactory
    {
        event ConnectionEventHandler ConnectionAdded;
        event ConnectionEventHandler ConnectionRemoved;

        void Start();
        void Stop();
        void RemoveConnection(ConnectionInfo connectionInfo);
    }
}
