/*
 * Sends numbered request messages to a remote device over a ProtoMan stream and turns each reply
 * into a typed result, one request at a time. Every public request method takes _Lock, calls
 * CheckForErrors, stores the expected reply id in _ResponseID, writes the message through _Core,
 * then blocks on _Event until _Core_MessageReceived or _Core_Closed signals it. Those handlers
 * check the incoming id against _ResponseID and leave any mismatch, error reply, read failure or
 * closure in _Exception or _Closed. The waiting method then calls CheckForErrors again, which
 * rethrows that state, before it reads the reply body from _Core. Open must run first, because it
 * creates _Core and clears the closed state that otherwise rejects every request.
 */
using System;
using System.Text;

namespace Gardezo.CaaCore.IwaProtoMan
{
	/// <summary>
	/// Remote Control Client of IWA
	/// Auto-Generated code do not modify
	/// </summary>
	public class Client
	{
		/// <summary>
		/// Each request method holds this lock for its whole round trip. As a result only one
		/// request is outstanding at a time, and the reply body is read by the same method that
		/// sent the request.
		/// </summary>
		object			_Lock		= new object();
		/// <summary>
		/// Starts unsignalled and is set only by the two handlers. Each request waits on it once,
		/// and the auto-reset consumes the signal, so a later request needs a fresh reply before it
		/// wakes.
		/// </summary>
		System.Threading.AutoResetEvent	_Event		= new System.Threading.AutoResetEvent(false);
		/// <summary>
		/// Null until Open runs. Request methods called before Open do not reach it, because
		/// _Closed starts true and CheckForErrors throws first.
		/// </summary>
		Core			_Core;

		/// <summary>
		/// Holds the id of the reply that the pending request expects, or -1 when nothing is
		/// pending. Both handlers set it back to -1 before they signal _Event.
		/// </summary>
		int				_ResponseID	= -1;
		/// <summary>
		/// Starts true, so requests are refused until Open reports the core as open. _Core_Closed
		/// sets it back to true.
		/// </summary>
		bool			_Closed		= true;
		/// <summary>
		/// Carries an error from the receiving side to the thread waiting in a request method.
		/// CheckForErrors clears it at the moment it throws it, so each stored error is reported
		/// once.
		/// </summary>
		Exception		_Exception	= null;

		/// <summary>
		/// Default logger built over a null writer. The constructor replaces it only when it is
		/// given a non-null logger.
		/// </summary>
		Gardezo.Platform.ILogger _Logger = new Gardezo.Platform.Logger( (System.IO.StreamWriter)null, true );
		Gardezo.Platform.ProtoMan.Stream _Stream;
		/// <summary>
		/// Decides whether the logger is passed to each Link. When this is false, Link receives
		/// null instead.
		/// </summary>
		bool _Debug = false;
		/// <summary>
		/// Forwarded unchanged to every Link created by Open and CheckPower. It is 5 unless the
		/// constructor supplies another value.
		/// </summary>
		int _MainLoopSleepTime_ms = 5;

		/// <summary>
		/// Fired when the Client is closed
		/// </summary>
		public event EventHandler<Gardezo.Platform.ProtoMan.ClosedEventArgs> Closed;

		public readonly Gardezo.Platform.ProtoMan.VersionInfo VersionInfo = new Gardezo.Platform.ProtoMan.VersionInfo(
			$"2;" +
			$"Iwa;" +
			$"29;" +
			$"{System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString()}");

		/// <summary>
		/// Internal, so instances are created from within this assembly. The stream is required,
		/// while debug, loop sleep time and logger only tune the Links that are built later.
		/// </summary>
		internal Client(Gardezo.Platform.ProtoMan.Stream stream, bool debug, int mainLoopSleepTime_ms, Gardezo.Platform.ILogger logger)
		{
			// Rejects a null stream here, which keeps Open and CheckPower from building a Link
			// over null.
			_Stream = stream ?? throw new ArgumentNullException( "stream" );
			_Debug = debug;
			_MainLoopSleepTime_ms = mainLoopSleepTime_ms;
			// A null logger keeps the default one created by the field initializer.
			if( logger != null ) {
				_Logger = logger;
			}
		}

		/// <summary>
		/// Builds a new Core over a new Link on the stored stream and attaches both handlers before
		/// opening it, so no Closed or MessageReceived event raised during the open is missed.
		/// Returns whatever VersionInfo _Core.Open returns.
		/// </summary>
		public Gardezo.Platform.ProtoMan.VersionInfo Open()
		{
			_Core = new Core( new Link( _Stream, _MainLoopSleepTime_ms, _Debug ? _Logger : null ) );
			_Core.Closed += _Core_Closed;
			_Core.MessageReceived += _Core_MessageReceived;
			// The lock keeps request methods out while the shared state is reset for the new
			// connection.
			lock ( _Lock ) {
				// Drops any signal left over from an earlier connection, so the first request
				// after Open waits for its own reply.
				_Event.Reset();
				// Cleared before _Core.Open is called, so a Closed event raised during the open
				// can still mark the client closed afterwards.
				_Closed = false;
				_Exception = null;
				Gardezo.Platform.ProtoMan.VersionInfo retVal;
				try {
					retVal = _Core.Open();
				}
				finally {
					// Runs even when _Core.Open throws, so _Closed matches the actual state of the
					// core. After a failed open, later requests throw "Connection closed" instead
					// of writing to a core that is not open.
					_Closed = !_Core.IsOpen();
				}
				// Rethrows a ConnectionException stored by _Core_Closed during the open. If no
				// error was stored but the core is not open, it throws "Connection closed" instead
				// of returning the version.
				CheckForErrors();
				return retVal;
			}
		}

		public bool CheckPower()
		{
			// Uses a separate Core that has no Closed or MessageReceived handlers attached, so
			// _Core and the request/reply methods that rely on it are left untouched.
			Core core = new Core( new Link( _Stream, _MainLoopSleepTime_ms, _Debug ? _Logger : null ) );
			// Waits for any request in progress to finish, so the power check does not interleave
			// its traffic with a request on the same stream.
			lock ( _Lock ) {
				return core.CheckPower();
			}
		}

		public bool IsOpen()
		{
			// Returns false before Open, because _Core is still null. After that it defers to the
			// core's own state.
			return ( _Core != null && _Core.IsOpen() );
		}

		public void Close()
		{
			// Does nothing before Open. _Closed is not changed here and only becomes true if the
			// core raises Closed.
			_Core?.Close();
		}

		public void Terminate( String message )
		{
			// Like Close, this only forwards to the core and does nothing when no core has been
			// created yet.
			_Core?.Terminate( message );
		}

		/// <summary>
		/// Marks the client closed, stores a ConnectionException carrying the event's message, and
		/// cancels the pending reply id. It then wakes any request blocked in WaitOne, which would
		/// otherwise wait forever, so that request throws from its second CheckForErrors.
		/// </summary>
		private void _Core_Closed( Object sender, Gardezo.Platform.ProtoMan.ClosedEventArgs e )
		{
			_Closed = true;
			_Exception = new Gardezo.Platform.ConnectionException( e.Message );
			_ResponseID = -1;
			_Event.Set();

			// Forwards the original event arguments to subscribers, with this client as the sender
			// instead of the core.
			Closed?.Invoke( this, e );
		}

		/// <summary>
		/// Reads only the message header. The body of a matching reply stays in _Core for the
		/// waiting request method to read after it wakes.
		/// </summary>
		private void _Core_MessageReceived()
		{
			try {
				byte id = _Core.ReadMessageBegin();
				// Example with a request pending for id 5: a reply with id 5 leaves _Exception
				// null, and a reply with id 0 turns the next byte into a
				// ProtoManException.ExceptionType. A reply with id 7 produces "Received message id
				// 7, expecting 5". When nothing is pending, _ResponseID is -1 and no byte id can
				// equal it, so any incoming message is stored as a mismatch error.
				if( _ResponseID != -1 && id == 0 ) {
					_Exception = new ProtoManException( (ProtoManException.ExceptionType)_Core.ReadByte() );
				}
				else if( _ResponseID != id ) {
					_Exception = new Exception( $"Received message id {id}, expecting {_ResponseID}" );
				}
			}
			catch( Exception ex ) {
				// A failure while reading the header is handed to the waiting request thread
				// instead of escaping on the receiving side.
				_Exception = ex;
			}
			// The pending id is cleared before the signal, so a message arriving after this reply
			// is treated as unexpected.
			_ResponseID = -1;
			_Event.Set();
		}

		/// <summary>
		/// Called twice per request. The first call, before sending, reports an error or closure
		/// left over from earlier. The second, after waking, reports the outcome of the current
		/// reply. A stored exception takes precedence over the closed flag.
		/// </summary>
		private void CheckForErrors()
		{
			if( _Exception != null ) {
				Exception e = _Exception;
				_Exception = null;
				// Drops any signal still set alongside the error, so the next request does not
				// return from WaitOne before its own reply arrives.
				_Event.Reset();
				throw e;
			}
			// Reached only when no exception is stored, for example before Open or after a failed
			// open.
			if( _Closed ) {
				throw new Gardezo.Platform.ConnectionException( "Connection closed" );
			}
		}

		/// <summary>
		/// Shows the pattern every request method follows. The reply id is stored before the
		/// message is written, because the handler may run as soon as the reply arrives. The reply
		/// body here is a single byte, read only after the second error check.
		/// </summary>
		public byte A1_GetProgramPartition()
		{
			lock( _Lock ) {
				CheckForErrors();
				_ResponseID = 2;
				_Core.WriteMessageBegin( 2 );
				_Core.WriteMessageEnd();

				// Waits with no timeout. Only a reply or a Closed event from the core ends the
				// wait.
				_Event.WaitOne();
				CheckForErrors();
				byte retVal = _Core.ReadByte();

				return retVal;
			}
		}

		/// <summary>
		/// The FileData writes its own fields between the message begin and end. The reply is a
		/// single bool.
		/// </summary>
		public bool A2_SendData( FileData data )
		{
			lock( _Lock ) {
				CheckForErrors();
				_ResponseID = 3;
				_Core.WriteMessageBegin( 3 );
				data.Write( _Core );
				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
				bool retVal = _Core.ReadBool();

				return retVal;
			}
		}

		/// <summary>
		/// The section is sent as its enum value cast to a byte, followed by checksum and then
		/// length as 64-bit values. The reply is one 64-bit value.
		/// </summary>
		public ulong A3_VerifyData( MemorySection section, UInt64 checksum, UInt64 iLength )
		{
			lock( _Lock ) {
				CheckForErrors();
				_ResponseID = 4;
				_Core.WriteMessageBegin( 4 );
				_Core.WriteByte( (byte)section );
				_Core.WriteUInt64( checksum );
				_Core.WriteUInt64( iLength );
				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
				ulong retVal = _Core.ReadUInt64();

				return retVal;
			}
		}

		/// <summary>
		/// Reads a zero-terminated ASCII reply into an 18-byte buffer, so at most 17 characters are
		/// accepted.
		/// </summary>
		public string A4_GetFirmwareBootVersion()
		{
			lock( _Lock ) {
				CheckForErrors();
				_ResponseID = 5;
				_Core.WriteMessageBegin( 5 );
				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
				byte[] buffer = new byte[ 18 ];
				int count = 0;
				// Each byte is stored before it is compared with zero. For the bytes 'V', '1', 0
				// the loop stops with count 2, and the result is "V1". Bytes after the terminator
				// are never read.
				while( count < buffer.Length && ( buffer[ count ] = _Core.ReadByte() ) != 0 ) {
					++count;
				}
				// The count reaches the buffer length only when 18 non-zero bytes arrive with no
				// terminator, and that case throws.
				if( count == buffer.Length ) {
					throw new Exception($"Received string length for retVal exceeds maximum size of 17");
				}
				string retVal = Encoding.ASCII.GetString( buffer, 0, count );

				return retVal;
			}
		}

		/// <summary>
		/// The reply body is decoded by Info.Read, and the instance it returns is the result.
		/// </summary>
		public Info Poll()
		{
			lock( _Lock ) {
				CheckForErrors();
				_ResponseID = 69;
				_Core.WriteMessageBegin( 69 );
				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
				Info retVal = new Info().Read( _Core );

				return retVal;
			}
		}

		/// <summary>
		/// Same flow as Poll, but a different reply id and a DiagnosticsInfo body.
		/// </summary>
		public DiagnosticsInfo DiagnosticsPoll()
		{
			lock( _Lock ) {
				CheckForErrors();
				_ResponseID = 31;
				_Core.WriteMessageBegin( 31 );
				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
				DiagnosticsInfo retVal = new DiagnosticsInfo().Read( _Core );

				return retVal;
			}
		}

		public DebugData DebugPoll()
		{
			lock( _Lock ) {
				CheckForErrors();
				_ResponseID = 30;
				_Core.WriteMessageBegin( 30 );
				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
				DebugData retVal = new DebugData().Read( _Core );

				return retVal;
			}
		}

		/// <summary>
		/// The part number is sent as ASCII bytes followed by a 0 terminator, with at most 15 bytes
		/// before the terminator. For example, "AB12" puts 5 bytes on the wire. Characters outside
		/// ASCII are encoded as '?' by Encoding.ASCII, which counts against the limit.
		/// </summary>
		public void SetPartNumber( string pnum )
		{
			lock( _Lock ) {
				CheckForErrors();
				_ResponseID = 85;
				_Core.WriteMessageBegin( 85 );
				byte[] buffer = System.Text.Encoding.ASCII.GetBytes( pnum );
				if( buffer.Length > 15 ) {
					throw new Exception( $"Sent string length of {buffer.Length} for {nameof( pnum )} exceeds maximum size of 15" );
				}
				for( int i = 0; i < buffer.Length; ++i ) {
					_Core.WriteByte( buffer[ i ] );
				}
				_Core.WriteByte( 0 );
				_Core.WriteMessageEnd();

				// This is a setter, so no reply body is read. The call only confirms that a reply
				// with id 85, and not an error, came back.
				_Event.WaitOne();
				CheckForErrors();
			}
		}

		public string GetPartNumber()
		{
			lock( _Lock ) {
				CheckForErrors();
				_ResponseID = 49;
				_Core.WriteMessageBegin( 49 );
				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
				// 16 bytes holds up to 15 characters plus the terminator, matching the limit that
				// SetPartNumber enforces when sending.
				byte[] buffer = new byte[ 16 ];
				int count = 0;
				while( count < buffer.Length && ( buffer[ count ] = _Core.ReadByte() ) != 0 ) {
					++count;
				}
				if( count == buffer.Length ) {
					throw new Exception($"Received string length for retVal exceeds maximum size of 15");
				}
				string retVal = Encoding.ASCII.GetString( buffer, 0, count );

				return retVal;
			}
		}

		/// <summary>
		/// Same framing as SetPartNumber, with a limit of 5 bytes. For example, "B2" is sent as 3
		/// bytes.
		/// </summary>
		public void SetBuildStandard( string bs )
		{
			lock( _Lock ) {
				CheckForErrors();
				_ResponseID = 73;
				_Core.WriteMessageBegin( 73 );
				byte[] buffer = System.Text.Encoding.ASCII.GetBytes( bs );
				if( buffer.Length > 5 ) {
					throw new Exception( $"Sent string length of {buffer.Length} for {nameof( bs )} exceeds maximum size of 5" );
				}
				for( int i = 0; i < buffer.Length; ++i ) {
					_Core.WriteByte( buffer[ i ] );
				}
				_Core.WriteByte( 0 );
				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
			}
		}

		public string GetBuildStandard()
		{
			lock( _Lock ) {
				CheckForErrors();
				_ResponseID = 34;
				_Core.WriteMessageBegin( 34 );
				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
				// 6 bytes allows the 5 characters SetBuildStandard can send, plus the terminator.
				byte[] buffer = new byte[ 6 ];
				int count = 0;
				while( count < buffer.Length && ( buffer[ count ] = _Core.ReadByte() ) != 0 ) {
					++count;
				}
				if( count == buffer.Length ) {
					throw new Exception($"Received string length for retVal exceeds maximum size of 5");
				}
				string retVal = Encoding.ASCII.GetString( buffer, 0, count );

				return retVal;
			}
		}

		/// <summary>
		/// Same framing as SetPartNumber, with a limit of 12 bytes before the terminator.
		/// </summary>
		public void SetSerialNumber( string snum )
		{
			lock( _Lock ) {
				CheckForErrors();
				_ResponseID = 91;
				_Core.WriteMessageBegin( 91 );
				byte[] buffer = System.Text.Encoding.ASCII.GetBytes( snum );
				if( buffer.Length > 12 ) {
					throw new Exception( $"Sent string length of {buffer.Length} for {nameof( snum )} exceeds maximum size of 12" );
				}
				for( int i = 0; i < buffer.Length; ++i ) {
					_Core.WriteByte( buffer[ i ] );
				}
				_Core.WriteByte( 0 );
				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
			}
		}

		public string GetSerialNumber()
		{
			lock( _Lock ) {
				CheckForErrors();
				_ResponseID = 56;
				_Core.WriteMessageBegin( 56 );
				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
				// 13 bytes holds up to 12 characters plus the terminator. A 13th non-zero byte
				// makes the method throw.
				byte[] buffer = new byte[ 13 ];
				int count = 0;
				while( count < buffer.Length && ( buffer[ count ] = _Core.ReadByte() ) != 0 ) {
					++count;
				}
				if( count == buffer.Length ) {
					throw new Exception($"Received string length for retVal exceeds maximum size of 12");
				}
				string retVal = Encoding.ASCII.GetString( buffer, 0, count );

				return retVal;
			}
		}

		/// <summary>
		/// ConfigurationVersions serialises itself into the open message, and no reply body is
		/// read.
		/// </summary>
		public void SetConfigVersions( ConfigurationVersions vers )
		{
			lock( _Lock ) {
				CheckForErrors();
				_ResponseID = 77;
				_Core.WriteMessageBegin( 77 );
				vers.Write( _Core );
				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
			}
		}

		/// <summary>
		/// Reads back the structure whose layout ConfigurationVersions.Read defines.
		/// </summary>
		public ConfigurationVersions GetConfigVersions()
		{
			lock( _Lock ) {
				CheckForErrors();
				_ResponseID = 38;
				_Core.WriteMessageBegin( 38 );
				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
				ConfigurationVersions retVal = new ConfigurationVersions().Read( _Core );

				return retVal;
			}
		}

		/// <summary>
		/// Same set and get pairing as the configuration versions, with CalData doing its own
		/// encoding.
		/// </summary>
		public void SetCalData( CalData calData )
		{
			lock( _Lock ) {
				CheckForErrors();
				_ResponseID = 74;
				_Core.WriteMessageBegin( 74 );
				calData.Write( _Core );
				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
			}
		}

		public CalData GetCalData()
		{
			lock( _Lock ) {
				CheckForErrors();
				_ResponseID = 35;
				_Core.WriteMessageBegin( 35 );
				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
				CalData retVal = new CalData().Read( _Core );

				return retVal;
			}
		}

		/// <summary>
		/// The request has no payload and the reply has no body. Success means only that a reply
		/// with the matching id came back.
		/// </summary>
		public void ClearAlarms()
		{
			lock( _Lock ) {
				CheckForErrors();
				_ResponseID = 29;
				_Core.WriteMessageBegin( 29 );
				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
			}
		}

		/// <summary>
		/// The timeout is sent as a 16-bit unsigned value, so 65535 is the largest that can be
		/// sent.
		/// </summary>
		public void Identify( UInt16 timeout_ms )
		{
			lock( _Lock ) {
				CheckForErrors();
				_ResponseID = 67;
				_Core.WriteMessageBegin( 67 );
				_Core.WriteUInt16( timeout_ms );
				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
			}
		}

		/// <summary>
		/// The reply body is read as a 32-bit unsigned value.
		/// </summary>
		public uint GetEEPROMWriteCount()
		{
			lock( _Lock ) {
				CheckForErrors();
				_ResponseID = 39;
				_Core.WriteMessageBegin( 39 );
				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
				uint retVal = _Core.ReadUInt32();

				return retVal;
			}
		}

		/// <summary>
		/// The mode enum is sent as its value cast to a byte.
		/// </summary>
		public void SetCommunicationMode( CommunicationMode mode )
		{
			lock( _Lock ) {
				CheckForErrors();
				_ResponseID = 76;
				_Core.WriteMessageBegin( 76 );
				_Core.WriteByte( (byte)mode );
				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
			}
		}

		public void SetChargingMode( ChargingMode mode )
		{
			lock( _Lock ) {
				CheckForErrors();
				_ResponseID = 75;
				_Core.WriteMessageBegin( 75 );
				_Core.WriteByte( (byte)mode );
				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
			}
		}

		public void TurnOff()
		{
			lock( _Lock ) {
				CheckForErrors();
				_ResponseID = 114;
				_Core.WriteMessageBegin( 114 );
				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
			}
		}

		/// <summary>
		/// The Bluetooth LE calls that return a uint read a 32-bit reply. This code passes the
		/// value through without interpreting it.
		/// </summary>
		public uint BtLeInit()
		{
			lock( _Lock ) {
				CheckForErrors();
				_ResponseID = 13;
				_Core.WriteMessageBegin( 13 );
				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
				uint retVal = _Core.ReadUInt32();

				return retVal;
			}
		}

		public uint BtLeGetStatus()
		{
			lock( _Lock ) {
				CheckForErrors();
				_ResponseID = 11;
				_Core.WriteMessageBegin( 11 );
				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
				uint retVal = _Core.ReadUInt32();

				return retVal;
			}
		}

		public uint BtLeSayHello()
		{
			lock( _Lock ) {
				CheckForErrors();
				_ResponseID = 22;
				_Core.WriteMessageBegin( 22 );
				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
				uint retVal = _Core.ReadUInt32();

				return retVal;
			}
		}

		/// <summary>
		/// The message is sent as zero-terminated ASCII with at most 10 bytes, and the reply is a
		/// 32-bit value. An empty string sends only the terminator.
		/// </summary>
		public uint BtLeSendMessage( string msg )
		{
			lock( _Lock ) {
				CheckForErrors();
				_ResponseID = 23;
				_Core.WriteMessageBegin( 23 );
				byte[] buffer = System.Text.Encoding.ASCII.GetBytes( msg );
				if( buffer.Length > 10 ) {
					throw new Exception( $"Sent string length of {buffer.Length} for {nameof( msg )} exceeds maximum size of 10" );
				}
				for( int i = 0; i < buffer.Length; ++i ) {
					_Core.WriteByte( buffer[ i ] );
				}
				_Core.WriteByte( 0 );
				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
				uint retVal = _Core.ReadUInt32();

				return retVal;
			}
		}

		/// <summary>
		/// An 11-byte buffer accepts up to 10 characters, the same limit BtLeSendMessage applies
		/// when sending.
		/// </summary>
		public string BtLeReadMessage()
		{
			lock( _Lock ) {
				CheckForErrors();
				_ResponseID = 21;
				_Core.WriteMessageBegin( 21 );
				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
				byte[] buffer = new byte[ 11 ];
				int count = 0;
				while( count < buffer.Length && ( buffer[ count ] = _Core.ReadByte() ) != 0 ) {
					++count;
				}
				if( count == buffer.Length ) {
					throw new Exception($"Received string length for retVal exceeds maximum size of 10");
				}
				string retVal = Encoding.ASCII.GetString( buffer, 0, count );

				return retVal;
			}
		}

		/// <summary>
		/// The reply is a single bool and has no further body.
		/// </summary>
		public bool BtLeGetConnected()
		{
			lock( _Lock ) {
				CheckForErrors();
				_ResponseID = 6;
				_Core.WriteMessageBegin( 6 );
				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
				bool retVal = _Core.ReadBool();

				return retVal;
			}
		}

		public BtLeDiagnosticsData BtLeGetDiagData()
		{
			lock( _Lock ) {
				CheckForErrors();
				_ResponseID = 8;
				_Core.WriteMessageBegin( 8 );
				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
				BtLeDiagnosticsData retVal = new BtLeDiagnosticsData().Read( _Core );

				return retVal;
			}
		}

		public BtLeTxPowerData BtLeGetTxPower()
		{
			lock( _Lock ) {
				CheckForErrors();
				_ResponseID = 12;
				_Core.WriteMessageBegin( 12 );
				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
				BtLeTxPowerData retVal = new BtLeTxPowerData().Read( _Core );

				return retVal;
			}
		}

		/// <summary>
		/// Sends two signed 16-bit values, minimum first and then maximum. No check is made here
		/// that the minimum does not exceed the maximum.
		/// </summary>
		public uint BtLeSetTxPower( Int16 min_power_ddBm, Int16 max_power_ddBm )
		{
			lock( _Lock ) {
				CheckForErrors();
				_ResponseID = 24;
				_Core.WriteMessageBegin( 24 );
				_Core.WriteInt16( min_power_ddBm );
				_Core.WriteInt16( max_power_ddBm );
				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
				uint retVal = _Core.ReadUInt32();

				return retVal;
			}
		}

		public BtLeConnectionParams BtLeGetConnectionParams()
		{
			lock( _Lock ) {
				CheckForErrors();
				_ResponseID = 7;
				_Core.WriteMessageBegin( 7 );
				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
				BtLeConnectionParams retVal = new BtLeConnectionParams().Read( _Core );

				return retVal;
			}
		}

		public uint BtLeStartPeriodicAdvertising()
		{
			lock( _Lock ) {
				CheckForErrors();
				_ResponseID = 26;
				_Core.WriteMessageBegin( 26 );
				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
				uint retVal = _Core.ReadUInt32();

				return retVal;
			}
		}

		public uint BtLeStopPeriodicAdvertising()
		{
			lock( _Lock ) {
				CheckForErrors();
				_ResponseID = 28;
				_Core.WriteMessageBegin( 28 );
				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
				uint retVal = _Core.ReadUInt32();

				return retVal;
			}
		}

		public uint BtLeGetPeriodicAdvertisingStatus()
		{
			lock( _Lock ) {
				CheckForErrors();
				_ResponseID = 9;
				_Core.WriteMessageBegin( 9 );
				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
				uint retVal = _Core.ReadUInt32();

				return retVal;
			}
		}

		public uint BtLeStart()
		{
			lock( _Lock ) {
				CheckForErrors();
				_ResponseID = 25;
				_Core.WriteMessageBegin( 25 );
				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
				uint retVal = _Core.ReadUInt32();

				return retVal;
			}
		}

		public uint BtLeStop()
		{
			lock( _Lock ) {
				CheckForErrors();
				_ResponseID = 27;
				_Core.WriteMessageBegin( 27 );
				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
				uint retVal = _Core.ReadUInt32();

				return retVal;
			}
		}

		/// <summary>
		/// This reply is 16 bits wide, unlike the 32-bit status replies around it.
		/// </summary>
		public ushort BtLeGetState()
		{
			lock( _Lock ) {
				CheckForErrors();
				_ResponseID = 10;
				_Core.WriteMessageBegin( 10 );
				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
				ushort retVal = _Core.ReadUInt16();

				return retVal;
			}
		}

		public bool BtLeNcpDfuGetMode()
		{
			lock( _Lock ) {
				CheckForErrors();
				_ResponseID = 15;
				_Core.WriteMessageBegin( 15 );
				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
				bool retVal = _Core.ReadBool();

				return retVal;
			}
		}

		public uint BtLeNcpDfuGetStatus()
		{
			lock( _Lock ) {
				CheckForErrors();
				_ResponseID = 16;
				_Core.WriteMessageBegin( 16 );
				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
				uint retVal = _Core.ReadUInt32();

				return retVal;
			}
		}

		public uint BtLeNcpDfuGetBootloaderVersion()
		{
			lock( _Lock ) {
				CheckForErrors();
				_ResponseID = 14;
				_Core.WriteMessageBegin( 14 );
				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
				uint retVal = _Core.ReadUInt32();

				return retVal;
			}
		}

		public void BtLeNcpDfuStart()
		{
			lock( _Lock ) {
				CheckForErrors();
				_ResponseID = 17;
				_Core.WriteMessageBegin( 17 );
				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
			}
		}

		public uint BtLeNcpDfuUploadStart()
		{
			lock( _Lock ) {
				CheckForErrors();
				_ResponseID = 20;
				_Core.WriteMessageBegin( 20 );
				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
				uint retVal = _Core.ReadUInt32();

				return retVal;
			}
		}

		/// <summary>
		/// Accepts at most 200 bytes. The data is sent as a 16-bit count followed by the raw bytes.
		/// For example, a 3-byte array goes out as count 3 and then those 3 bytes, and an empty
		/// array sends only a count of 0.
		/// </summary>
		public uint BtLeNcpDfuUploadData( byte[] data )
		{
			lock( _Lock ) {
				CheckForErrors();
				_ResponseID = 18;
				_Core.WriteMessageBegin( 18 );
				if( data.Length > 200 ) {
					throw new Exception( $"Sent array length of {data.Length} for {nameof( data )} exceeds maximum size of 200" );
				}
				_Core.WriteUInt16( (ushort)data.Length );
				for( int i = 0; i < data.Length; ++i ) {
					_Core.WriteByte( data[ i ] );
				}
				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
				uint retVal = _Core.ReadUInt32();

				return retVal;
			}
		}

		public uint BtLeNcpDfuUploadFinish()
		{
			lock( _Lock ) {
				CheckForErrors();
				_ResponseID = 19;
				_Core.WriteMessageBegin( 19 );
				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
				uint retVal = _Core.ReadUInt32();

				return retVal;
			}
		}

		public void SetInstrumentState( InstrumentState state )
		{
			lock( _Lock ) {
				CheckForErrors();
				_ResponseID = 81;
				_Core.WriteMessageBegin( 81 );
				_Core.WriteByte( (byte)state );
				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
			}
		}

		/// <summary>
		/// The reply byte is cast to the enum without a range check, so an undefined value comes
		/// through as an unnamed enum value.
		/// </summary>
		public InstrumentState GetInstrumentState()
		{
			lock( _Lock ) {
				CheckForErrors();
				_ResponseID = 43;
				_Core.WriteMessageBegin( 43 );
				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
				InstrumentState retVal = (InstrumentState)_Core.ReadByte();

				return retVal;
			}
		}

		public void SetPowerMode( PowerMode mode )
		{
			lock( _Lock ) {
				CheckForErrors();
				_ResponseID = 86;
				_Core.WriteMessageBegin( 86 );
				_Core.WriteByte( (byte)mode );
				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
			}
		}

		public PowerMode GetPowerMode()
		{
			lock( _Lock ) {
				CheckForErrors();
				_ResponseID = 50;
				_Core.WriteMessageBegin( 50 );
				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
				PowerMode retVal = (PowerMode)_Core.ReadByte();

				return retVal;
			}
		}

		public MeasurementMode GetMeasurementMode()
		{
			lock( _Lock ) {
				CheckForErrors();
				_ResponseID = 48;
				_Core.WriteMessageBegin( 48 );
				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
				MeasurementMode retVal = (MeasurementMode)_Core.ReadByte();

				return retVal;
			}
		}

		/// <summary>
		/// The reply is a 64-bit value, the same width SetRxHighLowSwitchFreq_Hz sends.
		/// </summary>
		public UInt64 GetRxHighLowSwitchFreq_Hz()
		{
			lock( _Lock ) {
				CheckForErrors();
				_ResponseID = 55;
				_Core.WriteMessageBegin( 55 );
				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
				UInt64 retVal = _Core.ReadUInt64();

				return retVal;
			}
		}

		public void SetRxHighLowSwitchFreq_Hz( UInt64 rxHighLowSwitchFreq_Hz )
		{
			lock( _Lock ) {
				CheckForErrors();
				_ResponseID = 90;
				_Core.WriteMessageBegin( 90 );
				_Core.WriteUInt64( rxHighLowSwitchFreq_Hz );
				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
			}
		}

		/// <summary>
		/// The state byte chooses which definition the reply carries, and
		/// InstrumentStateDefinition.Read decodes that reply.
		/// </summary>
		public InstrumentStateDefinition GetInstrumentStateDefinition( InstrumentState state )
		{
			lock( _Lock ) {
				CheckForErrors();
				_ResponseID = 44;
				_Core.WriteMessageBegin( 44 );
				_Core.WriteByte( (byte)state );
				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
				InstrumentStateDefinition retVal = new InstrumentStateDefinition().Read( _Core );

				return retVal;
			}
		}

		/// <summary>
		/// Sends the state byte first and then the definition body, in the same order the matching
		/// getter uses for its key.
		/// </summary>
		public void SetInstrumentStateDefinition( InstrumentState state, InstrumentStateDefinition stateDefinition )
		{
			lock( _Lock ) {
				CheckForErrors();
				_ResponseID = 82;
				_Core.WriteMessageBegin( 82 );
				_Core.WriteByte( (byte)state );
				stateDefinition.Write( _Core );
				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
			}
		}

		/// <summary>
		/// Returns a one-byte count. The byte is used as the location argument for
		/// GetLo1FilterBankDefinition.
		/// </summary>
		public byte GetLo1FilterBankCount()
		{
			lock( _Lock ) {
				CheckForErrors();
				_ResponseID = 46;
				_Core.WriteMessageBegin( 46 );
				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
				byte retVal = _Core.ReadByte();

				return retVal;
			}
		}

		public Lo1FilterBankDefinition GetLo1FilterBankDefinition( byte location )
		{
			lock( _Lock ) {
				CheckForErrors();
				_ResponseID = 47;
				_Core.WriteMessageBegin( 47 );
				_Core.WriteByte( location );
				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
				Lo1FilterBankDefinition retVal = new Lo1FilterBankDefinition().Read( _Core );

				return retVal;
			}
		}

		/// <summary>
		/// Sends the location byte first and then the definition body. This is the same key order
		/// used by SetStimFilterBankDefinition.
		/// </summary>
		public void SetLo1FilterBankDefinition( byte location, Lo1FilterBankDefinition definition )
		{
			lock( _Lock ) {
				CheckForErrors();
				_ResponseID = 84;
				_Core.WriteMessageBegin( 84 );
				_Core.WriteByte( location );
				definition.Write( _Core );
				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
			}
		}

		public byte GetStimFilterBankCount()
		{
			lock( _Lock ) {
				CheckForErrors();
				_ResponseID = 58;
				_Core.WriteMessageBegin( 58 );
				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
				byte retVal = _Core.ReadByte();

				return retVal;
			}
		}

		public StimFilterBankDefinition GetStimFilterBankDefinition( byte location )
		{
			lock( _Lock ) {
				CheckForErrors();
				_ResponseID = 59;
				_Core.WriteMessageBegin( 59 );
				_Core.WriteByte( location );
				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
				StimFilterBankDefinition retVal = new StimFilterBankDefinition().Read( _Core );

				return retVal;
			}
		}

		public void SetStimFilterBankDefinition( byte location, StimFilterBankDefinition definition )
		{
			lock( _Lock ) {
				CheckForErrors();
				_ResponseID = 92;
				_Core.WriteMessageBegin( 92 );
				_Core.WriteByte( location );
				definition.Write( _Core );
				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
			}
		}

		/// <summary>
		/// Each of the state getters below decodes its reply through that type's own Read.
		/// </summary>
		public SwitchState GetSwitchState()
		{
			lock( _Lock ) {
				CheckForErrors();
				_ResponseID = 62;
				_Core.WriteMessageBegin( 62 );
				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
				SwitchState retVal = new SwitchState().Read( _Core );

				return retVal;
			}
		}

		public void SetSwitchState( SwitchState state )
		{
			lock( _Lock ) {
				CheckForErrors();
				_ResponseID = 93;
				_Core.WriteMessageBegin( 93 );
				state.Write( _Core );
				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
			}
		}

		public FilterBankSwitchState GetFilterBankSwitchState()
		{
			lock( _Lock ) {
				CheckForErrors();
				_ResponseID = 42;
				_Core.WriteMessageBegin( 42 );
				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
				FilterBankSwitchState retVal = new FilterBankSwitchState().Read( _Core );

				return retVal;
			}
		}

		public void SetFilterBankSwitchState( FilterBankSwitchState state )
		{
			lock( _Lock ) {
				CheckForErrors();
				_ResponseID = 80;
				_Core.WriteMessageBegin( 80 );
				state.Write( _Core );
				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
			}
		}

		public EnableState GetEnableState()
		{
			lock( _Lock ) {
				CheckForErrors();
				_ResponseID = 40;
				_Core.WriteMessageBegin( 40 );
				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
				EnableState retVal = new EnableState().Read( _Core );

				return retVal;
			}
		}

		public void SetEnableState( EnableState state )
		{
			lock( _Lock ) {
				CheckForErrors();
				_ResponseID = 78;
				_Core.WriteMessageBegin( 78 );
				state.Write( _Core );
				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
			}
		}

		public LedState GetLedState()
		{
			lock( _Lock ) {
				CheckForErrors();
				_ResponseID = 45;
				_Core.WriteMessageBegin( 45 );
				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
				LedState retVal = new LedState().Read( _Core );

				return retVal;
			}
		}

		public void SetLedState( LedState state )
		{
			lock( _Lock ) {
				CheckForErrors();
				_ResponseID = 83;
				_Core.WriteMessageBegin( 83 );
				state.Write( _Core );
				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
			}
		}

		/// <summary>
		/// Sends the instrument state byte and then the ADC parameters, encoded the same way as in
		/// SetADCParams.
		/// </summary>
		public void SetupCalibration( InstrumentState state, ADCParams adcParams )
		{
			lock( _Lock ) {
				CheckForErrors();
				_ResponseID = 106;
				_Core.WriteMessageBegin( 106 );
				_Core.WriteByte( (byte)state );
				adcParams.Write( _Core );
				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
			}
		}

		public uint GetCalStorageSize()
		{
			lock( _Lock ) {
				CheckForErrors();
				_ResponseID = 37;
				_Core.WriteMessageBegin( 37 );
				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
				uint retVal = _Core.ReadUInt32();

				return retVal;
			}
		}

		/// <summary>
		/// Sends the offset as a 32-bit value. Reading a calibration store larger than one reply
		/// means calling this repeatedly with different offsets, and GetCalStorageSize provides the
		/// total size in that unit.
		/// </summary>
		public CalibrationFileData GetCalibrationFileData( uint offset )
		{
			lock( _Lock ) {
				CheckForErrors();
				_ResponseID = 36;
				_Core.WriteMessageBegin( 36 );
				_Core.WriteUInt32( offset );
				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
				CalibrationFileData retVal = new CalibrationFileData().Read( _Core );

				return retVal;
			}
		}

		public bool SendCalibrationFileData( CalibrationFileData data )
		{
			lock( _Lock ) {
				CheckForErrors();
				_ResponseID = 70;
				_Core.WriteMessageBegin( 70 );
				data.Write( _Core );
				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
				bool retVal = _Core.ReadBool();

				return retVal;
			}
		}

		/// <summary>
		/// Sends a fixed field order: the state byte, then a 16-bit count and one byte for each
		/// synth operation, with at most 3. Next come a 16-bit count and each range's own encoding,
		/// with at most 8. These are followed by the sweep count, the injection side byte, the
		/// 64-bit alternate frequency and the bool. For example, 2 operations and 1 range send
		/// count 2, two bytes, count 1 and one range before the scalars.
		/// </summary>
		public void SetupSweep( InstrumentState state, SynthOperation[] synthOp, Range[] sweepRanges_Hz, uint numberSweeps, LOInjectionSide lo1InjectionSide, UInt64 altFreq_Hz, bool simpleData )
		{
			lock( _Lock ) {
				CheckForErrors();
				_ResponseID = 108;
				_Core.WriteMessageBegin( 108 );
				_Core.WriteByte( (byte)state );
				if( synthOp.Length > 3 ) {
					throw new Exception( $"Sent array length of {synthOp.Length} for {nameof( synthOp )} exceeds maximum size of 3" );
				}
				_Core.WriteUInt16( (ushort)synthOp.Length );
				for( int i = 0; i < synthOp.Length; ++i ) {
					_Core.WriteByte( (byte)synthOp[ i ] );
				}
				// This limit is checked only after the synth operations have been written into the
				// message.
				if( sweepRanges_Hz.Length > 8 ) {
					throw new Exception( $"Sent array length of {sweepRanges_Hz.Length} for {nameof( sweepRanges_Hz )} exceeds maximum size of 8" );
				}
				_Core.WriteUInt16( (ushort)sweepRanges_Hz.Length );
				for( int i = 0; i < sweepRanges_Hz.Length; ++i ) {
					sweepRanges_Hz[ i ].Write( _Core );
				}
				_Core.WriteUInt32( numberSweeps );
				_Core.WriteByte( (byte)lo1InjectionSide );
				_Core.WriteUInt64( altFreq_Hz );
				_Core.WriteBool( simpleData );
				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
			}
		}

		/// <summary>
		/// The high settings are sent before the low settings, each as frequency, threshold and
		/// slope, with the slope as a single-precision float. The enable flag comes first.
		/// </summary>
		public void SetupRxSwitching( Boolean rxSwitchingEnabled, UInt16 rxHighFreq_MHz, UInt16 rxHighThreshold, float rxHighSlope, UInt16 rxLowFreq_MHz, UInt16 rxLowThreshold, float rxLowSlope )
		{
			lock( _Lock ) {
				CheckForErrors();
				_ResponseID = 107;
				_Core.WriteMessageBegin( 107 );
				_Core.WriteBool( rxSwitchingEnabled );
				_Core.WriteUInt16( rxHighFreq_MHz );
				_Core.WriteUInt16( rxHighThreshold );
				_Core.WriteSingle( rxHighSlope );
				_Core.WriteUInt16( rxLowFreq_MHz );
				_Core.WriteUInt16( rxLowThreshold );
				_Core.WriteSingle( rxLowSlope );
				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
			}
		}

		/// <summary>
		/// The mode is sent as a byte, and the reply is a bool.
		/// </summary>
		public bool StartMeasurement( MeasurementMode mode )
		{
			lock( _Lock ) {
				CheckForErrors();
				_ResponseID = 109;
				_Core.WriteMessageBegin( 109 );
				_Core.WriteByte( (byte)mode );
				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
				bool retVal = _Core.ReadBool();

				return retVal;
			}
		}

		public bool StopMeasurement()
		{
			lock( _Lock ) {
				CheckForErrors();
				_ResponseID = 110;
				_Core.WriteMessageBegin( 110 );
				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
				bool retVal = _Core.ReadBool();

				return retVal;
			}
		}

		public SweepStatus GetSweepStatus()
		{
			lock( _Lock ) {
				CheckForErrors();
				_ResponseID = 61;
				_Core.WriteMessageBegin( 61 );
				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
				SweepStatus retVal = new SweepStatus().Read( _Core );

				return retVal;
			}
		}

		/// <summary>
		/// Fetches the full sweep result. GetSimpleSweepData fetches the other form under its own
		/// reply id.
		/// </summary>
		public PortSweepData GetSweepData()
		{
			lock( _Lock ) {
				CheckForErrors();
				_ResponseID = 60;
				_Core.WriteMessageBegin( 60 );
				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
				PortSweepData retVal = new PortSweepData().Read( _Core );

				return retVal;
			}
		}

		public SimpleSweepData GetSimpleSweepData()
		{
			lock( _Lock ) {
				CheckForErrors();
				_ResponseID = 57;
				_Core.WriteMessageBegin( 57 );
				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
				SimpleSweepData retVal = new SimpleSweepData().Read( _Core );

				return retVal;
			}
		}

		public RawADCValues GetRawADCValues()
		{
			lock( _Lock ) {
				CheckForErrors();
				_ResponseID = 51;
				_Core.WriteMessageBegin( 51 );
				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
				RawADCValues retVal = new RawADCValues().Read( _Core );

				return retVal;
			}
		}

		public void SetADCMode( ADC_Mode mode )
		{
			lock( _Lock ) {
				CheckForErrors();
				_ResponseID = 71;
				_Core.WriteMessageBegin( 71 );
				_Core.WriteByte( (byte)mode );
				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
			}
		}

		/// <summary>
		/// The reply byte is cast to ADC_Mode without validation.
		/// </summary>
		public ADC_Mode GetADCMode()
		{
			lock( _Lock ) {
				CheckForErrors();
				_ResponseID = 32;
				_Core.WriteMessageBegin( 32 );
				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
				ADC_Mode retVal = (ADC_Mode)_Core.ReadByte();

				return retVal;
			}
		}

		public ADCParams GetADCParams()
		{
			lock( _Lock ) {
				CheckForErrors();
				_ResponseID = 33;
				_Core.WriteMessageBegin( 33 );
				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
				ADCParams retVal = new ADCParams().Read( _Core );

				return retVal;
			}
		}

		public void SetADCParams( ADCParams adcParams )
		{
			lock( _Lock ) {
				CheckForErrors();
				_ResponseID = 72;
				_Core.WriteMessageBegin( 72 );
				adcParams.Write( _Core );
				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
			}
		}

		/// <summary>
		/// The device byte selects which synthesiser is polled, and SynthInfo.Read decodes the
		/// reply.
		/// </summary>
		public SynthInfo SynthPoll( Synth device )
		{
			lock( _Lock ) {
				CheckForErrors();
				_ResponseID = 111;
				_Core.WriteMessageBegin( 111 );
				_Core.WriteByte( (byte)device );
				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
				SynthInfo retVal = new SynthInfo().Read( _Core );

				return retVal;
			}
		}

		/// <summary>
		/// Each synth setter sends the device byte first and then its value.
		/// </summary>
		public void SetSynthFrequency( Synth device, UInt64 freq_Hz )
		{
			lock( _Lock ) {
				CheckForErrors();
				_ResponseID = 96;
				_Core.WriteMessageBegin( 96 );
				_Core.WriteByte( (byte)device );
				_Core.WriteUInt64( freq_Hz );
				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
			}
		}

		public void SetSynthResolution( Synth device, uint freq_Hz )
		{
			lock( _Lock ) {
				CheckForErrors();
				_ResponseID = 103;
				_Core.WriteMessageBegin( 103 );
				_Core.WriteByte( (byte)device );
				_Core.WriteUInt32( freq_Hz );
				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
			}
		}

		public void SetSynthPower( Synth device, SynthPower power )
		{
			lock( _Lock ) {
				CheckForErrors();
				_ResponseID = 102;
				_Core.WriteMessageBegin( 102 );
				_Core.WriteByte( (byte)device );
				_Core.WriteByte( (byte)power );
				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
			}
		}

		public void SetSynthMode( Synth device, SynthMode mode )
		{
			lock( _Lock ) {
				CheckForErrors();
				_ResponseID = 98;
				_Core.WriteMessageBegin( 98 );
				_Core.WriteByte( (byte)device );
				_Core.WriteByte( (byte)mode );
				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
			}
		}

		public void SetSynthAlgorithm( Synth device, SynthAlgorithm algorithm )
		{
			lock( _Lock ) {
				CheckForErrors();
				_ResponseID = 94;
				_Core.WriteMessageBegin( 94 );
				_Core.WriteByte( (byte)device );
				_Core.WriteByte( (byte)algorithm );
				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
			}
		}

		public void SetSynthOutputChannel( Synth device, SynthOutputChannel outputChannel )
		{
			lock( _Lock ) {
				CheckForErrors();
				_ResponseID = 99;
				_Core.WriteMessageBegin( 99 );
				_Core.WriteByte( (byte)device );
				_Core.WriteByte( (byte)outputChannel );
				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
			}
		}

		/// <summary>
		/// Unlike most setters, this one reads a bool reply after the wait.
		/// </summary>
		public bool SetSynthPhaseAdjustEnabled( Synth device, bool enabled )
		{
			lock( _Lock ) {
				CheckForErrors();
				_ResponseID = 100;
				_Core.WriteMessageBegin( 100 );
				_Core.WriteByte( (byte)device );
				_Core.WriteBool( enabled );
				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
				bool retVal = _Core.ReadBool();

				return retVal;
			}
		}

		public bool SetSynthPhaseAdjustValue( Synth device, uint value )
		{
			lock( _Lock ) {
				CheckForErrors();
				_ResponseID = 101;
				_Core.WriteMessageBegin( 101 );
				_Core.WriteByte( (byte)device );
				_Core.WriteUInt32( value );
				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
				bool retVal = _Core.ReadBool();

				return retVal;
			}
		}

		public bool IncrementSynthPhase( Synth device )
		{
			lock( _Lock ) {
				CheckForErrors();
				_ResponseID = 68;
				_Core.WriteMessageBegin( 68 );
				_Core.WriteByte( (byte)device );
				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
				bool retVal = _Core.ReadBool();

				return retVal;
			}
		}

		/// <summary>
		/// The correction is sent as a single-precision float and returned in the same form by
		/// GetSynthCorrectionPPM.
		/// </summary>
		public void SetSynthCorrectionPPM( float ppm )
		{
			lock( _Lock ) {
				CheckForErrors();
				_ResponseID = 95;
				_Core.WriteMessageBegin( 95 );
				_Core.WriteSingle( ppm );
				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
			}
		}

		public float GetSynthCorrectionPPM()
		{
			lock( _Lock ) {
				CheckForErrors();
				_ResponseID = 63;
				_Core.WriteMessageBegin( 63 );
				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
				float retVal = _Core.ReadSingle();

				return retVal;
			}
		}

		/// <summary>
		/// Sends the device byte and then the register byte, and reads a 32-bit value back.
		/// </summary>
		public uint GetSynthRegVal( Synth device, byte reg )
		{
			lock( _Lock ) {
				CheckForErrors();
				_ResponseID = 64;
				_Core.WriteMessageBegin( 64 );
				_Core.WriteByte( (byte)device );
				_Core.WriteByte( reg );
				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
				uint retVal = _Core.ReadUInt32();

				return retVal;
			}
		}

		/// <summary>
		/// Sends the device byte, the key byte and a 32-bit value, in that order. The reply is a
		/// bool.
		/// </summary>
		public bool SetSynthKeyVal( Synth device, byte key, uint val )
		{
			lock( _Lock ) {
				CheckForErrors();
				_ResponseID = 97;
				_Core.WriteMessageBegin( 97 );
				_Core.WriteByte( (byte)device );
				_Core.WriteByte( key );
				_Core.WriteUInt32( val );
				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
				bool retVal = _Core.ReadBool();

				return retVal;
			}
		}

		public void SetTransmitterFrequency( UInt64 frequency_Hz )
		{
			lock( _Lock ) {
				CheckForErrors();
				_ResponseID = 105;
				_Core.WriteMessageBegin( 105 );
				_Core.WriteUInt64( frequency_Hz );
				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
			}
		}

		public UInt64 GetTransmitterFrequency()
		{
			lock( _Lock ) {
				CheckForErrors();
				_ResponseID = 66;
				_Core.WriteMessageBegin( 66 );
				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
				UInt64 retVal = _Core.ReadUInt64();

				return retVal;
			}
		}

		/// <summary>
		/// The attenuator value is one byte, so values from 0 to 255 can be sent.
		/// </summary>
		public void SetTransmitterAttenuation( byte attenuatorValue )
		{
			lock( _Lock ) {
				CheckForErrors();
				_ResponseID = 104;
				_Core.WriteMessageBegin( 104 );
				_Core.WriteByte( attenuatorValue );
				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
			}
		}

		public byte GetTransmitterAttenuation()
		{
			lock( _Lock ) {
				CheckForErrors();
				_ResponseID = 65;
				_Core.WriteMessageBegin( 65 );
				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
				byte retVal = _Core.ReadByte();

				return retVal;
			}
		}

		public void SetReceiverFrequency( UInt64 frequency_Hz )
		{
			lock( _Lock ) {
				CheckForErrors();
				_ResponseID = 87;
				_Core.WriteMessageBegin( 87 );
				_Core.WriteUInt64( frequency_Hz );
				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
			}
		}

		public UInt64 GetReceiverFrequency()
		{
			lock( _Lock ) {
				CheckForErrors();
				_ResponseID = 52;
				_Core.WriteMessageBegin( 52 );
				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
				UInt64 retVal = _Core.ReadUInt64();

				return retVal;
			}
		}

		/// <summary>
		/// The side is sent as its enum value cast to a byte, and GetReceiverLOInjectionSide casts
		/// a byte back.
		/// </summary>
		public void SetReceiverLOInjectionSide( LOInjectionSide side )
		{
			lock( _Lock ) {
				CheckForErrors();
				_ResponseID = 89;
				_Core.WriteMessageBegin( 89 );
				_Core.WriteByte( (byte)side );
				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
			}
		}

		public LOInjectionSide GetReceiverLOInjectionSide()
		{
			lock( _Lock ) {
				CheckForErrors();
				_ResponseID = 54;
				_Core.WriteMessageBegin( 54 );
				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
				LOInjectionSide retVal = (LOInjectionSide)_Core.ReadByte();

				return retVal;
			}
		}

		/// <summary>
		/// The offset is sent as a single-precision float.
		/// </summary>
		public void SetReceiverIFFilterFreqOffset( Single offset_kHz )
		{
			lock( _Lock ) {
				CheckForErrors();
				_ResponseID = 88;
				_Core.WriteMessageBegin( 88 );
				_Core.WriteSingle( offset_kHz );
				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
			}
		}

		public float GetReceiverIFFilterFreqOffset()
		{
			lock( _Lock ) {
				CheckForErrors();
				_ResponseID = 53;
				_Core.WriteMessageBegin( 53 );
				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
				float retVal = _Core.ReadSingle();

				return retVal;
			}
		}

		/// <summary>
		/// Accepts at most 125 values. The values are sent as a 16-bit count followed by each value
		/// as 16 bits, so a full array of 125 values puts 252 payload bytes on the wire.
		/// </summary>
		public bool ThroughputTestSend( UInt16[] data )
		{
			lock( _Lock ) {
				CheckForErrors();
				_ResponseID = 113;
				_Core.WriteMessageBegin( 113 );
				if( data.Length > 125 ) {
					throw new Exception( $"Sent array length of {data.Length} for {nameof( data )} exceeds maximum size of 125" );
				}
				_Core.WriteUInt16( (ushort)data.Length );
				for( int i = 0; i < data.Length; ++i ) {
					_Core.WriteUInt16( data[ i ] );
				}
				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
				bool retVal = _Core.ReadBool();

				return retVal;
			}
		}

		public UInt16[] ThroughputTestReceive()
		{
			lock( _Lock ) {
				CheckForErrors();
				_ResponseID = 112;
				_Core.WriteMessageBegin( 112 );
				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
				// The reply starts with a 16-bit count, and the values follow it.
				UInt16[] retVal = new UInt16[ _Core.ReadUInt16() ];
				// A count above 125 throws before any value is read. For example, a count of 126
				// is rejected, and the remaining reply bytes are not read.
				if( retVal.Length > 125 ) {
					throw new Exception( $"Received array length of {retVal.Length} for retVal exceeds maximum size of 125" );
				}
				for( int i = 0; i < retVal.Length; ++i ) {
					retVal[ i ] = _Core.ReadUInt16();
				}

				return retVal;
			}
		}

		/// <summary>
		/// Sends the 32-bit value exactly as given, and GetFeatures returns it in the same form.
		/// </summary>
		public void SetFeatures( uint value )
		{
			lock( _Lock ) {
				CheckForErrors();
				_ResponseID = 79;
				_Core.WriteMessageBegin( 79 );
				_Core.WriteUInt32( value );
				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
			}
		}

		public uint GetFeatures()
		{
			lock( _Lock ) {
				CheckForErrors();
				_ResponseID = 41;
				_Core.WriteMessageBegin( 41 );
				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
				uint retVal = _Core.ReadUInt32();

				return retVal;
			}
		}

		/// <summary>
		/// Follows the same wait as every other request, so it returns only after a reply with id 1
		/// arrives, or throws if the core closes first.
		/// </summary>
		public void IssueReset()
		{
			lock( _Lock ) {
				CheckForErrors();
				_ResponseID = 1;
				_Core.WriteMessageBegin( 1 );
				_Core.WriteMessageEnd();

				_Event.WaitOne();
				CheckForErrors();
			}
		}
	}
}
