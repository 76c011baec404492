using System;
using System.Collections.Generic;

namespace Gardezo.UnifyApi
{
    /// <summary>
    /// Interface that represents all stream sources.
    /// </summary>
    /// <typeparam name="T">The type of values the stream produces.</typeparam>
    public interface IStreamSource<T> : IDisposable
    {
        /// <summary>
        /// Gets a dictionary of optional headers sent with the first response message of a call
        /// invoked on the stream source.
        /// </summary>
        IDictionary<string, string> Headers { get; }

        /// <summary>
        /// Subscribes an IStreamSink object to the source. The events on the sink will be
        /// automatically sent over the underlying transport to the remote peer.
        /// </summary>
        /// <param name="streamSink">Stream sink object to subscribe.</param>
        void Subscribe(IStreamSink<T> streamSink);
    }
}
