/*
 * Simulates a connection inside one process by pairing a server-side and a client-side
 * SimulatedStream through a shared Socket found by host name. Accept registers a new Socket under
 * the host in a static table. Open on a client with the same host takes that Socket, marks it
 * connected and removes the registration, so each registration serves one client. Bytes written by
 * one side go into a circular buffer that the other side reads, and each write raises the reader's
 * DataReceived on the writer's thread.
 */
namespace Gardezo.Platform.Protoman
{

	public class SimulatedStream : Stream
	{

		//-----------
		// private properties and variables
		//-----------
		private static readonly NLog.Logger _logger = NLog.LogManager.GetLogger("SimulatedStream");

		private enum Mode
		{
			Server,
			Client
		}

		private string m_host;
		private Mode m_mode;
		private Socket? m_socket;
		private bool m_connecting;

		//---------
		// Nested Types
		//---------
		private class CircularBufferStream
		{
			/// <summary>
			/// Each access locks the buffer object, so the writer and the reader may be on
			/// different threads.
			/// </summary>
			private CircularBuffer<byte> m_buffer = new CircularBuffer<byte>( 1024 );

			public event EventHandler? DataReceived;

			public int Count => m_buffer.Count;

			public void Write( byte[] buffer, int offset, int count )
			{
				lock ( m_buffer )
				{
					m_buffer.Write( buffer, offset, count );
				}
				// Raised after the lock is released, so handlers run without this lock held.
				DataReceived?.Invoke( this, EventArgs.Empty );
			}

			public int Read( byte[] buffer, int offset, int count )
			{
				lock ( m_buffer )
				{
					// Returns at most what is buffered, and 0 when the buffer is empty, so Read
					// never waits for data.
					count = Math.Min( count, m_buffer.Count );
					m_buffer.Read( buffer, offset, count );
					return count;
				}
			}
		}

		private class Socket
		{
			private CircularBufferStream m_upStream = new CircularBufferStream();
			private CircularBufferStream m_downStream = new CircularBufferStream();

			private bool m_connected;

			public bool Connected()
			{
				return m_connected;
			}

			public void Connect()
			{
				m_connected = true;
			}

			/// <summary>
			/// The directions cross: the client reads downstream and writes upstream, and the
			/// server does the reverse, so each side reads what the other wrote.
			/// </summary>
			public CircularBufferStream GetReadStream( Mode mode )
			{
				if ( mode == Mode.Client )
				{
					return m_downStream;
				}
				else
				{
					return m_upStream;
				}
			}

			public CircularBufferStream GetWriteStream( Mode mode )
			{
				if ( mode == Mode.Client )
				{
					return m_upStream;
				}
				else
				{
					return m_downStream;
				}
			}
		}
		
		//-----------
		// static variables
		//-----------
		private static Dictionary<string, Socket> m_discoverable = new Dictionary<string, Socket>();

		//---------------
		// Methods
		//---------------

		public SimulatedStream( string connectionString )
		{
			// Reads the required Host key; a connection string without it throws
			// ArgumentException.
			m_host = connectionString.GetString("Host");
		}

		public static List<string> GetDiscoverableHosts()
		{
			lock ( m_discoverable )
			{
				return new List<string>( m_discoverable.Keys );
			}
		}

		public override void Accept()
		{
			if ( IsOpen() )
				return;

			m_mode = Mode.Server;
			lock ( m_discoverable )
			{
				// If the host is already registered, nothing changes, and an instance without a
				// Socket stays closed.
				if ( !m_discoverable.ContainsKey( m_host ) )
				{
					m_socket = new Socket();
					m_discoverable.Add( m_host, m_socket );
					m_socket.GetReadStream(m_mode).DataReceived += OnDataReceived;
				}
			}
		}

		public override void Open()
		{
			if ( IsOpen() )
				return;

			m_mode = Mode.Client;
			lock ( m_discoverable )
			{
				// When no server has registered this host, TryGetValue leaves m_socket null and
				// the stream stays closed without an error.
				if ( m_discoverable.TryGetValue( m_host, out m_socket ) )
				{
					m_connecting = false;
					m_socket!.Connect();
					m_socket.GetReadStream(m_mode).DataReceived += OnDataReceived;
					// Removing the entry hides the host from discovery and stops a second client
					// from taking the same Socket.
					m_discoverable.Remove( m_host );
				}
			}
		}
		
		private void OnDataReceived(object? sender, EventArgs args)
		{
			OnDataReceived(args);
		}
		
		public override bool IsOpen()
		{
			return m_socket != null && m_socket.Connected();
		}

		public override void Close()
		{
			if (m_connecting)
			{
				m_connecting = false;
			}
			
			if ( m_socket != null )
			{
				if ( m_mode == Mode.Server )
				{
					lock ( m_discoverable )
					{
						// A server that never got a client withdraws its own registration. The
						// identity check stops it from removing another instance's registration
						// under the same host.
						if ( !m_socket.Connected() && m_discoverable.TryGetValue( m_host, out var registered ) && registered == m_socket )
							m_discoverable.Remove( m_host );
					}
				}
				// The shared Socket keeps its connected flag, so the peer still reports IsOpen
				// after this side closes.
				m_socket.GetReadStream(m_mode).DataReceived -= OnDataReceived;
			}
			m_socket = null;
			OnClosed( EventArgs.Empty );
		}

		public override int Read( byte[] buffer, int offset, int count )
		{
			if ( !IsOpen() )
				throw new InvalidOperationException( "Attempted to write to a closed connection." );

			try
			{
				var bytesRead = m_socket!.GetReadStream( m_mode ).Read( buffer, offset, count );
				_logger.Info("{mode} read {bytesRead}", m_mode, bytesRead );
				return bytesRead;
			}
			catch ( Exception ex )
			{
				// Errors are logged and swallowed, and Read then reports 0 bytes.
				_logger.Error("{mode} error reading data: {ex}", m_mode, ex );
			}
			return 0;
		}

		public override void Write( byte[] buffer, int offset, int count )
		{
			if ( !IsOpen() )
				throw new InvalidOperationException( "Attempted to write to a closed connection." );

			try
			{
				m_socket!.GetWriteStream( m_mode ).Write( buffer, offset, count );
				_logger.Info("{mode} write {count}", m_mode, count );
			}
			catch ( Exception ex )
			{
				// Write errors are only logged; the caller gets no exception.
				_logger.Error("{mode} error writing data: {ex}", m_mode, ex );
			}
		}
	}
}
