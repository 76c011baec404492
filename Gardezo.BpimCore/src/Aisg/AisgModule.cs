/*
 * Holds one AISG modem's serial number, which keys it in the manager's module dictionary, and a
 * settable power state.
 */
namespace Gardezo.BpimCore.Aisg
{
    public class AisgModule
    {
        public string SerialNumber;
        public State Status;

        public AisgModule(string serialNumber)
        {
            SerialNumber = serialNumber;
        }

        public enum State
        {
            Disconnected = 0,
            PowerDisconnected = 1,
            PowerFail = 2,
            PowerOn = 3,
        }
    }
}
