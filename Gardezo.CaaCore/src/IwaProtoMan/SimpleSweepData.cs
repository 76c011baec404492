/*
 * Carries a condensed sweep result: the same header and trailer as PortSweepData, but with a
 * single 16-bit Peak in place of the 80-word data array and a single injection-side byte in place
 * of ten. It serialises everything in a packed 52-byte layout through the same Core calls. The
 * fields after PollDataUpdated follow the same append-only layout as in PortSweepData.
 */
namespace Gardezo.CaaCore.IwaProtoMan
{
    public class SimpleSweepData
    {
        public uint SweepIteration;
        public Range DataRange_Hz;
        public ushort Peak;
        public ADC_Mode Mode;
        public byte NumberPorts;
        public byte InjectionSide;
        public bool Complete;
        public byte SweepRangeIndex;
        public uint SweepDataStartTime_ms;
        public uint SweepDataDuration_ms;
        public byte Alarms;
        public bool PollDataUpdated;

        #region Sweep Synchronization - growing protocol file in increments of 4 and adding elements to the end of the class/struct definition
        public bool OutOfSync;
        public InstrumentState State;
        public SweepState SwState;
        public uint SweepDataPointsCount;
        public uint FirmwareWaitForData_ms;
        #endregion

        internal SimpleSweepData Read(Core _Core)
        {
            SweepIteration = _Core.ReadUInt32(); //4	4	0	0	
            DataRange_Hz = new Range().Read(_Core); //5	20	4	4	_Core._Range_t 
            // Peak follows the 20-byte Range at offset 24 and is read as an unsigned 16-bit value,
            // like one entry of PortSweepData.Data.
            Peak = _Core.ReadUInt16(); //6	2	24	18	signed/10
            Mode = (ADC_Mode)_Core.ReadByte(); //7	1	26	1A	_Core._ADC_Mode_t 
            NumberPorts = _Core.ReadByte(); //8	1	27	1B	
            // This one byte takes the place of PortSweepData's ten-byte InjectionSide array, so
            // the later fields sit at different offsets from that type.
            InjectionSide = _Core.ReadByte(); //9	1	28	1C	
            Complete = _Core.ReadBool(); //10	1	29	1D	boolean
            SweepRangeIndex = _Core.ReadByte(); //11	1	30	1E	
            // The 32-bit timing fields start at the odd offsets 31 and 35, since no padding is
            // inserted after the single-byte fields.
            SweepDataStartTime_ms = _Core.ReadUInt32(); //12	4	31	1F	ms
            SweepDataDuration_ms = _Core.ReadUInt32(); //13	4	35	23	ms
            Alarms = _Core.ReadByte(); //14	1	39	27	bitfield
            PollDataUpdated = _Core.ReadBool(); //15	1	40	28	boolean

            OutOfSync = _Core.ReadBool(); //16	1	41	29	boolean
            State = (InstrumentState)_Core.ReadByte(); //17	1	42	2A	_Core._InstrumentState_t
            SwState = (SweepState)_Core.ReadByte(); //18	1	43	2B	_Core._SweepState_t
            // This count is a full 32-bit value where PortSweepData has a one-byte
            // SweepDataQueueCount. With the closing 32-bit wait time at 48, the record ends at 52
            // bytes.
            SweepDataPointsCount = _Core.ReadUInt32(); //19	4	44	2C	
            FirmwareWaitForData_ms = _Core.ReadUInt32(); //20	4	48	30	ms
            //totalling 52 bytes

            return this;
        }
        /// <summary>
        /// DataRange_Hz must be non-null before Write; Read sets it to a new Range.
        /// </summary>
        internal void Write(Core _Core)
        {
            _Core.WriteUInt32(SweepIteration); //4	4	0	0	
            DataRange_Hz.Write(_Core); //5	20	4	4	_Core._Range_t 
            _Core.WriteUInt16(Peak); //6	2	24	18	signed/10
            _Core.WriteByte((byte)Mode); //7	1	26	1A	_Core._ADC_Mode_t 
            _Core.WriteByte(NumberPorts); //8	1	27	1B	
            _Core.WriteByte(InjectionSide); //9	1	28	1C	
            _Core.WriteBool(Complete); //10	1	29	1D	boolean
            _Core.WriteByte(SweepRangeIndex); //11	1	30	1E	
            _Core.WriteUInt32(SweepDataStartTime_ms); //12	4	31	1F	ms
            _Core.WriteUInt32(SweepDataDuration_ms); //13	4	35	23	ms
            _Core.WriteByte(Alarms); //14	1	39	27	bitfield
            _Core.WriteBool(PollDataUpdated); //15	1	40	28	boolean

            _Core.WriteBool(OutOfSync); //16	1	41	29	boolean
            _Core.WriteByte((byte)State); //17	1	42	2A	_Core._InstrumentState_t
            _Core.WriteByte((byte)SwState); //18	1	43	2B	_Core._SweepState_t
            _Core.WriteUInt32(SweepDataPointsCount); //19	4	44	2C	
            _Core.WriteUInt32(FirmwareWaitForData_ms); //20	4	48	30	ms
            //totalling 52 bytes

        }
    }
}
