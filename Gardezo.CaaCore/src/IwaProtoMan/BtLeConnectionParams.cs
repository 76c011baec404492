/*
 * Holds one set of connection values and moves it to and from a Core stream in a fixed field
 * order. Read fills the instance with three single-byte fields and nine 16-bit fields, then
 * returns the instance so it can follow a constructor call. Write sends the same fields in the
 * same order and widths, so the two methods stay mirror images.
 */
using Gardezo.CaaCore;
using Gardezo.CaaCore.IwaProtoMan;


using F64 = System.Double;

using F32 = System.Single;

using F16 = System.Half;

using S64 = System.Int64;
using S32 = System.Int32;
using S16 = System.Int16;
using S8 = System.SByte;

using U64 = System.UInt64;
using U32 = System.UInt32;
using U16 = System.UInt16;
using U8 = System.Byte;


namespace Gardezo.CaaCore.IwaProtoMan
{
public class BtLeConnectionParams
{
  public byte ConnectionHandle;

  public ushort Interval;

  public ushort Latency;

  public ushort Timeout;

  public byte SecurityMode;

  public ushort PduSize;

  public ushort MaxMtu;

  public byte Phy;

  public ushort TxDataLength;

  public ushort TxTime_us;

  public ushort RxDataLength;

  public ushort RxTime_us;

  internal BtLeConnectionParams Read(Core _Core)
  {
    // The order and width of each read must match Write exactly; changing one line shifts every
    // field after it.
    ConnectionHandle = _Core.ReadByte();
    Interval = _Core.ReadUInt16();
    Latency = _Core.ReadUInt16();
    Timeout = _Core.ReadUInt16();
    SecurityMode = _Core.ReadByte();
    PduSize = _Core.ReadUInt16();
    MaxMtu = _Core.ReadUInt16();
    Phy = _Core.ReadByte();
    TxDataLength = _Core.ReadUInt16();
    TxTime_us = _Core.ReadUInt16();
    RxDataLength = _Core.ReadUInt16();
    RxTime_us = _Core.ReadUInt16();
    return this;
  }

  internal void Write(Core _Core)
  {
    // Keep this sequence in step with Read.
    _Core.WriteByte(ConnectionHandle);
    _Core.WriteUInt16(Interval);
    _Core.WriteUInt16(Latency);
    _Core.WriteUInt16(Timeout);
    _Core.WriteByte(SecurityMode);
    _Core.WriteUInt16(PduSize);
    _Core.WriteUInt16(MaxMtu);
    _Core.WriteByte(Phy);
    _Core.WriteUInt16(TxDataLength);
    _Core.WriteUInt16(TxTime_us);
    _Core.WriteUInt16(RxDataLength);
    _Core.WriteUInt16(RxTime_us);
  }
}
}
