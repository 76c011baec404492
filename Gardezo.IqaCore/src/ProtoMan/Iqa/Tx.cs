/*
 * Two byte-sized transmitter identifiers: Tx1 = 0 and Tx2 = 1.
 */
namespace Gardezo.IqaCore.ProtoMan.Iqa;

public enum Tx : byte
{
    Tx1,
    Tx2,
}
