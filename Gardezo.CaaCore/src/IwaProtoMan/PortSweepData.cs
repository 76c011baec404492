/*
 * Carries one block of per-port sweep results with its frequency range, ADC mode, port and
 * injection details, timing, alarms and synchronisation state. It serialises them in a packed
 * 217-byte layout. The nested Range gives the Hz bounds, the 80 data words follow, and the
 * single-byte and 32-bit fields come after with no padding. The region fields are appended after
 * PollDataUpdated, so older fields keep their offsets.
 */
namespace Gardezo.CaaCore.IwaProtoMan
{
    public class PortSweepData
    {
        public uint SweepIteration;
        public Range DataRange_Hz;
        /// <summary>
        /// Data and InjectionSide are readonly arrays that Read overwrites in place, so any caller
        /// still holding a reference sees the new sweep values. DataRange_Hz is instead replaced
        /// with a new Range on each Read.
        /// </summary>
        public readonly ushort[] Data = new ushort[80];
        public ADC_Mode Mode;
        public byte NumberPorts;
        public readonly byte[] InjectionSide = new byte[10];
        public byte Length;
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
        public byte SweepDataQueueCount;
        public uint FirmwareWaitForData_ms;
        #endregion

        /// <summary>
        /// Read returns this so it can be chained from new PortSweepData(). It consumes exactly as
        /// many bytes as Write emits.
        /// </summary>
        internal PortSweepData Read(Core _Core)
        {
            SweepIteration = _Core.ReadUInt32(); //4	4	0	0	
            // The Range takes 20 bytes, so the data array starts at offset 24; 24 + 80 × 2 puts
            // Mode at 184.
            DataRange_Hz = new Range().Read(_Core); //5	20	4	4	_Core._Range_t 
            for (int i = 0; i < 80; i++)
            {
                // Each word is read as an unsigned 16-bit value; any other reading of it is left
                // to callers.
                Data[i] = _Core.ReadUInt16(); //6	160	24	18	signed/10
            }
            Mode = (ADC_Mode)_Core.ReadByte(); //7	1	184	B8	_Core._ADC_Mode_t 
            NumberPorts = _Core.ReadByte(); //8	1	185	B9	
            for (int i = 0; i < 10; i++)
            {
                InjectionSide[i] = _Core.ReadByte(); //9	10	186	BA	
            }
            // Length is stored as a plain byte; Read does not use it to limit how many Data
            // entries are filled, and all 80 are always read.
            Length = _Core.ReadByte(); //10	1	196	C4	
            Complete = _Core.ReadBool(); //11	1	197	C5	boolean
            SweepRangeIndex = _Core.ReadByte(); //12	1	198	C6	
            SweepDataStartTime_ms = _Core.ReadUInt32(); //13	4	199	C7	ms
            SweepDataDuration_ms = _Core.ReadUInt32(); //14	4	203	CB	ms
            Alarms = _Core.ReadByte(); //15	1	207	CF	bitfield
            PollDataUpdated = _Core.ReadBool(); //16	1	208	D0	boolean

            OutOfSync = _Core.ReadBool(); //17	1	209	D1	boolean
            State = (InstrumentState)_Core.ReadByte(); //18	1	210	D2	_Core._InstrumentState_t
            SwState = (SweepState)_Core.ReadByte(); //19	1	211	D3	_Core._SweepState_t
            SweepDataQueueCount = _Core.ReadByte(); //20	1	212	D4	
            // The final 32-bit field at offset 213 brings the record to 213 + 4 = 217 bytes.
            FirmwareWaitForData_ms = _Core.ReadUInt32(); //21	4	213	D5	ms
            //totalling 217 bytes
            
            return this;
        }
        /// <summary>
        /// DataRange_Hz must be non-null before Write, or it throws NullReferenceException. Both
        /// loops hard-code the array lengths 80 and 10.
        /// </summary>
        internal void Write(Core _Core)
        {
            _Core.WriteUInt32(SweepIteration); //4	4	0	0	
            DataRange_Hz.Write(_Core); //5	20	4	4	_Core._Range_t 
            for (int i = 0; i < 80; i++)
            {
                _Core.WriteUInt16(Data[i]); //6	160	24	18	signed/10
            }
            _Core.WriteByte((byte)Mode); //7	1	184	B8	_Core._ADC_Mode_t 
            _Core.WriteByte(NumberPorts); //8	1	185	B9	
            for (int i = 0; i < 10; i++)
            {
                _Core.WriteByte(InjectionSide[i]); //9	10	186	BA	
            }
            _Core.WriteByte(Length); //10	1	196	C4	
            _Core.WriteBool(Complete); //11	1	197	C5	boolean
            _Core.WriteByte(SweepRangeIndex); //12	1	198	C6	
            _Core.WriteUInt32(SweepDataStartTime_ms); //13	4	199	C7	ms
            _Core.WriteUInt32(SweepDataDuration_ms); //14	4	203	CB	ms
            _Core.WriteByte(Alarms); //15	1	207	CF	bitfield
            _Core.WriteBool(PollDataUpdated); //16	1	208	D0	boolean

            _Core.WriteBool(OutOfSync); //17	1	209	D1	boolean
            _Core.WriteByte((byte)State); //18	1	210	D2	_Core._InstrumentState_t
            _Core.WriteByte((byte)SwState); //19	1	211	D3	_Core._SweepState_t
            _Core.WriteByte(SweepDataQueueCount); //20	1	212	D4	
            _Core.WriteUInt32(FirmwareWaitForData_ms); //21	4	213	D5	ms
            //totalling 217 bytes
        }
    }
}
