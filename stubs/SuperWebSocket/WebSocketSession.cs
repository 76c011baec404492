// Stands in for SuperWebSocket's WebSocketSession: one connected WebSocket client. The frames are
// read and written by System.Net.WebSockets over the accepted TCP stream.
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using SuperSocket.SocketBase;

namespace SuperWebSocket
{
    public class WebSocketSession
    {
        private readonly TcpClient m_client;
        private readonly WebSocket m_socket;
        private readonly SemaphoreSlim m_sendLock = new SemaphoreSlim(1, 1);
        private int m_closed;

        internal WebSocketSession(TcpClient client, Stream stream)
        {
            m_client = client;
            m_socket = WebSocket.CreateFromStream(stream, new WebSocketCreationOptions { IsServer = true, KeepAliveInterval = TimeSpan.FromSeconds(30) });
        }

        internal CloseReason CloseReason { get; private set; } = CloseReason.Unknown;

        /// <summary>
        /// Sends one text message. Sends from several threads go out one after another; a send to a
        /// session that has closed is dropped.
        /// </summary>
        public void Send(string message)
        {
            var bytes = Encoding.UTF8.GetBytes(message);
            m_sendLock.Wait();
            try
            {
                if (m_socket.State != WebSocketState.Open)
                {
                    return;
                }
                m_socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None).GetAwaiter().GetResult();
            }
            catch (Exception e) when (e is WebSocketException || e is IOException || e is ObjectDisposedException)
            {
                // the peer went away: the receive loop reports the close
            }
            finally
            {
                m_sendLock.Release();
            }
        }

        /// <summary>
        /// Reads messages until the session ends and hands each text message on; returns why it ended.
        /// A message longer than maxLength bytes closes the session.
        /// </summary>
        internal async Task<CloseReason> Receive(int maxLength, Action<string> onMessage, CancellationToken token)
        {
            var buffer = new byte[8192];
            var message = new MemoryStream();
            while (true)
            {
                ValueWebSocketReceiveResult r;
                try
                {
                    r = await m_socket.ReceiveAsync(buffer.AsMemory(), token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    return CloseReason.ServerShutdown;
                }
                catch (WebSocketException e) when (e.WebSocketErrorCode != WebSocketError.ConnectionClosedPrematurely)
                {
                    return CloseReason.ProtocolError;
                }
                catch (Exception e) when (e is WebSocketException || e is IOException)
                {
                    return CloseReason.SocketError;
                }
                if (r.MessageType == WebSocketMessageType.Close)
                {
                    return CloseReason.ClientClosing;
                }
                if (message.Length + r.Count > maxLength)
                {
                    await CloseSocket(WebSocketCloseStatus.MessageTooBig).ConfigureAwait(false);
                    return CloseReason.ProtocolError;
                }
                message.Write(buffer, 0, r.Count);
                if (r.EndOfMessage)
                {
                    if (r.MessageType == WebSocketMessageType.Text)
                    {
                        onMessage(Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length));
                    }
                    message.SetLength(0);
                }
            }
        }

        /// <summary>Closes the session once (close handshake if still open, then the TCP connection).</summary>
        internal void Close(CloseReason reason)
        {
            if (Interlocked.Exchange(ref m_closed, 1) != 0)
            {
                return;
            }
            CloseReason = reason;
            var status = reason == CloseReason.ServerShutdown ? WebSocketCloseStatus.EndpointUnavailable : WebSocketCloseStatus.NormalClosure;
            try
            {
                CloseSocket(status).Wait(TimeSpan.FromSeconds(1));
            }
            catch (Exception)
            {
            }
            m_socket.Dispose();
            m_client.Dispose();
        }

        private async Task CloseSocket(WebSocketCloseStatus status)
        {
            if (m_socket.State == WebSocketState.Open || m_socket.State == WebSocketState.CloseReceived)
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(1));
                await m_socket.CloseOutputAsync(status, null, cts.Token).ConfigureAwait(false);
            }
        }
    }
}
