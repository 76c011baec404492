/*
 * Carries a snapshot of instrument settings and passes it through Core. Read turns single bytes
 * into enum values, hands the nested ADCParams its own Read on the same stream, and returns this.
 * Write repeats the same sequence.
 */
using Gardezo.CaaCommon;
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
  public class DebugData
  {
    public InstrumentState InstrumentState;
    public ADC_Mode AdcMode;
    public ADCParams AdcParams;
    public LOInjectionSide RxLoInjectionSide;
    public ulong RxFrequency_Hz;
    public ulong TxFrequency_Hz;
    public byte TxAttenuation;
    public uint SyncTime;

    internal DebugData Read(Core _Core)
    {
      // The cast does not check the value, so a byte with no matching enum member is stored as it
      // is.
      InstrumentState = (InstrumentState)_Core.ReadByte();
      AdcMode = (ADC_Mode)_Core.ReadByte();
      // The nested Read consumes its own fields, so its length decides where RxLoInjectionSide
      // begins.
      AdcParams = new ADCParams().Read(_Core);
      RxLoInjectionSide = (LOInjectionSide)_Core.ReadByte();
      RxFrequency_Hz = _Core.ReadUInt64();
      TxFrequency_Hz = _Core.ReadUInt64();
      TxAttenuation = _Core.ReadByte();
      SyncTime = _Core.ReadUInt32();
      return this;
    }

    internal void Write(Core _Core)
    {
      _Core.WriteByte((byte)InstrumentState);
      _Core.WriteByte((byte)AdcMode);
      // This must sit at the same position as in Read.
      AdcParams.Write(_Core);
      _Core.WriteByte((byte)RxLoInjectionSide);
      _Core.WriteUInt64(RxFrequency_Hz);
      _Core.WriteUInt64(TxFrequency_Hz);
      _Core.WriteByte(TxAttenuation);
      _Core.WriteUInt32(SyncTime);
    }
  }
}
