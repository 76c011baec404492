/*
 * Exception for a version problem that carries the version byte involved; the message-only
 * constructor records version 0.
 */
namespace Gardezo.Platform.Protoman;

public class VersionException : Exception
{
    #region Constructors

    public VersionException(string message) : this(message, (byte)0)
    {
    }

    public VersionException(string message, byte version)
        : base(message)
    {
        this.Version = version;
    }

    #endregion

    #region Properties

    public byte Version { get; private set; }

    #endregion
}
