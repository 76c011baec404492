/*
 * Moves byte data between files or streams and the library's push-style stream interfaces. An
 * upload wraps an input stream in a source. Missing content-length and content-type headers are
 * filled in first. Once subscribed, the source reads the stream on a background task, pushes each
 * chunk to the sink, then runs an end callback. A download subscribes a sink that writes every
 * chunk to an output stream. It blocks the caller until the source reports completion or error,
 * and rethrows any error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Gardezo.UnifyApi
{
    public static class Blob
    {
        public const string CONTENT_LENGTH = "content-length";
        public const string CONTENT_TYPE = "content-type";

        /// <summary>
        /// Disposal of the file is chained ahead of the caller's callback, so the file stays open
        /// until the upload ends; the finally still runs streamEnded if disposing throws.
        /// </summary>
        public static IStreamSource<byte[]> UploadFromFile(string fileName, IDictionary<string, string> headers = null, Action streamEnded = null)
        {
            var inputStream = new FileStream(fileName, FileMode.Open, FileAccess.Read);
            return UploadFromStream(inputStream, headers, () =>
            {
                try
                {
                    inputStream.Dispose();
                }
                finally
                {
                    streamEnded?.Invoke();
                }
            });
        }

        public static IStreamSource<byte[]> UploadFromStream(Stream inputStream, IDictionary<string, string> headers, Action streamEnded)
        {
            // The caller's headers are copied, so adding defaults never alters their dictionary;
            // null becomes an empty set.
            headers = headers != null
                ? new Dictionary<string, string>(headers)
                : new Dictionary<string, string>();

            // The length comes from Stream.Length where the stream supports it; streams that throw
            // NotSupportedException are sent without a content-length.
            if (!headers.ContainsKey(CONTENT_LENGTH))
            {
                try
                {
                    headers[CONTENT_LENGTH] = inputStream.Length.ToString();
                }
                catch (NotSupportedException)
                {
                }
            }

            // The copy uses the default case-sensitive comparer, so only this exact lowercase key
            // counts as already present.
            if (!headers.ContainsKey(CONTENT_TYPE))
                headers[CONTENT_TYPE] = "application/octet-stream";

            return new StreamSource(inputStream, headers, streamEnded);
        }

        public static void DownloadToFile(IStreamSource<byte[]> streamSource, string fileName)
        {
            using (var outputStream = new FileStream(fileName, FileMode.Create, FileAccess.Write))
            {
                DownloadToStream(streamSource, outputStream);
            }
        }

        /// <summary>
        /// The calling thread waits on the event until the sink's callback fires, so an error
        /// raised on the source's thread is rethrown here on the caller's thread.
        /// </summary>
        public static void DownloadToStream(IStreamSource<byte[]> streamSource, Stream outputStream)
        {
            Exception error = null;
            var signal = new ManualResetEvent(false);

            streamSource.Subscribe(new StreamSink(outputStream, ex =>
            {
                error = ex;
                signal.Set();
            }));

            signal.WaitOne();

            if (error != null)
                throw error;
        }

        /// <summary>
        /// Writes chunks in the order OnNext delivers them and funnels both completion and error
        /// into one callback, where null means success.
        /// </summary>
        private class StreamSink : IStreamSink<byte[]>
        {
            private Stream m_outputStream;
            private Action<Exception> m_streamEnded;

            public StreamSink(Stream outputStream, Action<Exception> streamEnded)
            {
                m_outputStream = outputStream;
                m_streamEnded = streamEnded;
            }

            public void OnCompleted()
            {
                m_streamEnded(null);
            }

            public void OnError(Exception error)
            {
                m_streamEnded(error);
            }

            public void OnNext(byte[] value)
            {
                m_outputStream.Write(value, 0, value.Length);
            }
        }

        private class StreamSource : IStreamSource<byte[]>, IDisposable
        {
            private Stream m_inputStream;
            private IDictionary<string, string> m_headers;
            private Action m_streamEnded;
            private bool m_disposed = false;

            public StreamSource(Stream inputStream, IDictionary<string, string> headers, Action streamEnded)
            {
                m_inputStream = inputStream;
                m_headers = headers;
                m_streamEnded = streamEnded;
            }

            public IDictionary<string, string> Headers
            {
                get { return m_headers; }
            }

            /// <summary>
            /// Each call starts its own background read of the input stream. Chunks are copied out
            /// of the 102400-byte buffer, so the sink can keep them after the buffer is reused. A
            /// read of 0 bytes ends the loop and signals completion, and an exception from reading
            /// or from the sink goes to OnError. The end callback runs in the finally after any of
            /// these.
            /// </summary>
            public void Subscribe(IStreamSink<byte[]> streamSink)
            {
                Task.Run(() =>
                {
                    try
                    {
                        try
                        {
                            int count;
                            var buffer = new byte[102400];
                            while ((count = m_inputStream.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                // Checked after each read; once disposed, the task returns without
                                // calling OnCompleted or OnError, though the finally still runs
                                // the end callback.
                                if (m_disposed)
                                    return;

                                var chunk = new byte[count];
                                Array.Copy(buffer, chunk, count);
                                streamSink.OnNext(chunk);
                            }
                            streamSink.OnCompleted();
                        }
                        catch (Exception ex)
                        {
                            streamSink.OnError(ex);
                        }
                    }
                    finally
                    {
                        m_streamEnded?.Invoke();
                    }
                });
            }

            /// <summary>
            /// Only sets the flag the read loop checks; the input stream is left open.
            /// </summary>
            public void Dispose()
            {
                m_disposed = true;
            }
        }
    }
}
