using System;
using System.IO;
using System.Threading;

using Java.Util;
using Android.Bluetooth;
using Gardezo.Platform;

namespace Gardezo.Bluetooth.Android
{
	public class BluetoothStream : Platform.ProtoMan.Stream
	{
		/// <summary>
		/// Standard Serial Port Profile UUID, used when the parameters give no ServiceId.
		/// </summary>
		public static readonly string SPP_SERVICE_ID = "00001101-0000-1000-8000-00805F9B34FB";		// Serial Port Profile ID

		enum State
		{
			Disconnected,
			Listening,
			Connecting,
			Connected
		}

		/// <summary>
		/// Shared between the poll thread, which fills it, and Read, which drains it; every access
		/// locks it.
		/// </summary>
		RingBuffer<byte> m_readBuffer = new RingBuffer<byte> ();

		State m_state;
		string m_serviceId;
		string m_serverAddress;		// Remote device (used on client)
		Stream m_inStream;			// To receive data from socket
		Stream m_outStream;
		Thread m_pollThread;		// Bookkeeping

		BluetoothServerSocket m_serverSocket;		// Listen for connections from client (used on server)
		BluetoothSocket m_socket;					// Connection socket (used on both client and server)

		public BluetoothStream (ProtoMan.ConnectionParameters connectionParameters)
		{
			// Server has no default, so Open needs it set; Accept ignores it.
			m_serviceId = connectionParameters.GetString ("ServiceId", true, SPP_SERVICE_ID);
			m_serverAddress = connectionParameters.GetString ("Server", false, null);
		}

		public override void Accept ()
		{
			// Start a non-secure RFCOMM server socket
			try	{
				// Android takes more than the standard UUID
				m_serverSocket = BluetoothAdapter.DefaultAdapter.ListenUsingInsecureRfcommWithServiceRecord("NAME", UUID.FromString(m_serviceId));
			} catch(Java.IO.IOException e) {
				Log("Accept failed: {0}", e);
				Close ();
				return;
			}

			m_state = State.Listening;

			// Listen for a connection. This is a blocking call, and will only 
			// return on a successful connection or an exception
			try	{
				// Blocks until a client connects; Close from another thread while Listening closes
				// the server socket and makes this throw.
				m_socket = m_serverSocket.Accept();
			} catch (Java.IO.IOException e) {
				Log("Accept failed: {0}", e);
				Close ();
				return;
			}

			// If a connection was accepted
			if (m_socket != null)
			{
				// Close ran during the blocking wait, so the new connection is dropped.
				if(m_state != State.Listening) {
					Close();
					return;
				}

				// We don't use further incoming connections
				try {
					// Only a single client is served per stream.
					m_serverSocket.Close();
				} catch(Java.IO.IOException e) {
					Log("Failed to close server socket: {0}", e);
				}

				// Start up the IO streams and poll
				Start();
			}
		}

		public override void Open ()
		{
			m_state = State.Connecting;

			BluetoothDevice device = null;
			try {
				device = BluetoothAdapter.DefaultAdapter.GetRemoteDevice (m_serverAddress);
			} catch(Java.Lang.IllegalArgumentException) {
				Log ("Invalid address: {0}", m_serverAddress);
				Close ();
				return;
			}

			// Get a BluetoothSocket to connect with the given BluetoothDevice
			try {
				// Reflection call with channel 1 is tried before the service-record socket; any
				// failure falls through to the UUID lookup.
				var createRfcommSocket = device.Class.GetMethod("createRfcommSocket", new Java.Lang.Class[] { Java.Lang.Integer.Type });
				m_socket = (BluetoothSocket)createRfcommSocket.Invoke(device, 1);
			} catch (Exception e) {
				// No reflection socket, fail over to the actual call
				// Use an insecure socket 
				try {
					// Android takes more than the standard UUID
					m_socket = device.CreateInsecureRfcommSocketToServiceRecord (UUID.FromString (m_serviceId));
				} catch (Exception e2) {
					Log ("Could not create socket: {0}, {1}", e, e2);
					Close ();
					return;
				}
			}

			// Make a connection to the BluetoothSocket
			// This is a blocking call and will only return on a successful connection or an exception
			try {
				// Blocks until connected or failed; state stays Connecting until Start succeeds.
				m_socket.Connect();
			} catch (Exception e) {
				Log("Bluetooth connection failed: {0}", e);
				Close ();
				return;
			}

			// Start up the IO streams and poll
			Start ();
		}

		public override bool IsOpen ()
		{
			return m_state == State.Connected;
		}

		public override void Close ()
		{
			// Close Server Socket for listening.
			if (m_state == State.Listening) {
				try {
					m_serverSocket.Close ();
				} catch (Exception e) {
					Log ("Failed to close server socket: {0}", e);
				}
			}

			// Makes Close idempotent so the many error paths and the poll loop can all call it;
			// OnClosed fires once per open.
			if (m_state != State.Disconnected) {
				m_state = State.Disconnected;

				if (m_inStream != null) {
					try {
						m_inStream.Close ();
					} catch (Exception e) {
						Log ("Failed to close input stream: {0}", e);
					}
					m_inStream = null;
				}
				if (m_outStream != null) {
					try {
						m_outStream.Close ();
					} catch (Exception e) {
						Log ("Failed to close input stream: {0}", e);
					}
					m_outStream = null;
				}

				if (m_socket != null) {
					try {
						m_socket.Close ();
					} catch (Java.IO.IOException e) {
						Log ("Failed to close socket: {0}", e);
					}
					m_socket = null;
				}

				// The poll thread itself calls Close on end of stream or error, so joining it from
				// there would deadlock.
				if (m_pollThread != null && Thread.CurrentThread != m_pollThread) {
					m_pollThread.Join ();
				}

				OnClosed (EventArgs.Empty);
			}
		}
		/// <summary>
		/// Never blocks: returns only what is buffered, possibly 0, and swallows exceptions as 0.
		/// </summary>
		public override int Read (byte[] buffer, int offset, int count)
		{
			try {
				lock (m_readBuffer) {
					return m_readBuffer.ReadTo (buffer, offset, count);
				}
			} catch (Exception e) {
				Log ("Read Exception: {0}", e);
			}

			return 0;
		}
		public override void Write (byte[] buffer, int offset, int count)
		{
			try {
				// Throws inside if not connected because m_outStream is null; that is logged and
				// the write dropped.
				m_outStream.Write (buffer, offset, count);
			} catch (Exception e) {
				Log ("Write Exception: {0}", e);
			}
		}

		// --------------------------
		// Bookkeeping
		// --------------------------
		void Start ()
		{
			// Get the BluetoothSocket input and output streams
			try {
				m_inStream = m_socket.InputStream;
				m_outStream = m_socket.OutputStream;
			} catch (Exception e) {
				Log ("Failed to get input and output streams: {0}", e);
				Close ();
				return;
			}

			// We are connected
			m_state = State.Connected;

			// Start the poll thread
			m_pollThread = new Thread (Poll);
			m_pollThread.Priority = ThreadPriority.Normal;
			m_pollThread.Name = "BTStream.Poll";
			m_pollThread.Start ();
		}

		/// <summary>
		/// Poll for incoming data
		/// </summary>
		void Poll ()
		{
			// Buffer for reading data
			var buffer = new byte[1024];

			// Clear the read buffer
			lock (m_readBuffer)
				m_readBuffer.Flush();

			// Continue while we are connected
			while (m_state == State.Connected) {
				try {
					// Will block until data is read
					int bytesRead = m_inStream.Read (buffer, 0, buffer.Length);

					// A non-positive count means the remote side closed the stream.
					if (bytesRead > 0) {
						// Copy the new data
						lock (m_readBuffer)
							m_readBuffer.WriteFrom (buffer, 0, bytesRead);

						// Publish the received event
						OnDataReceived (EventArgs.Empty);
					} else {
						// Close sets Disconnected, which ends the loop.
						Close ();
					}
				} catch (Exception e) {
					Log ("Poll Exception: {0}", e);
					Close ();
				}
			}
		}
	}
}
