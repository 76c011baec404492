/*
 * Transmitter states numbered Off = 0 to TxError = 7 with the default int backing; the first four
 * match the byte-sized ProtoMan.Iqa.TxState.
 */
namespace Gardezo.IqaCore;

public enum TxState
{
    Off,
    Biasing,
    Biased,
    RFOn,
    Standby,
    Cooling,
    Faulted,
    TxError,
}
