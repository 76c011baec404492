/*
 * Sends one FastCGI GET over a fresh loopback TCP connection and returns the concatenated STDOUT
 * text, headers included. Get writes BEGIN_REQUEST, one PARAMS record, and the empty PARAMS and
 * STDIN records that end those streams, then reads records until END_REQUEST. Write and
 * ReadExactly frame and unframe the 8-byte record headers.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace OlderBpim.Tests;

/// <summary>
/// A minimal FastCGI client (responder role): one request per connection, parameters as a web
/// server would pass them for /api/..., and the STDOUT records collected into the reply.
/// </summary>
public static class FastCgiClient
{
    public static string Get(int port, string scriptName, string pathInfo, string query = "")
    {
        using var client = new TcpClient();
        client.Connect(IPAddress.Loopback, port);
        using var stream = client.GetStream();
        stream.ReadTimeout = 20000;

        // Type 1 is BEGIN_REQUEST; its body asks for the responder role (1) and sets no
        // keep-connection flag.
        Write(stream, 1, new byte[] { 0, 1, 0, 0, 0, 0, 0, 0 });
        var parameters = new MemoryStream();
        foreach (var (name, value) in new[] { ("REQUEST_METHOD", "GET"), ("SCRIPT_NAME", scriptName), ("PATH_INFO", pathInfo), ("QUERY_STRING", query), ("REMOTE_ADDR", "127.0.0.1") })
        {
            var n = Encoding.UTF8.GetBytes(name);
            var v = Encoding.UTF8.GetBytes(value);
            // The one-byte length form covers only 0–127, so each name and value must stay under
            // 128 bytes.
            parameters.WriteByte((byte)n.Length);
            parameters.WriteByte((byte)v.Length);
            parameters.Write(n);
            parameters.Write(v);
        }
        Write(stream, 4, parameters.ToArray());
        Write(stream, 4, Array.Empty<byte>());
        Write(stream, 5, Array.Empty<byte>());

        var output = new MemoryStream();
        while (true)
        {
            var header = ReadExactly(stream, 8);
            // Content length is big-endian in bytes 4 and 5. The padding given in byte 6 is read
            // and dropped, and records other than STDOUT (6) or END_REQUEST (3) are skipped.
            int length = header[4] << 8 | header[5];
            var content = ReadExactly(stream, length);
            ReadExactly(stream, header[6]);
            if (header[1] == 6)
                output.Write(content);
            else if (header[1] == 3)
                break;
        }
        return Encoding.UTF8.GetString(output.ToArray());
    }

    private static void Write(NetworkStream stream, byte type, byte[] content)
    {
        var record = new byte[8 + content.Length];
        record[0] = 1;
        record[1] = type;
        record[3] = 1;
        record[4] = (byte)(content.Length >> 8);
        record[5] = (byte)content.Length;
        content.CopyTo(record, 8);
        stream.Write(record);
    }

    private static byte[] ReadExactly(NetworkStream stream, int count)
    {
        var buffer = new byte[count];
        stream.ReadExactly(buffer);
        return buffer;
    }
}
