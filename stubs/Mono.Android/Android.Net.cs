// Stand-in for Android's Android.Net local (Unix domain) sockets, which exist only on the Android
// host: the same sockets in the Linux abstract namespace, so the project's Android transport runs.
using System.Net.Sockets;

namespace Android.Net
{
    public class LocalServerSocket
    {
        private readonly Socket m_socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);

        public LocalServerSocket(string name)
        {
            m_socket.Bind(new UnixDomainSocketEndPoint("\0" + name));
            m_socket.Listen(16);
        }

        public async Task<LocalSocket> AcceptAsync() => new LocalSocket(await m_socket.AcceptAsync());

        public void Close() => m_socket.Close();
    }

    public class LocalSocket
    {
        private readonly Socket m_socket;

        internal LocalSocket(Socket socket)
        {
            m_socket = socket;
            InputStream = OutputStream = new NetworkStream(socket, ownsSocket: false);
        }

        public bool IsConnected => m_socket.Connected;

        public System.IO.Stream InputStream { get; }

        public System.IO.Stream OutputStream { get; }

        public void Close() => m_socket.Close();
    }
}
