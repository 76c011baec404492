/*
 * Defines record types that are serialised field by field through a Core reader and writer. Each
 * class pairs public fields with internal Read and Write methods: Read fills the fields from
 * successive Core.ReadX calls, and Write sends the same fields through matching Core.WriteX calls
 * in the same order. The methods write no lengths or tags of their own, so the layout is fixed
 * only by call order, and every Read must stay in step with its Write. Composite records hand the
 * same _Core to nested types' Read and Write at fixed points, so one stream position runs through
 * the whole tree. Fixed arrays always travel at full length, and strings travel as zero-terminated
 * ASCII with a maximum length checked in both directions.
 */
using System;
using Gardezo.Platform;

namespace Gardezo.CaaCore.IvaProtoMan
{
    /// <summary>
    /// Carries one 240-byte chunk with an Offset, an end flag and a MemorySection tag; the wire
    /// order is Offset, the 240 data bytes, EndBlock, then Section.
    /// </summary>
    public class FileData
    {
        /// <summary>
        /// Allocated once and readonly, so Read overwrites the contents in place and a caller
        /// holding this array sees the new bytes; Write always sends all 240 entries, whether or
        /// not all are meaningful.
        /// </summary>
        public readonly byte[] Data = new byte[240];
        public UInt32 Offset;
        public bool EndBlock;
        public MemorySection Section;

        /// <summary>
        /// Makes exactly one UInt32 read, 240 byte reads, one bool read and one more byte read, in
        /// that order, and returns this so a new instance can be created and filled in one
        /// expression.
        /// </summary>
        internal FileData Read( Core _Core ) {
            this.Offset = _Core.ReadUInt32();
            // The loop bound must match the array size of 240; reading fewer would misalign
            // EndBlock and Section.
            for (var i = 0; i < 240; i++) {
                this.Data[i] = _Core.ReadByte();
            }
            // EndBlock comes after the data, so a reader only learns whether this chunk is the
            // last after all 240 bytes are consumed.
            this.EndBlock = _Core.ReadBool();
            // The byte is cast straight to MemorySection; the cast does not check that the value
            // is a defined member, so unknown values pass through unchanged.
            this.Section = (MemorySection) _Core.ReadByte();
            return this;
        }

        /// <summary>
        /// Mirrors Read call for call; reordering these writes without the same change in Read
        /// would scramble every field that follows.
        /// </summary>
        internal void Write( Core _Core ) {
            _Core.WriteUInt32( this.Offset );
            for (var i = 0; i < 240; i++) {
                _Core.WriteByte( this.Data[i] );
            }
            _Core.WriteBool( this.EndBlock );
            _Core.WriteByte( (byte) this.Section );
        }
    }

    /// <summary>
    /// Pairs a signed 16-bit value with an Updated flag; on the wire the value comes first, then
    /// the bool.
    /// </summary>
    public class ValidatedInt16
    {
        public Int16 Value;
        public Boolean Updated;

        internal ValidatedInt16 Read( Core _Core ) {
            this.Value = _Core.ReadInt16();
            this.Updated = _Core.ReadBool();
            return this;
        }

        internal void Write( Core _Core ) {
            _Core.WriteInt16( this.Value );
            _Core.WriteBool( this.Updated );
        }
    }

    /// <summary>
    /// Status snapshot whose wire order matches its field order, ending with two nested
    /// ValidatedInt16 records: control board temperature, then receiver temperature.
    /// </summary>
    public class Info
    {
        public ushort BatteryVoltage_mV;
        public byte BatteryPercentage;
        public ushort ChargeCurrent_mA;
        public ushort DrawnCurrent_mA;
        public bool Charging;
        public ChargingMode ChargeMode;
        public UInt32 PollInterval_ms;
        /// <summary>
        /// Kept as a raw byte; no bits are decoded here.
        /// </summary>
        public byte Alarms;
        public ValidatedInt16 ControlBoardTemp_C;
        public ValidatedInt16 ReceiverTemp_C;

        internal Info Read( Core _Core ) {
            this.BatteryVoltage_mV = _Core.ReadUInt16();
            this.BatteryPercentage = _Core.ReadByte();
            this.ChargeCurrent_mA = _Core.ReadUInt16();
            this.DrawnCurrent_mA = _Core.ReadUInt16();
            this.Charging = _Core.ReadBool();
            this.ChargeMode = (ChargingMode) _Core.ReadByte();
            this.PollInterval_ms = _Core.ReadUInt32();
            this.Alarms = _Core.ReadByte();
            // Each temperature is read into a newly created ValidatedInt16, so any instance
            // previously held in these fields is replaced rather than updated.
            this.ControlBoardTemp_C = new ValidatedInt16().Read( _Core );
            this.ReceiverTemp_C = new ValidatedInt16().Read( _Core );
            return this;
        }

        /// <summary>
        /// Calls Write on the two nested temperature objects directly, so both must be assigned, by
        /// Read or by the caller, before Write runs.
        /// </summary>
        internal void Write( Core _Core ) {
            _Core.WriteUInt16( this.BatteryVoltage_mV );
            _Core.WriteByte( this.BatteryPercentage );
            _Core.WriteUInt16( this.ChargeCurrent_mA );
            _Core.WriteUInt16( this.DrawnCurrent_mA );
            _Core.WriteBool( this.Charging );
            _Core.WriteByte( (byte) this.ChargeMode );
            _Core.WriteUInt32( this.PollInterval_ms );
            _Core.WriteByte( this.Alarms );
            this.ControlBoardTemp_C.Write( _Core );
            this.ReceiverTemp_C.Write( _Core );
        }
    }

    /// <summary>
    /// Date and time held as separate fields and sent as day, month, 16-bit year, then second,
    /// minute, hour; no range checks apply in either direction, so a month of 13 is read and
    /// written as is.
    /// </summary>
    public class DateTimeT
    {
        public byte Day;
        public byte Month;
        public ushort Year;
        public byte Second;
        public byte Minute;
        public byte Hour;

        internal DateTimeT Read( Core _Core ) {
            this.Day = _Core.ReadByte();
            this.Month = _Core.ReadByte();
            this.Year = _Core.ReadUInt16();
            this.Second = _Core.ReadByte();
            this.Minute = _Core.ReadByte();
            this.Hour = _Core.ReadByte();
            return this;
        }

        internal void Write( Core _Core ) {
            _Core.WriteByte( this.Day );
            _Core.WriteByte( this.Month );
            _Core.WriteUInt16( this.Year );
            _Core.WriteByte( this.Second );
            _Core.WriteByte( this.Minute );
            _Core.WriteByte( this.Hour );
        }
    }

    /// <summary>
    /// Holds seven raw 16-bit ADC values, a seven-slot channel list, a count byte and a UInt32
    /// sample number.
    /// </summary>
    public class RawADCValues
    {
        public readonly ushort[] Values = new ushort[7];
        /// <summary>
        /// Always transferred as seven bytes cast to ADC_Channel, whatever
        /// ValuesUpdatedChannelListCount holds; nothing here limits reads or writes to that count.
        /// </summary>
        public readonly ADC_Channel[] ValuesUpdatedChannelList = new ADC_Channel[7];
        public byte ValuesUpdatedChannelListCount;
        public UInt32 SampleNumber;

        /// <summary>
        /// Reads all seven values first, then all seven channel bytes, then the count and the
        /// sample number; the two arrays are not interleaved.
        /// </summary>
        internal RawADCValues Read( Core _Core ) {
            for (var i = 0; i < 7; i++) {
                this.Values[i] = _Core.ReadUInt16();
            }
            for (var i = 0; i < 7; i++) {
                this.ValuesUpdatedChannelList[i] = (ADC_Channel) _Core.ReadByte();
            }
            this.ValuesUpdatedChannelListCount = _Core.ReadByte();
            this.SampleNumber = _Core.ReadUInt32();
            return this;
        }

        internal void Write( Core _Core ) {
            for (var i = 0; i < 7; i++) {
                _Core.WriteUInt16( this.Values[i] );
            }
            for (var i = 0; i < 7; i++) {
                _Core.WriteByte( (byte) this.ValuesUpdatedChannelList[i] );
            }
            _Core.WriteByte( this.ValuesUpdatedChannelListCount );
            _Core.WriteUInt32( this.SampleNumber );
        }
    }

    /// <summary>
    /// Two single-byte settings, AverageFactor then DelaySamples.
    /// </summary>
    public class ADCParams
    {
        public Byte AverageFactor;
        public Byte DelaySamples;

        internal ADCParams Read( Core _Core ) {
            this.AverageFactor = _Core.ReadByte();
            this.DelaySamples = _Core.ReadByte();
            return this;
        }

        internal void Write( Core _Core ) {
            _Core.WriteByte( this.AverageFactor );
            _Core.WriteByte( this.DelaySamples );
        }
    }

    /// <summary>
    /// Sent in field order: three enum bytes, a 64-bit frequency, a 32-bit resolution, a SynthPower
    /// byte and the Lock flag.
    /// </summary>
    public class SynthInfo
    {
        public SynthStatus Status;
        public SynthMode Mode;
        public SynthAlgorithm Algorithm;
        /// <summary>
        /// Frequency is 64-bit and Resolution_Hz 32-bit, so they must be read with ReadUInt64 and
        /// ReadUInt32 respectively; swapping the widths shifts every later field.
        /// </summary>
        public ulong Frequency_Hz;
        public uint Resolution_Hz;
        public SynthPower Power;
        public bool Lock;

        internal SynthInfo Read( Core _Core ) {
            this.Status = (SynthStatus) _Core.ReadByte();
            this.Mode = (SynthMode) _Core.ReadByte();
            this.Algorithm = (SynthAlgorithm) _Core.ReadByte();
            this.Frequency_Hz = _Core.ReadUInt64();
            this.Resolution_Hz = _Core.ReadUInt32();
            this.Power = (SynthPower) _Core.ReadByte();
            this.Lock = _Core.ReadBool();
            return this;
        }

        internal void Write( Core _Core ) {
            _Core.WriteByte( (byte) this.Status );
            _Core.WriteByte( (byte) this.Mode );
            _Core.WriteByte( (byte) this.Algorithm );
            _Core.WriteUInt64( this.Frequency_Hz );
            _Core.WriteUInt32( this.Resolution_Hz );
            _Core.WriteByte( (byte) this.Power );
            _Core.WriteBool( this.Lock );
        }
    }

    /// <summary>
    /// Start and Stop are 64-bit and Step is 32-bit, in that order; no relation between them is
    /// enforced, so a Stop below Start or a Step of zero passes through unchanged.
    /// </summary>
    public class Range
    {
        public UInt64 Start;
        public UInt64 Stop;
        public UInt32 Step;

        internal Range Read( Core _Core ) {
            this.Start = _Core.ReadUInt64();
            this.Stop = _Core.ReadUInt64();
            this.Step = _Core.ReadUInt32();
            return this;
        }

        internal void Write( Core _Core ) {
            _Core.WriteUInt64( this.Start );
            _Core.WriteUInt64( this.Stop );
            _Core.WriteUInt32( this.Step );
        }
    }

    /// <summary>
    /// Ten enable flags sent as ten consecutive bools in declared order; the type is embedded in
    /// both DiagnosticsInfo and InstrumentStateDefinition, so changing its layout alters both
    /// records.
    /// </summary>
    public class EnableState
    {
        public bool Synth1CE;
        public bool Synth2CE;
        public bool Master5V3En;
        public bool Master3V6En;
        public bool External3V6En;
        public bool RelayEn;
        public bool DownConvEN;
        public bool RxLNA_EN;
        public bool SixPortLNA_EN;
        public bool DriverAmp_EN;

        internal EnableState Read( Core _Core ) {
            this.Synth1CE = _Core.ReadBool();
            this.Synth2CE = _Core.ReadBool();
            this.Master5V3En = _Core.ReadBool();
            this.Master3V6En = _Core.ReadBool();
            this.External3V6En = _Core.ReadBool();
            this.RelayEn = _Core.ReadBool();
            this.DownConvEN = _Core.ReadBool();
            this.RxLNA_EN = _Core.ReadBool();
            this.SixPortLNA_EN = _Core.ReadBool();
            this.DriverAmp_EN = _Core.ReadBool();
            return this;
        }

        internal void Write( Core _Core ) {
            _Core.WriteBool( this.Synth1CE );
            _Core.WriteBool( this.Synth2CE );
            _Core.WriteBool( this.Master5V3En );
            _Core.WriteBool( this.Master3V6En );
            _Core.WriteBool( this.External3V6En );
            _Core.WriteBool( this.RelayEn );
            _Core.WriteBool( this.DownConvEN );
            _Core.WriteBool( this.RxLNA_EN );
            _Core.WriteBool( this.SixPortLNA_EN );
            _Core.WriteBool( this.DriverAmp_EN );
        }
    }

    /// <summary>
    /// Five switch flags in declared order; like EnableState, it is embedded in both
    /// DiagnosticsInfo and InstrumentStateDefinition.
    /// </summary>
    public class SwitchState
    {
        public bool RxSwitch1A;
        public bool RxSwitch1B;
        public bool RxSwitch2A;
        public bool RxSwitch2B;
        public bool RxSwitch3;

        internal SwitchState Read( Core _Core ) {
            this.RxSwitch1A = _Core.ReadBool();
            this.RxSwitch1B = _Core.ReadBool();
            this.RxSwitch2A = _Core.ReadBool();
            this.RxSwitch2B = _Core.ReadBool();
            this.RxSwitch3 = _Core.ReadBool();
            return this;
        }

        internal void Write( Core _Core ) {
            _Core.WriteBool( this.RxSwitch1A );
            _Core.WriteBool( this.RxSwitch1B );
            _Core.WriteBool( this.RxSwitch2A );
            _Core.WriteBool( this.RxSwitch2B );
            _Core.WriteBool( this.RxSwitch3 );
        }
    }

    /// <summary>
    /// Two flags, A then B; embedded in DiagnosticsInfo and FilterBankDefinition.
    /// </summary>
    public class FilterBankSwitches
    {
        public bool FiltBankSwitchA;
        public bool FiltBankSwitchB;

        internal FilterBankSwitches Read( Core _Core ) {
            this.FiltBankSwitchA = _Core.ReadBool();
            this.FiltBankSwitchB = _Core.ReadBool();
            return this;
        }

        internal void Write( Core _Core ) {
            _Core.WriteBool( this.FiltBankSwitchA );
            _Core.WriteBool( this.FiltBankSwitchB );
        }
    }

    /// <summary>
    /// Three flags in the order 1, 2, 3; among the shown records, only DiagnosticsInfo embeds this
    /// type.
    /// </summary>
    public class SixPortSwitches
    {
        public bool SPRSwitch1;
        public bool SPRSwitch2;
        public bool SPRSwitch3;

        internal SixPortSwitches Read( Core _Core ) {
            this.SPRSwitch1 = _Core.ReadBool();
            this.SPRSwitch2 = _Core.ReadBool();
            this.SPRSwitch3 = _Core.ReadBool();
            return this;
        }

        internal void Write( Core _Core ) {
            _Core.WriteBool( this.SPRSwitch1 );
            _Core.WriteBool( this.SPRSwitch2 );
            _Core.WriteBool( this.SPRSwitch3);
        }
    }

    /// <summary>
    /// Concatenates five sub-records with no separators: ADC values, enable state, switch state,
    /// filter bank switches, then six-port switches.
    /// </summary>
    public class DiagnosticsInfo
    {
        public RawADCValues ADCValues;
        public EnableState HWEnableState;
        public SwitchState HWSwitchState;
        public FilterBankSwitches FBSwitchState;
        public SixPortSwitches SPRSwitchState;

        /// <summary>
        /// Each sub-record is read into a new object whose Read advances the shared _Core in turn,
        /// so the order of these five lines is the wire order.
        /// </summary>
        internal DiagnosticsInfo Read( Core _Core) {
            this.ADCValues = new RawADCValues().Read( _Core );
            this.HWEnableState = new EnableState().Read( _Core );
            this.HWSwitchState = new SwitchState().Read( _Core );
            this.FBSwitchState = new FilterBankSwitches().Read( _Core );
            this.SPRSwitchState = new SixPortSwitches().Read( _Core );
            return this;
        }

        /// <summary>
        /// All five fields must be non-null before Write, because each nested Write is called
        /// directly.
        /// </summary>
        internal void Write( Core _Core ) {
            this.ADCValues.Write( _Core );
            this.HWEnableState.Write( _Core );
            this.HWSwitchState.Write( _Core );
            this.FBSwitchState.Write( _Core );
            this.SPRSwitchState.Write( _Core );
        }
    }

    /// <summary>
    /// Two flags, TxLED then RxLED.
    /// </summary>
    public class LedState
    {
        public bool TxLED;
        public bool RxLED;

        internal LedState Read( Core _Core) {
            this.TxLED = _Core.ReadBool();
            this.RxLED = _Core.ReadBool();
            return this;
        }

        internal void Write( Core _Core ) {
            _Core.WriteBool( this.TxLED );
            _Core.WriteBool( this.RxLED );
        }
    }

    /// <summary>
    /// Sweep record carrying 80 data points and 10 injection side bytes plus sweep bookkeeping; the
    /// wire order set by Read and Write differs from the declaration order, so the class layout is
    /// no guide to the wire layout.
    /// </summary>
    public class PortSweepData
    {
        /// <summary>
        /// Always sent as 80 ushort values; Length and NumberPorts are separate fields and do not
        /// limit how many entries are read or written.
        /// </summary>
        public readonly ushort[] Data = new ushort[80];
        /// <summary>
        /// Ten raw bytes, kept as bytes rather than cast to any enum.
        /// </summary>
        public readonly byte[] InjectionSide = new byte[10];
        public uint SweepIteration;
        public Range DataRange_Hz;
        public ADC_Mode Mode;
        public byte NumberPorts;
        public byte Length;
        public bool Complete;
        public byte SweepRangeIndex;
        public uint SweepDataStartTime_ms;
        public uint SweepDataDuration_ms;
        public byte Alarms;
        public bool PollDataUpdated;
        public bool OutOfSync;
        public InstrumentState State;
        public SweepState SwState;
        public byte SweepDataQueueCount;
        public uint FirmwareWaitForData_ms;

        /// <summary>
        /// Wire order: SweepIteration, the nested Range (Start, Stop, Step), the 80 data values,
        /// Mode, NumberPorts, the 10 injection bytes, then the remaining scalars down to
        /// FirmwareWaitForData_ms.
        /// </summary>
        internal PortSweepData Read( Core _Core ) {
            this.SweepIteration = _Core.ReadUInt32();
            this.DataRange_Hz = new Range().Read( _Core );
            for (var i = 0; i < 80; i++) {
                this.Data[i] = _Core.ReadUInt16();
            }
            this.Mode = (ADC_Mode) _Core.ReadByte();
            this.NumberPorts = _Core.ReadByte();
            for (var i = 0; i < 10; i++) {
                this.InjectionSide[i] = _Core.ReadByte();
            }
            this.Length = _Core.ReadByte();
            this.Complete = _Core.ReadBool();
            this.SweepRangeIndex = _Core.ReadByte();
            this.SweepDataStartTime_ms = _Core.ReadUInt32();
            this.SweepDataDuration_ms = _Core.ReadUInt32();
            this.Alarms = _Core.ReadByte();
            this.PollDataUpdated = _Core.ReadBool();
            this.OutOfSync = _Core.ReadBool();
            this.State = (InstrumentState) _Core.ReadByte();
            this.SwState = (SweepState) _Core.ReadByte();
            // The queue count is a single byte here, whereas SimpleSweepData has a UInt32 point
            // count at the same position, so the two records differ at the tail.
            this.SweepDataQueueCount = _Core.ReadByte();
            this.FirmwareWaitForData_ms = _Core.ReadUInt32();
            return this;
        }

        /// <summary>
        /// DataRange_Hz must be assigned before Write, because its own Write is called.
        /// </summary>
        internal void Write( Core _Core ) {
            _Core.WriteUInt32( this.SweepIteration );
            this.DataRange_Hz.Write( _Core );
            for (var i = 0; i < 80; i++) {
                _Core.WriteUInt16( this.Data[i] );
            }
            _Core.WriteByte( (byte) this.Mode );
            _Core.WriteByte( this.NumberPorts );
            for (var i = 0; i < 10; i++) {
                _Core.WriteByte( this.InjectionSide[i] );
            }
            _Core.WriteByte( this.Length );
            _Core.WriteBool( this.Complete );
            _Core.WriteByte( this.SweepRangeIndex );
            _Core.WriteUInt32( this.SweepDataStartTime_ms );
            _Core.WriteUInt32( this.SweepDataDuration_ms );
            _Core.WriteByte( this.Alarms );
            _Core.WriteBool( this.PollDataUpdated );
            _Core.WriteBool( this.OutOfSync );
            _Core.WriteByte( (byte) this.State );
            _Core.WriteByte( (byte) this.SwState );
            _Core.WriteByte( this.SweepDataQueueCount );
            _Core.WriteUInt32( this.FirmwareWaitForData_ms );
        }
    }

    /// <summary>
    /// Uses the same field sequence as PortSweepData, except that a single Peak value replaces the
    /// 80-value array, a single InjectionSide byte replaces the 10-byte array, and a UInt32
    /// SweepDataPointsCount replaces the byte queue count.
    /// </summary>
    public class SimpleSweepData
    {
        public UInt32 SweepIteration;
        public Range DataRange_Hz;
        public ushort Peak;
        public ADC_Mode Mode;
        public Byte NumberPorts;
        public Byte InjectionSide;
        public bool Complete;
        public Byte SweepRangeIndex;
        public UInt32 SweepDataStartTime_ms;
        public UInt32 SweepDataDuration_ms;
        public Byte Alarms;
        public bool PollDataUpdated;
        public bool OutOfSync;
        public InstrumentState State;
        public SweepState SwState;
        public UInt32 SweepDataPointsCount;
        public UInt32 FirmwareWaitForData_ms;

        internal SimpleSweepData Read( Core _Core ) {
            this.SweepIteration = _Core.ReadUInt32();
            this.DataRange_Hz = new Range().Read( _Core );
            // Peak sits between DataRange_Hz and Mode, where PortSweepData places its 80-value
            // array.
            this.Peak = _Core.ReadUInt16();
            this.Mode = (ADC_Mode) _Core.ReadByte();
            this.NumberPorts = _Core.ReadByte();
            this.InjectionSide = _Core.ReadByte();
            this.Complete = _Core.ReadBool();
            this.SweepRangeIndex = _Core.ReadByte();
            this.SweepDataStartTime_ms = _Core.ReadUInt32();
            this.SweepDataDuration_ms = _Core.ReadUInt32();
            this.Alarms = _Core.ReadByte();
            this.PollDataUpdated = _Core.ReadBool();
            this.OutOfSync = _Core.ReadBool();
            this.State = (InstrumentState) _Core.ReadByte();
            this.SwState = (SweepState) _Core.ReadByte();
            this.SweepDataPointsCount = _Core.ReadUInt32();
            this.FirmwareWaitForData_ms = _Core.ReadUInt32();
            return this;
        }

        internal void Write( Core _Core ) {
            _Core.WriteUInt32( this.SweepIteration );
            this.DataRange_Hz.Write( _Core );
            _Core.WriteUInt16( this.Peak );
            _Core.WriteByte( (byte) this.Mode );
            _Core.WriteByte( this.NumberPorts );
            _Core.WriteByte( this.InjectionSide );
            _Core.WriteBool( this.Complete );
            _Core.WriteByte( this.SweepRangeIndex );
            _Core.WriteUInt32( this.SweepDataStartTime_ms );
            _Core.WriteUInt32( this.SweepDataDuration_ms );
            _Core.WriteByte( this.Alarms );
            _Core.WriteBool( this.PollDataUpdated );
            _Core.WriteBool( this.OutOfSync);
            _Core.WriteByte( (byte) this.State );
            _Core.WriteByte( (byte) this.SwState );
            _Core.WriteUInt32( this.SweepDataPointsCount );
            _Core.WriteUInt32( this.FirmwareWaitForData_ms );
        }
    }

    /// <summary>
    /// Four fields: State and Error as enum bytes, the Paused flag, then QueueLength as one byte.
    /// </summary>
    public class SweepStatus
    {
        public SweepState State;
        public SweepError Error;
        public bool Paused;
        public Byte QueueLength;

        internal SweepStatus Read( Core _Core ) {
            this.State = (SweepState) _Core.ReadByte();
            this.Error = (SweepError) _Core.ReadByte();
            this.Paused = _Core.ReadBool();
            this.QueueLength = _Core.ReadByte();
            return this;
        }

        internal void Write( Core _Core ) {
            _Core.WriteByte( (byte) this.State );
            _Core.WriteByte( (byte) this.Error );
            _Core.WriteBool( this.Paused );
            _Core.WriteByte( this.QueueLength );
        }
    }

    /// <summary>
    /// Wire order: the nested DateTimeT (six reads: day, month, year, second, minute, hour), a
    /// UInt32 Size, then a UInt16 FileFormatID.
    /// </summary>
    public class CalData
    {
        public DateTimeT Date;
        public UInt32 Size;
        public ushort FileFormatID;

        internal CalData Read( Core _Core ) {
            this.Date = new DateTimeT().Read( _Core );
            this.Size = _Core.ReadUInt32();
            this.FileFormatID = _Core.ReadUInt16();
            return this;
        }

        /// <summary>
        /// Date must be assigned before Write, since its Write is called directly.
        /// </summary>
        internal void Write( Core _Core ) {
            this.Date.Write( _Core );
            _Core.WriteUInt32( this.Size );
            _Core.WriteUInt16( this.FileFormatID );
        }
    }

    /// <summary>
    /// SynthMode is declared first but read after EnableState and SwitchState: the wire order is
    /// the ten enable bools, the five switch bools, two SynthMode bytes, ADCMode, then
    /// ADCModeExtras.
    /// </summary>
    public class InstrumentStateDefinition
    {
        /// <summary>
        /// Two entries, filled in place by Read; Write always sends both.
        /// </summary>
        public readonly SynthMode[] SynthMode = new SynthMode[2];
        public EnableState EnableState;
        public SwitchState SwitchState;
        public ADC_Mode ADCMode;
        public bool ADCModeExtras;

        internal InstrumentStateDefinition Read( Core _Core ) {
            this.EnableState = new EnableState().Read( _Core );
            this.SwitchState = new SwitchState().Read( _Core );
            for (var i = 0; i < 2; i++) {
                this.SynthMode[i] = (SynthMode) _Core.ReadByte();
            }
            this.ADCMode = (ADC_Mode) _Core.ReadByte();
            this.ADCModeExtras = _Core.ReadBool();
            return this;
        }

        internal void Write( Core _Core ) {
            this.EnableState.Write( _Core );
            this.SwitchState.Write( _Core );
            for (var i = 0; i < 2; i++) {
                _Core.WriteByte( (byte) this.SynthMode[i] );
            }
            _Core.WriteByte( (byte) this.ADCMode );
            _Core.WriteBool( this.ADCModeExtras );
        }
    }

    /// <summary>
    /// The range bounds here are 32-bit kHz values rather than the 64-bit fields of Range; they are
    /// followed by the two filter bank switch flags and a SynthPower byte.
    /// </summary>
    public class FilterBankDefinition
    {
        public UInt32 RangeMin_kHz;
        public UInt32 RangeMax_kHz;
        public FilterBankSwitches SwitchState;
        public SynthPower Power;

        internal FilterBankDefinition Read( Core _Core ) {
            this.RangeMin_kHz = _Core.ReadUInt32();
            this.RangeMax_kHz = _Core.ReadUInt32();
            this.SwitchState = new FilterBankSwitches().Read( _Core );
            this.Power = (SynthPower) _Core.ReadByte();
            return this;
        }

        internal void Write( Core _Core ) {
            _Core.WriteUInt32( this.RangeMin_kHz );
            _Core.WriteUInt32( this.RangeMax_kHz );
            this.SwitchState.Write( _Core );
            _Core.WriteByte( (byte) this.Power );
        }
    }

    /// <summary>
    /// Three short ASCII strings in the order Core, State, Calibration, each sent as its characters
    /// followed by a zero byte.
    /// </summary>
    public class ConfigurationVersions
    {
        public string Core;
        public string State;
        public string Calibration;

        internal ConfigurationVersions Read( Core _Core ) {
            //Char array is null-terminated up to max 5 chars; 6th char is always null
            Byte[] _Core_Buffer = new Byte[6];
            int _Core_Index = 0;
            Byte _Core_InByte;
            // Reads until a zero byte arrives or six non-zero bytes have been taken; the
            // terminating zero is consumed but not stored. Example: bytes 'a','b','c',0 leave
            // _Core_Index at 3 and give "abc", and a leading zero gives an empty string after one
            // byte.
            while (_Core_Index < _Core_Buffer.Length && (_Core_InByte = _Core.ReadByte()) != 0) {
                _Core_Buffer[_Core_Index++] = _Core_InByte;
            }
            // An index of 6 means six non-zero bytes arrived with no terminator; those bytes are
            // already consumed and State and Calibration are not read, so the stream is left
            // partway through the record when the exception propagates.
            if (_Core_Index == _Core_Buffer.Length) {
                throw new Exception( "Received string length for Core exceeds maximum size of 5" );
            }
            // Only the first _Core_Index bytes are decoded, so the unused tail of the buffer never
            // enters the string.
            this.Core = System.Text.Encoding.ASCII.GetString( _Core_Buffer, 0, _Core_Index );
            //Char array is null-terminated up to max 5 chars; 6th char is always null
            Byte[] State_Buffer = new Byte[6];
            int State_Index = 0;
            Byte State_InByte;
            // Same scheme as for Core, with its own buffer and index; reading starts right after
            // Core's terminator.
            while (State_Index < State_Buffer.Length && (State_InByte = _Core.ReadByte()) != 0) {
                State_Buffer[State_Index++] = State_InByte;
            }
            if (State_Index == State_Buffer.Length) {
                throw new Exception( "Received string length for State exceeds maximum size of 5" );
            }
            this.State = System.Text.Encoding.ASCII.GetString( State_Buffer, 0, State_Index );
            //Char array is null-terminated up to max 5 chars; 6th char is always null
            Byte[] Calibration_Buffer = new Byte[6];
            int Calibration_Index = 0;
            Byte Calibration_InByte;
            // Same scheme again; Calibration starts right after State's terminator.
            while (Calibration_Index < Calibration_Buffer.Length && (Calibration_InByte = _Core.ReadByte()) != 0) {
                Calibration_Buffer[Calibration_Index++] = Calibration_InByte;
            }
            if (Calibration_Index == Calibration_Buffer.Length) {
                throw new Exception( "Received string length for Calibration exceeds maximum size of 5" );
            }
            this.Calibration = System.Text.Encoding.ASCII.GetString( Calibration_Buffer, 0, Calibration_Index );
            return this;
        }

        /// <summary>
        /// Each length check counts encoded bytes and runs just before that string is sent, so if
        /// State is too long, Core and its terminator have already been written when the exception
        /// is raised.
        /// </summary>
        internal void Write( Core _Core ) {
            //Char array is null-terminated up to max 5 chars; 6th char is always null
            Byte[] Core = System.Text.Encoding.ASCII.GetBytes( this.Core );
            // Example: "1.2.3" encodes to 5 bytes and passes, producing 5 writes plus the zero;
            // "1.2.34" is 6 bytes and throws before any of its bytes are sent.
            if (Core.Length > 5) {
                throw new Exception( $"Sent string length of {Core.Length} for Core exceeds maximum size of 5" );
            }
            // Core here is the local byte array declared above, which hides the string field of
            // the same name; the field is reached only through this.Core.
            for (var i = 0; i < Core.Length; i++) {
                _Core.WriteByte( Core[i] );
            }
            // The zero terminator is always written, so an empty string costs exactly one byte and
            // Read gets back an empty string.
            _Core.WriteByte( 0 );
            Byte[] State = System.Text.Encoding.ASCII.GetBytes(this.State);
            if (State.Length > 5) {
                throw new Exception( $"Sent string length of {State.Length} for State exceeds maximum size of 5" );
            }
            for (var i = 0; i < State.Length; i++) {
                _Core.WriteByte( State[i] );
            }
            _Core.WriteByte( 0 );
            Byte[] Calibration = System.Text.Encoding.ASCII.GetBytes(this.Calibration);
            if (Calibration.Length > 5) {
                throw new Exception( $"Sent string length of {Calibration.Length} for Calibration exceeds maximum size of 5" );
            }
            for (var i = 0; i < Calibration.Length; i++) {
                _Core.WriteByte( Calibration[i] );
            }
            _Core.WriteByte( 0 );
        }
    }

    /// <summary>
    /// A serial number string followed by a signed tick offset, a UInt32 period and a Single
    /// offset; the string uses the same zero-terminated ASCII scheme as ConfigurationVersions, with
    /// a 13-character limit.
    /// </summary>
    public class TransometerInfo
    {
        public string SerialNumber;
        public SByte ClockOffsetTicks;
        public UInt32 ClockOffsetPeriod_ms;
        public Single ReceiverOffset_kHz;

        internal TransometerInfo Read( Core _Core ) {
            //Char array is null-terminated up to max 13 chars; 14th char is always null
            Byte[] SerialNumber_Buffer = new Byte[14];
            int SerialNumber_Index = 0;
            Byte SerialNumber_InByte;
            // Stops on the first zero byte and consumes it; 14 non-zero bytes in a row fill the
            // buffer and trigger the exception below before any numeric field is read.
            while (SerialNumber_Index < SerialNumber_Buffer.Length && (SerialNumber_InByte = _Core.ReadByte()) != 0) {
                SerialNumber_Buffer[SerialNumber_Index++] = SerialNumber_InByte;
            }
            if (SerialNumber_Index == SerialNumber_Buffer.Length) {
                throw new Exception( "Received string length for SerialNumber exceeds maximum size of 13" );
            }
            this.SerialNumber = System.Text.Encoding.ASCII.GetString( SerialNumber_Buffer, 0, SerialNumber_Index );
            // The numeric fields follow straight after the string's terminator, so where they
            // start depends on the string's length: a 10-character serial means ClockOffsetTicks
            // is read after 11 ReadByte calls.
            this.ClockOffsetTicks = _Core.ReadSByte();
            this.ClockOffsetPeriod_ms = _Core.ReadUInt32();
            this.ReceiverOffset_kHz = _Core.ReadSingle();
            return this;
        }

        internal void Write( Core _Core ) {
            //Char array is null-terminated up to max 13 chars; 14th char is always null
            Byte[] SerialNumber = System.Text.Encoding.ASCII.GetBytes( this.SerialNumber );
            // 13 bytes is the most accepted, giving 14 written bytes with the terminator, which
            // matches the 14-byte buffer Read uses.
            if (SerialNumber.Length > 13) {
                throw new Exception( $"Sent string length of {SerialNumber.Length} for SerialNumber exceeds maximum size of 13" );
            }
            for (var i = 0; i < SerialNumber.Length; i++) {
                _Core.WriteByte( SerialNumber[i] );
            }
            _Core.WriteByte( 0 );
            _Core.WriteSByte( this.ClockOffsetTicks );
            _Core.WriteUInt32( this.ClockOffsetPeriod_ms );
            _Core.WriteSingle( this.ReceiverOffset_kHz );
        }
    }

    /// <summary>
    /// Five UInt32 values sent in declared order; RoundTrip is carried as given, not computed here
    /// from SendTicks and ReceiveTicks.
    /// </summary>
    public class ClockEventDataT
    {
        public UInt32 PiconetValue;
        public UInt32 EstClockValue;
        public UInt32 SendTicks;
        public UInt32 ReceiveTicks;
        public UInt32 RoundTrip;

        internal ClockEventDataT Read( Core _Core ) {
            this.PiconetValue = _Core.ReadUInt32();
            this.EstClockValue = _Core.ReadUInt32();
            this.SendTicks = _Core.ReadUInt32();
            this.ReceiveTicks = _Core.ReadUInt32();
            this.RoundTrip = _Core.ReadUInt32();
            return this;
        }

        internal void Write( Core _Core ) {
            _Core.WriteUInt32( this.PiconetValue );
            _Core.WriteUInt32( this.EstClockValue );
            _Core.WriteUInt32( this.SendTicks );
            _Core.WriteUInt32( this.ReceiveTicks );
            _Core.WriteUInt32( this.RoundTrip );
        }
    }

    /// <summary>
    /// Wire order: the InstrumentState byte, the AdcMode byte, the nested ADCParams (AverageFactor,
    /// DelaySamples), the RxLoInjectionSide byte, the Rx then Tx 64-bit frequencies, and the UInt32
    /// SyncTime.
    /// </summary>
    public class DebugData
    {
        public InstrumentState InstrumentState;
        public ADC_Mode AdcMode;
        public ADCParams AdcParams;
        public LOInjectionSide RxLoInjectionSide;
        public UInt64 RxFrequency_Hz;
        public UInt64 TxFrequency_Hz;
        public UInt32 SyncTime;

        internal DebugData Read( Core _Core ) {
            this.InstrumentState = (InstrumentState) _Core.ReadByte();
            this.AdcMode = (ADC_Mode) _Core.ReadByte();
            this.AdcParams = new ADCParams().Read( _Core );
            this.RxLoInjectionSide = (LOInjectionSide) _Core.ReadByte();
            this.RxFrequency_Hz = _Core.ReadUInt64();
            this.TxFrequency_Hz = _Core.ReadUInt64();
            this.SyncTime = _Core.ReadUInt32();
            return this;
        }

        /// <summary>
        /// AdcParams must be assigned before Write, because its Write is called directly.
        /// </summary>
        internal void Write( Core _Core ) {
            _Core.WriteByte( (byte) this.InstrumentState );
            _Core.WriteByte( (byte) this.AdcMode );
            this.AdcParams.Write( _Core );
            _Core.WriteByte( (byte) this.RxLoInjectionSide );
            _Core.WriteUInt64( this.RxFrequency_Hz );
            _Core.WriteUInt64( this.TxFrequency_Hz );
            _Core.WriteUInt32( this.SyncTime );
        }
    }
}
