/*
 * Parses a call-error reply from a JSON array into four strings and writes the same five-slot
 * array back out, so a parsed message round-trips through ToArray.
 */
using Newtonsoft.Json.Linq;

namespace Wellebex.IpaHub
{
    /// <summary>
    /// Wire form is [CallError type code, call id, exception type, summary, details].
    /// </summary>
    public class CallErrorMessage : Message
    {
        public string CallId { get; set; }
        public string Type { get; set; }
        public string Summary { get; set; }
        public string Details { get; set; }

        public CallErrorMessage(JArray array)
        {
            this.MessageType = MessageTypes.CallError;

            // Elements past index 4 are ignored; a shorter array stops parsing here, with the
            // array kept on the exception.
            if (array.Count < 5)
            {
                throw new MessageParsingException("Wrong number of array arguments", array);
            }

            this.CallId = (string)array[1];
            this.Type = (string)array[2];
            this.Summary = (string)array[3];
            this.Details = (string)array[4];
        }

        public override object[] ToArray()
        {
            return new object[] { (int)MessageTypes.CallError, this.CallId, this.Type, this.Summary, this.Details };
        }
    }
}
