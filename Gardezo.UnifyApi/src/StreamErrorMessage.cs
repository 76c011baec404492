/*
 * Carries a stream failure as [code, streamId, type, summary, details]; one constructor flattens
 * an exception into strings and the other reads them back from a parsed array in the same order.
 */
using System;
using Newtonsoft.Json.Linq;

namespace Gardezo.UnifyApi
{
    internal class StreamErrorMessage : Message
    {
        public string StreamId { get; set; }
        public string Type { get; set; }
        public string Summary { get; set; }
        public string Details { get; set; }

        /// <summary>
        /// Type is the exception's full type name, Summary its Message and Details its ToString
        /// text, which includes any stack trace.
        /// </summary>
        public StreamErrorMessage(string streamId, Exception error)
        {
            StreamId = streamId;
            Type = error.GetType().FullName;
            Summary = error.Message;
            Details = error.ToString();
        }

        public StreamErrorMessage(JArray array)
        {
            // Five elements are required; only indices 1 to 4 are read and anything beyond is
            // ignored.
            if (array.Count < 5)
            {
                throw new MessageParsingException("Wrong number of array arguments", array);
            }

            StreamId = (string)array[1];
            Type = (string)array[2];
            Summary = (string)array[3];
            Details = (string)array[4];
        }

        public override object[] ToArray()
        {
            return new object[]
            {
                (int)MessageType.StreamError,
                StreamId,
                Type,
                Summary,
                Details,
            };
        }
    }
}
