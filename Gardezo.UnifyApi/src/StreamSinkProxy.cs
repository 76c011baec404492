/*
 * Bridges a local IStreamSource to a remote subscriber: incoming subscribe and unsubscribe
 * messages drive the source, and each event the source pushes back into the proxy becomes a stream
 * message sent through the callback. The streamEnded callback runs after a completed or error
 * message, not on unsubscribe.
 */
using System;

namespace Gardezo.UnifyApi
{
    internal interface IStreamSinkProxy
    {
        void StreamSubscribe(StreamSubscribeMessage message);
        void StreamUnsubscribe(StreamUnsubscribeMessage message);
    }

    internal class StreamSinkProxy<T> : IStreamSinkProxy, IStreamSink<T>
    {
        public StreamSinkProxy(string streamId, IStreamSource<T> streamSource, Action<Message> sendMessage, Action streamEnded)
        {
            m_streamId = streamId;
            m_streamSource = streamSource;
            m_sendMessage = sendMessage;
            m_streamEnded = streamEnded;
        }

        public void StreamSubscribe(StreamSubscribeMessage message)
        {
            // Passes this proxy as the sink, so the source's OnNext, OnError and OnCompleted calls
            // come back here and are forwarded.
            m_streamSource.Subscribe(this);
        }

        public void StreamUnsubscribe(StreamUnsubscribeMessage message)
        {
            m_streamSource.Dispose();
        }

        public void OnCompleted()
        {
            m_sendMessage(new StreamCompletedMessage(m_streamId));
            m_streamEnded();
        }

        public void OnError(Exception error)
        {
            m_sendMessage(new StreamErrorMessage(m_streamId, error));
            m_streamEnded();
        }

        public void OnNext(T value)
        {
            m_sendMessage(new StreamNextMessage(m_streamId, value));
        }

        string m_streamId;
        IStreamSource<T> m_streamSource;
        Action<Message> m_sendMessage;
        Action m_streamEnded;
    }
}
