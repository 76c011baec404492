/*
 * Stands in locally for a stream whose values come from a remote peer: one sink subscribes, the
 * proxy sends a subscribe message, and incoming next, error and completed messages are forwarded
 * to that sink. Dispose sends an unsubscribe message and runs the streamEnded callback once;
 * messages arriving with no sink are dropped.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Gardezo.UnifyApi
{
    internal interface IStreamSourceProxy
    {
        void StreamCompleted(StreamCompletedMessage message);
        void StreamError(StreamErrorMessage message);
        void StreamNext(StreamNextMessage message);
    }

    internal class StreamSourceProxy<T> : IStreamSourceProxy, IStreamSource<T>
    {
        public StreamSourceProxy(string streamId, IDictionary<string, string> headers, Action<Message> sendMessage, Action streamEnded)
        {
            m_streamId = streamId;
            m_headers = headers;
            m_sendMessage = sendMessage;
            m_streamEnded = streamEnded;
        }

        public void StreamCompleted(StreamCompletedMessage message)
        {
            m_streamSink?.OnCompleted();
        }

        public void StreamError(StreamErrorMessage message)
        {
            // The remote failure arrives as strings and is rebuilt as a RemoteException from its
            // type name, summary and details.
            m_streamSink?.OnError(new RemoteException(message.Type, message.Summary, message.Details));
        }

        public void StreamNext(StreamNextMessage message)
        {
            // Value holds the raw JToken from the parsed array; ToObject converts it to T only
            // here, on the receiving side.
            m_streamSink?.OnNext((message.Value as JToken).ToObject<T>());
        }

        public IDictionary<string, string> Headers
        {
            get => m_headers;
        }

        public void Subscribe(IStreamSink<T> streamSink)
        {
            // Only one sink is allowed per proxy and none after Dispose; the sink is stored before
            // the subscribe message goes out.
            if (m_disposed)
            {
                throw new ObjectDisposedException("The stream has been disposed.");
            }

            if (m_streamSink != null)
            {
                throw new InvalidOperationException("The stream has already been subscribed to.");
            }

            m_streamSink = streamSink;
            m_sendMessage(new StreamSubscribeMessage(m_streamId));
        }

        public void Dispose()
        {
            // The flag makes repeated Dispose calls send just one unsubscribe message; clearing
            // the sink stops later incoming messages from reaching it.
            if (!m_disposed)
            {
                m_disposed = true;
                m_streamSink = null;
                m_sendMessage(new StreamUnsubscribeMessage(m_streamId));
                m_streamEnded();
            }
        }

        string m_streamId;
        IDictionary<string, string> m_headers;
        Action<Message> m_sendMessage;
        Action m_streamEnded;
        IStreamSink<T> m_streamSink;
        bool m_disposed = false;
    }
}
