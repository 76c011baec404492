/*
 * Carries a block of Bluetooth LE diagnostic counters and status words and maps it field by field
 * onto a Core stream. Read assigns each field from successive Core reads and returns the same
 * instance, so a caller can write new BtLeDiagnosticsData().Read(core) in one expression. Write
 * emits the same fields in identical order. The record has no length prefix or version check, so
 * the matching order of the two method bodies is what keeps them compatible: a field added,
 * removed or resized on one side only shifts every later value.
 */
namespace Gardezo.CaaCore.IwaProtoMan
{
    public class BtLeDiagnosticsData
    {
        /// <summary>
        /// The four version parts are separate 16-bit values; nothing here combines or compares
        /// them.
        /// </summary>
        public ushort VersionMajor;
        public ushort VersionMinor;
        public ushort VersionPatch;
        public ushort VersionBuild;
        public uint InitStatus;
        public ushort InitStep;
        public uint Status;
        public ushort ApiBytesWritten;
        public ushort ApiBytesRead;
        public ushort ApiFramingErrors;
        public ushort ApiOverrunErrors;
        public ushort SppTxHandle;
        public ushort SppRxHandle;
        public ushort TxErrors;
        public ushort RxErrors;
        /// <summary>
        /// Each counter is a 16-bit value, so it can hold at most 65535.
        /// </summary>
        public ushort TxQueueFullCount;
        public ushort RxQueueFullCount;
        public ushort TxMtuExceededCount;
        public ushort ConnectionClosedCount;
        public ushort ConnectionCount;
        public uint TxStatus;
        public ushort TxPackets;
        public ushort RxPackets;
        public ushort CrcErrors;
        public ushort Failures;

        /// <summary>
        /// Fields are packed with no padding between sizes: 4 version parts × 2 bytes + 4 for
        /// InitStatus + 2 for InitStep put Status at offset 14, and the record ends after Failures
        /// at 54 + 2 = 56 bytes.
        /// </summary>
        internal BtLeDiagnosticsData Read(Core _Core)
        {
            VersionMajor = _Core.ReadUInt16(); //4	2	0	0	
            VersionMinor = _Core.ReadUInt16(); //5	2	2	2	
            VersionPatch = _Core.ReadUInt16(); //6	2	4	4	
            VersionBuild = _Core.ReadUInt16(); //7	2	6	6	
            // InitStatus, Status and TxStatus are the only 32-bit fields; reading any of them as
            // 16-bit would pull every following field two bytes early.
            InitStatus = _Core.ReadUInt32(); //8	4	8	8	
            InitStep = _Core.ReadUInt16(); //9	2	12	C	
            Status = _Core.ReadUInt32(); //10	4	14	E	
            ApiBytesWritten = _Core.ReadUInt16(); //11	2	18	12	
            ApiBytesRead = _Core.ReadUInt16(); //12	2	20	14	
            ApiFramingErrors = _Core.ReadUInt16(); //13	2	22	16	
            ApiOverrunErrors = _Core.ReadUInt16(); //14	2	24	18	
            SppTxHandle = _Core.ReadUInt16(); //15	2	26	1A	
            SppRxHandle = _Core.ReadUInt16(); //16	2	28	1C	
            TxErrors = _Core.ReadUInt16(); //17	2	30	1E	
            RxErrors = _Core.ReadUInt16(); //18	2	32	20	
            TxQueueFullCount = _Core.ReadUInt16(); //19	2	34	22	
            RxQueueFullCount = _Core.ReadUInt16(); //20	2	36	24	
            TxMtuExceededCount = _Core.ReadUInt16(); //21	2	38	26	
            ConnectionClosedCount = _Core.ReadUInt16(); //22	2	40	28	
            ConnectionCount = _Core.ReadUInt16(); //23	2	42	2A	
            TxStatus = _Core.ReadUInt32(); //24	4	44	2C	
            TxPackets = _Core.ReadUInt16(); //25	2	48	30	
            RxPackets = _Core.ReadUInt16(); //26	2	50	32	
            CrcErrors = _Core.ReadUInt16(); //27	2	52	34	
            Failures = _Core.ReadUInt16(); //28	2	54	36	
            return this;
        }
        /// <summary>
        /// Write uses nothing but the fields, so a freshly constructed instance sends every value
        /// as zero.
        /// </summary>
        internal void Write(Core _Core)
        {
            _Core.WriteUInt16(VersionMajor); //4	2	0	0	
            _Core.WriteUInt16(VersionMinor); //5	2	2	2	
            _Core.WriteUInt16(VersionPatch); //6	2	4	4	
            _Core.WriteUInt16(VersionBuild); //7	2	6	6	
            _Core.WriteUInt32(InitStatus); //8	4	8	8	
            _Core.WriteUInt16(InitStep); //9	2	12	C	
            _Core.WriteUInt32(Status); //10	4	14	E	
            _Core.WriteUInt16(ApiBytesWritten); //11	2	18	12	
            _Core.WriteUInt16(ApiBytesRead); //12	2	20	14	
            _Core.WriteUInt16(ApiFramingErrors); //13	2	22	16	
            _Core.WriteUInt16(ApiOverrunErrors); //14	2	24	18	
            _Core.WriteUInt16(SppTxHandle); //15	2	26	1A	
            _Core.WriteUInt16(SppRxHandle); //16	2	28	1C	
            _Core.WriteUInt16(TxErrors); //17	2	30	1E	
            _Core.WriteUInt16(RxErrors); //18	2	32	20	
            _Core.WriteUInt16(TxQueueFullCount); //19	2	34	22	
            _Core.WriteUInt16(RxQueueFullCount); //20	2	36	24	
            _Core.WriteUInt16(TxMtuExceededCount); //21	2	38	26	
            _Core.WriteUInt16(ConnectionClosedCount); //22	2	40	28	
            _Core.WriteUInt16(ConnectionCount); //23	2	42	2A	
            _Core.WriteUInt32(TxStatus); //24	4	44	2C	
            _Core.WriteUInt16(TxPackets); //25	2	48	30	
            _Core.WriteUInt16(RxPackets); //26	2	50	32	
            _Core.WriteUInt16(CrcErrors); //27	2	52	34	
            _Core.WriteUInt16(Failures); //28	2	54	36	
        }
    }
}
