/*
 * Base for transports that discover devices and create their streams. Subclasses implement
 * discovery and Create, and report results through the protected Fire methods. Each Fire method
 * raises its event for subscribers of this type and then the matching ProtoMan-side delegate. The
 * ProtoMan.IStreamFactory members are implemented explicitly and keep their handlers in separate
 * fields. ProtoMan callers pass ConnectionParameters, which are turned into strings and fed to the
 * same abstract methods.
 */
using NLog;

namespace Gardezo.Platform.Protoman;

public abstract class StreamFactory : IStreamFactory, ProtoMan.IStreamFactory
{

	//-----------
	// private properties and variables
	//-----------
	private static readonly NLog.Logger _logger = LogManager.GetLogger("StreamFactory");

	private string m_name;

    //-----------
	// constants
	//-----------
	public static readonly string STREAM = "Stream";

    //---------
    // Methods
    // that must be overridden
    //---------
    public abstract void StartDiscovery();
    public abstract void StopDiscovery();
    public abstract bool RemoveDiscoveredDevice(string connectionString);
    public abstract Stream Create(string connectionString);
            


    //-------------------
    // Protected Methods
    //-------------------
	protected StreamFactory( string name )
	{
		m_name = name;
	}

    //-------------------
    // Public Properties
    //-------------------
    public event DiscoveryCompleteEventHandler? DiscoveryComplete;
    public event DeviceDiscoveredEventHandler? DeviceDiscovered;
    public event DeviceUndiscoveredEventHandler? DeviceUndiscovered;
	public event RssiChangedHandler? RssiChanged;

    public string Name
	{
		get { return m_name; }
	}

	protected void FireDiscoveryComplete()
	{
        _logger.Info("{name} discovery complete", m_name);
		DiscoveryComplete?.Invoke(this);
		m_protoManDiscoveryComplete?.Invoke(this);
	}

	protected void FireDeviceDiscovered( string identifier, DeviceType deviceType, ConnectionType connectionType, string connectionString )
	{
        _logger.Info("{name} discovered {deviceType} {identifier} {connectionType} [{connectionString}]", m_name, deviceType, identifier, connectionType, connectionString );
        DeviceDiscovered?.Invoke( this, identifier, deviceType, connectionType, connectionString );
        // Both enums are converted by member name; for example, DeviceType.Iva becomes
        // ProtoMan.DeviceType.Iva. A name missing from the ProtoMan enum makes Enum.Parse throw
        // ArgumentException after the local handlers have already run.
        m_protoManDeviceDiscovered?.Invoke( this, identifier, Enum.Parse<ProtoMan.DeviceType>( deviceType.ToString() ), ToProtoMan( connectionType ), connectionString );
	}

	protected void FireDeviceUndiscovered( string identifier, ConnectionType connectionType )
	{
        _logger.Info("{name} undiscovered {identifier} {connectionType}", m_name, identifier, connectionType );
        DeviceUndiscovered?.Invoke( this, identifier, connectionType );
        m_protoManDeviceUndiscovered?.Invoke( this, identifier, ToProtoMan( connectionType ) );
	}

	protected void FireRssiChanged( string identifier, int rssi )
	{
		// Unlike the other Fire methods, this one writes no log entry.
		RssiChanged?.Invoke( this, identifier, rssi );
		m_protoManRssiChanged?.Invoke( this, identifier, rssi );
	}

	//-------------------
	// The same factory under the ProtoMan names (CaaManager's registry): its events carry the
	// ProtoMan members of the same names, connection parameters hand on their connection string,
	// and its streams are ProtoMan streams.
	//-------------------
	private ProtoMan.DiscoveryCompleteEventHandler? m_protoManDiscoveryComplete;
	private ProtoMan.DeviceDiscoveredEventHandler? m_protoManDeviceDiscovered;
	private ProtoMan.DeviceUndiscoveredEventHandler? m_protoManDeviceUndiscovered;
	private ProtoMan.RssiChangedHandler? m_protoManRssiChanged;

	event ProtoMan.DiscoveryCompleteEventHandler ProtoMan.IStreamFactory.DiscoveryComplete { add => m_protoManDiscoveryComplete += value; remove => m_protoManDiscoveryComplete -= value; }
	event ProtoMan.DeviceDiscoveredEventHandler ProtoMan.IStreamFactory.DeviceDiscovered { add => m_protoManDeviceDiscovered += value; remove => m_protoManDeviceDiscovered -= value; }
	event ProtoMan.DeviceUndiscoveredEventHandler ProtoMan.IStreamFactory.DeviceUndiscovered { add => m_protoManDeviceUndiscovered += value; remove => m_protoManDeviceUndiscovered -= value; }
	event ProtoMan.RssiChangedHandler ProtoMan.IStreamFactory.RssiChanged { add => m_protoManRssiChanged += value; remove => m_protoManRssiChanged -= value; }

	/// <summary>
	/// The string overloads receive parameters.ToString(), so that text must be in the key=value
	/// form they parse.
	/// </summary>
	bool ProtoMan.IStreamFactory.RemoveDiscoveredDevice( ProtoMan.ConnectionParameters parameters ) => RemoveDiscoveredDevice( parameters.ToString() );

	ProtoMan.Stream ProtoMan.IStreamFactory.Create( ProtoMan.ConnectionParameters parameters ) => Create( parameters.ToString() );

	/// <summary>
	/// Same name-based mapping as for device types.
	/// </summary>
	private static ProtoMan.ConnectionType ToProtoMan( ConnectionType connectionType ) => Enum.Parse<ProtoMan.ConnectionType>( connectionType.ToString() );
}
