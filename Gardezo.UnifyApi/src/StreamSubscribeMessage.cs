/*
 * Asks the peer holding a stream to start sending it, as the array [code, streamId];
 * StreamSourceProxy.Subscribe sends it and StreamSinkProxy.StreamSubscribe handles it.
 */
using System;
using Newtonsoft.Json.Linq;

namespace Gardezo.UnifyApi
{
    internal class StreamSubscribeMessage : Message
    {
        public string StreamId { get; set; }

        public StreamSubscribeMessage(string streamId)
        {
            StreamId = streamId;
        }

        public StreamSubscribeMessage(JArray array)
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
                (int)MessageType.StreamSubscribe,
                StreamId,
            };
        }
    }
}
