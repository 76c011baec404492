/*
 * Frames UTF-8 text messages over a LocalSocket, each one preceded by a 4-byte little-endian byte
 * length. Receive starts a background read loop that feeds a two-state parser: it collects the
 * length prefix, then decodes that many bytes into text, raises MessageReceived, and returns to
 * reading a prefix. Send writes the same format. When the stream ends or a read fails,
 * Disconnected is raised with the exception or with null.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using Android.Net;
using Newtonsoft.Json;

namespace Gardezo.UnifyApi.Android
{
    public class UnixSocketSession
    {
        public delegate void DisconnectedEventHandler(Object session, Exception error);
        public delegate void MessageReceivedEventHandler(Object session, String message);

        private LocalSocket m_socket;
        private byte[] m_buffer;
        /// <summary>
        /// Counts the bytes still needed for the current prefix or body. It starts at 4 because the
        /// first thing read is a prefix.
        /// </summary>
        private int m_bytesRemaining = 4;
        private bool m_receivingMessageLength = true;
        private byte[] m_messageLength = new byte[4];
        private StringBuilder m_message = new StringBuilder();
        /// <summary>
        /// The decoder keeps state between chunks, so a multi-byte character split across two reads
        /// still decodes correctly.
        /// </summary>
        private Decoder m_decoder = Encoding.UTF8.GetDecoder();

        /// <summary>
        /// bufferSize only limits the bytes taken per read; larger messages are put together over
        /// several reads.
        /// </summary>
        public UnixSocketSession(LocalSocket socket, int bufferSize=1024)
        {
            m_socket = socket;
            m_buffer = new byte[bufferSize];
        }

        public event DisconnectedEventHandler Disconnected;
        public event MessageReceivedEventHandler MessageReceived;
        
        public bool Connected { get { return (m_socket.IsConnected); } }

        public void Close()
        {
            m_socket.Close();
        }

        public void Receive()
        {
            Task.Run(async () => {
                try {
                    int receivedBytesCount;
                
                    do {
                        // A result of 0 means end of stream: nothing is parsed and the do-while
                        // exits.
                        receivedBytesCount = await m_socket.InputStream.ReadAsync(m_buffer, 0, m_buffer.Length);

                        int totalBytesParsed = 0;

                        while(totalBytesParsed < receivedBytesCount) {
                            // For example, with 2 prefix bytes missing and 10 bytes read, only 2
                            // go to the prefix; the other 8 are parsed as body on the next pass.
                            int bytesToParse = Math.Min(receivedBytesCount - totalBytesParsed, m_bytesRemaining);

                            if(m_receivingMessageLength) {
                                // Writing at offset 4 - m_bytesRemaining puts a prefix that is
                                // split across reads into the right place.
                                Array.Copy(m_buffer, totalBytesParsed, m_messageLength, 4 - m_bytesRemaining, bytesToParse);

                                m_bytesRemaining -= bytesToParse;
                            
                                if(m_bytesRemaining == 0) {
                                    // The prefix is little-endian, so bytes 05 00 00 00 give a
                                    // length of 5 on any host.
                                    if(!BitConverter.IsLittleEndian) Array.Reverse(m_messageLength);

                                    m_bytesRemaining = BitConverter.ToInt32(m_messageLength, 0);

                                    // A length of zero or less produces no message; the parser
                                    // simply reads another prefix.
                                    if(m_bytesRemaining <= 0) {
                                        m_bytesRemaining = 4;
                                    } else {
                                        m_receivingMessageLength = false;
                                    }
                                }
                            } else {
                                char[] chars = new char[m_decoder.GetCharCount(m_buffer, totalBytesParsed, bytesToParse)];
                                m_decoder.GetChars(m_buffer, totalBytesParsed, bytesToParse, chars, 0);
                                m_message.Append(chars);
                                m_bytesRemaining -= bytesToParse;

                                if(m_bytesRemaining == 0) {
                                    MessageReceived?.Invoke(this, m_message.ToString());

                                    m_message.Clear();
                                    // Resetting stops a leftover partial character from leaking
                                    // into the next message.
                                    m_decoder.Reset();
                                    m_bytesRemaining = 4;
                                    m_receivingMessageLength = true;
                                }
                            }

                            totalBytesParsed += bytesToParse;
                        }
                    } while (receivedBytesCount > 0);
                } catch(Exception e) {
                    Disconnected?.Invoke(this, e);
                    return;
                }

                // A normal end of stream reports a null error.
                Disconnected?.Invoke(this, null);
            });
        }

        public void Send(string message)
        {
            byte[] encodedBytes = Encoding.UTF8.GetBytes(message);

            // The length counts encoded bytes, not characters; "é" counts as 2.
            byte[] lengthByteArray = BitConverter.GetBytes(encodedBytes.Length);
            if(!BitConverter.IsLittleEndian) Array.Reverse(lengthByteArray);

            try
            {
                m_socket.OutputStream.Write(lengthByteArray, 0, lengthByteArray.Length);
                m_socket.OutputStream.Write(encodedBytes, 0, encodedBytes.Length);
            } catch (Exception e) {
                Console.WriteLine(e);
            }
        }
    }
}
