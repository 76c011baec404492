// Stand-in for the outside FastCgi library (not served): the older BPIM server (003) spells the
// responder FastCGIServer, with handlers that take it and the visibilities Global and AllHosts.
// Both answer requests from any address; the work is FastCgiServer's.
namespace FastCgi
{
    public class FastCGIServer : FastCgiServer
    {
        public new enum Visibility
        {
            Global,
            AllHosts
        }

        public new delegate int RequestHandler(FastCGIServer server, FastCGIRequest request);

        /// <summary>
        /// A null address listens on the loopback address only.
        /// </summary>
        public FastCGIServer(string? address, int port)
            : base(address, port)
        {
        }

        public void AddHandler(Visibility visibility, string name, RequestHandler handler)
        {
            AddHandler(FastCgiServer.Visibility.Public, name, (server, request) => handler(this, request));
        }
    }
}
