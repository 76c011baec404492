/*
 * Builds an outgoing call from an id, a method name and any arguments, then flattens them into one
 * array with the arguments after the three header slots.
 */
using Newtonsoft.Json.Linq;

namespace Wellebex.IpaHub
{
    /// <summary>
    /// Wire form is [Call type code, call id, name, ...arguments].
    /// </summary>
    public class CallMessage : Message
    {
        public string CallId { get; set; }
        public string Name { get; set; }
        public object[] Args { get; set; }

        public CallMessage(string callId, string name, params object[] args)
        {
            this.MessageType = MessageTypes.Call;
            this.CallId = callId;
            this.Name = name;
            this.Args = args ?? new object[0];
        }

        public override object[] ToArray()
        {
            // With two arguments the array has five slots: type code, id, name, Args[0], Args[1].
            object[] array = new object[3 + Args.Length];
            array[0] = (int)MessageTypes.Call;
            array[1] = CallId;
            array[2] = Name;
            for (int i = 0; i < Args.Length; i++)
                array[3 + i] = Args[i];
            return array;
        }
    }
}
