/*
 * Enums naming modem power channels, connection states, and log entry kinds for raw, HDLC and AISG
 * traffic.
 */
namespace Gardezo.AisgLibrary
{
    public enum ModemPowerChannel
    {
        Off,
        RS485,
        RF,
        Short
    }

    public enum State
    {
        Unavailable,
        NotConnected,
        Connected,
        Scanning,
        NodeConnected
    }

    public enum LogEventType
    {
        RawRx, HDLCTx, HDLCRx, AISGTx, AISGRx, Info
    }
}
