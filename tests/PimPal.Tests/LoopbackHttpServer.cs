/*
 * The constructor reserves a port and starts the listener, then runs a task that awaits one
 * request and copies its method, path, headers and body into the properties. Only after that does
 * the task write the canned status and body with a JSON content type. The properties are therefore
 * filled by the time the client under test has its response.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace PimPal.Tests;

/// <summary>A one-request HTTP server on 127.0.0.1 (free port) that records what it was sent.</summary>
public sealed class LoopbackHttpServer : IDisposable
{
    private readonly HttpListener m_listener = new();
    private readonly Task m_serving;

    public string BaseUrl { get; }
    public string? Method { get; private set; }
    public string? PathAndQuery { get; private set; }
    public WebHeaderCollection? Headers { get; private set; }
    public byte[] Body { get; private set; } = [];
    public string BodyText => Encoding.UTF8.GetString(Body);

    public LoopbackHttpServer(int status, string reply)
    {
        // Binding to port 0 lets the OS choose a free port; the probe is stopped so HttpListener
        // can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUrl = $"http://127.0.0.1:{port}/";
        m_listener.Prefixes.Add(BaseUrl);
        m_listener.Start();
        m_serving = Task.Run(async () =>
        {
            var context = await m_listener.GetContextAsync();
            Method = context.Request.HttpMethod;
            PathAndQuery = context.Request.Url!.PathAndQuery;
            Headers = (WebHeaderCollection)context.Request.Headers;
            using (var ms = new MemoryStream())
            {
                await context.Request.InputStream.CopyToAsync(ms);
                Body = ms.ToArray();
            }
            var bytes = Encoding.UTF8.GetBytes(reply);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            // The reply is written after the request is recorded, so a client that has its
            // response can rely on the properties.
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        });
    }

    public void Dispose()
    {
        // The serving task is not awaited here.
        m_listener.Close();
    }
}
