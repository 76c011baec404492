namespace Gardezo.CaaCore;

using Gardezo.Platform.ProtoMan;

/// <summary>
/// Pairs a connection type with its connection string; both are set only by the constructor.
/// </summary>
public class ConnectionInfo
{
    public ConnectionType Type { get; private set; }
    public string ConnectionString { get; private set; }
    public ConnectionInfo(ConnectionType type, string connectionString)
    {
        Type = type;
        ConnectionString = connectionString;
    }
}
