using Newtonsoft.Json.Linq;

namespace Wellebex.IpaHub
{
    /// <summary>
    /// Wire form is [CallResult type code, call id, result]; the result stays a JSON token.
    /// </summary>
    public class CallResultMessage : Message
    {
        public string CallId { get; set; }
        public object Result { get; set; }

        public CallResultMessage(JArray array)
        {
            this.MessageType = MessageTypes.CallResult;

            if (array.Count < 3)
            {
                throw new MessageParsingException("Wrong number of array arguments", array);
            }

            this.CallId = (string)array[1];
            this.Result = array[2];
        }

        public override object[] ToArray()
        {
            return new object[] { (int)MessageTypes.CallResult, this.CallId, this.Result };
        }
    }
}
