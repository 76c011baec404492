/*
 * Asks the peer to stop a stream, as the array [code, streamId]; StreamSourceProxy.Dispose sends
 * it and StreamSinkProxy.StreamUnsubscribe handles it.
 */
using System;
using Newtonsoft.Json.Linq;

namespace Gardezo.UnifyApi
{
    internal class StreamUnsubscribeMessage : Message
    {
        public string StreamId { get; set; }

        public StreamUnsubscribeMessage(string streamId)
        {
            StreamId = streamId;
        }

        public StreamUnsubscribeMessage(JArray array)
        {
            // At least two elements are required; anything after the stream id is ignored.
            if (array.Count < 2)
            {
                throw new MessageParsingException("Wrong number of array arguments", array);
            }

            StreamId = (string)array[1];
        }

        public override object[] ToArray()
        {
            return new object[]
            {
                (int)MessageType.StreamUnsubscribe,
                StreamId,
            };
        }
    }
}
