/*
 * Base transport for the connection layer. Subclasses implement accepting, opening, closing and
 * byte transfer, and call the protected On methods to raise Closed, DataReceived and
 * ConnectionLost. Each event is skipped when it has no subscribers.
 */
namespace Gardezo.Platform.Protoman
{
	public abstract class Stream
	{
		//-------------
		// Public Methods
		//-------------
		public abstract void Accept();
		public abstract void Open();
		public abstract bool IsOpen();
		public abstract void Close();
		public abstract int Read( byte[] buffer, int offset, int count );
		public abstract void Write( byte[] buffer, int offset, int count );

		public event EventHandler? Closed;
		public event EventHandler? DataReceived;
		public event EventHandler? ConnectionLost;

		//-------------
		// Event Firing Methods
		//-------------
		protected void OnClosed( EventArgs e )
		{
			Closed?.Invoke( this, e );
		}

		protected void OnDataReceived( EventArgs e )
		{
			DataReceived?.Invoke( this, e );
		}

		protected void OnConnectionLost( EventArgs e )
		{
			ConnectionLost?.Invoke( this, e );
		}
    }
}
