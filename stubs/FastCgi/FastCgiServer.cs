// Stand-in for the outside FastCgi library (not served): a FastCGI responder over TCP with the
// members the back end calls. It reads BEGIN_REQUEST, PARAMS and STDIN records, hands the request
// to the handler named by the first segment of SCRIPT_NAME, and answers with STDOUT and
// END_REQUEST records when the handler returns (204 No Content when it wrote nothing).
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace FastCgi
{
    public class FastCgiServer
    {
        /// <summary>
        /// Local handlers answer only requests whose REMOTE_ADDR is a loopback address.
        /// </summary>
        public enum Visibility
        {
            Local,
            Public
        }

        public delegate int RequestHandler(FastCgiServer server, FastCGIRequest request);

        private const byte BEGIN_REQUEST = 1, ABORT_REQUEST = 2, END_REQUEST = 3, PARAMS = 4, STDIN = 5, STDOUT = 6, UNKNOWN_TYPE = 11;
        private const byte FLAG_KEEP_CONN = 1;
        // The answer to a request whose handler wrote nothing: the web server refuses a response with no header.
        private static readonly byte[] NoContent = Encoding.ASCII.GetBytes("Status: 204 No Content\r\n\r\n");

        private readonly Dictionary<string, (Visibility Visibility, RequestHandler Handler)> m_handlers = new();
        private readonly IPAddress m_address;
        private readonly int m_port;
        private TcpListener? m_listener;

        /// <summary>
        /// A null address listens on the loopback address only.
        /// </summary>
        public FastCgiServer(string? address, int port)
        {
            m_address = address is null ? IPAddress.Loopback : IPAddress.Parse(address);
            m_port = port;
        }

        public void AddHandler(Visibility visibility, string name, RequestHandler handler)
        {
            lock (m_handlers)
                m_handlers[name] = (visibility, handler);
        }

        public void Start()
        {
            m_listener = new TcpListener(m_address, m_port);
            m_listener.Start();
            _ = AcceptLoop(m_listener);
        }

        public void Stop()
        {
            m_listener?.Stop();
            m_listener = null;
        }

        private async Task AcceptLoop(TcpListener listener)
        {
            while (true)
            {
                TcpClient client;
                try { client = await listener.AcceptTcpClientAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(() => Serve(client));
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            {
                var requests = new Dictionary<ushort, FastCGIRequest>();
                try
                {
                    while (true)
                    {
                        var header = ReadExactly(stream, 8);
                        if (header is null)
                            return;
                        byte type = header[1];
                        ushort id = (ushort)(header[2] << 8 | header[3]);
                        int length = header[4] << 8 | header[5];
                        var content = ReadExactly(stream, length) ?? throw new EndOfStreamException();
                        ReadExactly(stream, header[6]);

                        switch (type)
                        {
                            case BEGIN_REQUEST:
                                requests[id] = new FastCGIRequest { KeepConnection = (content[2] & FLAG_KEEP_CONN) != 0 };
                                break;
                            case ABORT_REQUEST:
                                requests.Remove(id);
                                WriteEnd(stream, id, 0);
                                break;
                            case PARAMS when requests.TryGetValue(id, out var request):
                                request.ParamBytes.Write(content);
                                if (length == 0)
                                    request.Parameters.Parse(request.ParamBytes.ToArray());
                                break;
                            case STDIN when requests.TryGetValue(id, out var request):
                                if (length > 0)
                                {
                                    request.Input.Write(content);
                                    break;
                                }
                                requests.Remove(id);
                                int status = Dispatch(request);
                                WriteStdout(stream, id, request.Output.ToArray() is { Length: > 0 } output ? output : NoContent);
                                WriteEnd(stream, id, status);
                                if (!request.KeepConnection)
                                    return;
                                break;
                            case PARAMS:
                            case STDIN:
                                break;
                            default:
                                WriteRecord(stream, UNKNOWN_TYPE, 0, new byte[] { type, 0, 0, 0, 0, 0, 0, 0 });
                                break;
                        }
                    }
                }
                catch (IOException) { }
                catch (ObjectDisposedException) { }
            }
        }

        private int Dispatch(FastCGIRequest request)
        {
            string path = request.Parameters.GetValue("SCRIPT_NAME") ?? request.Parameters.GetValue("DOCUMENT_URI") ?? "";
            string name = path.Split('/', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
            (Visibility Visibility, RequestHandler Handler) entry;
            bool found;
            lock (m_handlers)
                found = m_handlers.TryGetValue(name, out entry);

            var remote = request.Parameters.GetValue("REMOTE_ADDR");
            if (found && entry.Visibility == Visibility.Local && remote is not null
                && !(IPAddress.TryParse(remote, out var address) && IPAddress.IsLoopback(address)))
                found = false;

            request.InputStream = new MemoryStream(request.Input.ToArray());
            request.OutputStream = request.Output;
            if (!found)
            {
                var text = Encoding.ASCII.GetBytes("Status: 404 Not Found\r\nContent-Type: text/plain\r\n\r\nNot found\n");
                request.Output.Write(text);
                return 0;
            }
            return entry.Handler(this, request);
        }

        private static byte[]? ReadExactly(NetworkStream stream, int count)
        {
            var buffer = new byte[count];
            int read = 0;
            while (read < count)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n == 0)
                    return null;
                read += n;
            }
            return buffer;
        }

        private static void WriteStdout(NetworkStream stream, ushort id, byte[] data)
        {
            for (int offset = 0; offset < data.Length; offset += 65535)
                WriteRecord(stream, STDOUT, id, data.AsSpan(offset, Math.Min(65535, data.Length - offset)).ToArray());
            WriteRecord(stream, STDOUT, id, Array.Empty<byte>());
        }

        private static void WriteEnd(NetworkStream stream, ushort id, int appStatus)
        {
            WriteRecord(stream, END_REQUEST, id, new byte[] { (byte)(appStatus >> 24), (byte)(appStatus >> 16), (byte)(appStatus >> 8), (byte)appStatus, 0, 0, 0, 0 });
        }

        private static void WriteRecord(NetworkStream stream, byte type, ushort id, byte[] content)
        {
            var record = new byte[8 + content.Length];
            record[0] = 1;
            record[1] = type;
            record[2] = (byte)(id >> 8);
            record[3] = (byte)id;
            record[4] = (byte)(content.Length >> 8);
            record[5] = (byte)content.Length;
            content.CopyTo(record, 8);
            stream.Write(record);
        }
    }

    /// <summary>
    /// One FastCGI request: its parameters, the body read from STDIN, and the output that is sent
    /// back as STDOUT once the handler returns.
    /// </summary>
    public class FastCGIRequest
    {
        internal bool KeepConnection;
        internal readonly MemoryStream ParamBytes = new();
        internal readonly MemoryStream Input = new();
        internal readonly MemoryStream Output = new();

        public FastCGIParameters Parameters { get; } = new();
        public Stream InputStream { get; internal set; } = Stream.Null;
        public Stream OutputStream { get; internal set; } = Stream.Null;
    }

    /// <summary>
    /// The CGI parameters of a request; GetValue gives null for a name that was not sent.
    /// </summary>
    public class FastCGIParameters
    {
        private readonly Dictionary<string, string> m_values = new();

        public string? GetValue(string name) => m_values.TryGetValue(name, out var value) ? value : null;

        internal void Parse(byte[] data)
        {
            int i = 0;
            while (i < data.Length)
            {
                int nameLength = ReadLength(data, ref i);
                int valueLength = ReadLength(data, ref i);
                var name = Encoding.UTF8.GetString(data, i, nameLength);
                m_values[name] = Encoding.UTF8.GetString(data, i + nameLength, valueLength);
                i += nameLength + valueLength;
            }
        }

        private static int ReadLength(byte[] data, ref int i)
        {
            if (data[i] < 0x80)
                return data[i++];
            int length = (data[i] & 0x7F) << 24 | data[i + 1] << 16 | data[i + 2] << 8 | data[i + 3];
            i += 4;
            return length;
        }
    }
}
