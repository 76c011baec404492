/*
 * Runs a named Android local socket server that accepts clients on a background loop. Each client
 * is wrapped in a UnixSocketSession, reported through OnConnected, and has its disconnect and
 * message events routed to the base transport's handlers before its receive loop starts. Send
 * turns the opaque session object back into that session type.
 */
using System;
using System.Threading.Tasks;
using Android.Net;

namespace Gardezo.UnifyApi.Android
{
    public class UnixSocketServerTransport : ServerTransport
    {
        private String m_name;
        LocalServerSocket m_localServerSocket;

        public UnixSocketServerTransport(string name)
        {
            this.m_name = name;
        }

        public string Name { get { return (m_name); } }

        public override void Start()
        {
            m_localServerSocket = new LocalServerSocket(m_name);
            // Accepting runs on the thread pool, so Start returns at once. An exception from
            // accepting is logged and ends the loop.
            Task.Run(async () => {
                try {
                    for(;;) {
                        var session = new UnixSocketSession(await m_localServerSocket.AcceptAsync());

                        // A failing connection is closed; the loop goes on accepting.
                        try {
                            OnConnected(session);

                            // Handlers are attached before Receive starts, so no message or
                            // disconnect is raised before anyone is subscribed.
                            session.Disconnected += (s, e) => OnDisconnected(s, e);
                            session.MessageReceived += (s, m) => OnMessageReceived(s, m);

                            session.Receive();
                        } catch (Exception e) {
                            Console.WriteLine(e);
                            session.Close();
                        }
                    }
                } catch (Exception e) {
                    Console.WriteLine(e);
                }
            });
        }

        public override void Stop()
        {
            m_localServerSocket?.Close();
        }

        /// <summary>
        /// The session must be the UnixSocketSession object handed to OnConnected; any other type
        /// throws InvalidCastException.
        /// </summary>
        public override void Send(object session, string message)
        {
            ((UnixSocketSession)session).Send(message);
        }
    }
}
