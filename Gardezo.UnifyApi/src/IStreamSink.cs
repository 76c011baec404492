using System;

namespace Gardezo.UnifyApi
{
    /// <summary>
    /// Interface that represents all stream sinks.
    /// </summary>
    /// <typeparam name="T">The type of values the stream consumes.</typeparam>
    public interface IStreamSink<T>
    {
        /// <summary>
        /// Invoked when the stream produces a value.
        /// </summary>
        /// <param name="value">The produced value.</param>
        void OnNext(T value);

        /// <summary>
        /// Invoked when the stream produces an error that cannot be recovered from, resulting in the stream
        /// being automatically unsubscribed.
        /// </summary>
        /// <param name="error">The error that was produced.</param>
        void OnError(Exception error);

        /// <summary>
        /// Invoked when the stream completes normally, resulting in the stream being unsubscribed
        /// and no further events ever sent.
        /// </summary>
        void OnCompleted();
    }
}
