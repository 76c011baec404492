/*
 * Carries one stream value as [code, streamId, value]; the value is kept as an untyped object so
 * any payload can travel in the third slot.
 */
using System;
using Newtonsoft.Json.Linq;

namespace Gardezo.UnifyApi
{
    internal class StreamNextMessage : Message
    {
        public string StreamId { get; set; }
        public object Value { get; set; }

        public StreamNextMessage(string streamId, object value)
        {
            StreamId = streamId;
            Value = value;
        }

        public StreamNextMessage(JArray array)
        {
            if (array.Count < 3)
            {
                throw new MessageParsingException("Wrong number of array arguments", array);
            }

            StreamId = (string)array[1];
            // Value stays a JToken here; StreamSourceProxy.StreamNext converts it to the stream's
            // element type on the receiving side.
            Value = array[2];
        }

        public override object[] ToArray()
        {
            return new object[]
            {
                (int)MessageType.StreamNext,
                StreamId,
                Value,
            };
        }
    }
}
