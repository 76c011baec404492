/*
 * Defines the message ids, byte-valued settings and reply structures of the RTF unit protocol,
 * each structure reading or writing its fields through a Core in a fixed order. A Read method
 * fills the current instance and returns it, so a reply can be parsed as new Info().Read(core).
 * Nested structures are read within the same sequence; RxInfo, for example, reads its accumulators
 * and then its switch state. ProtomanException carries one ExceptionType.
 */
namespace Gardezo.RtfCore.Protoman.Rtf
{
    /// <summary>
    /// Message ids; a reply carries the id of its request, or Status with an error code.
    /// </summary>
    public enum Message : byte
    {
        /// <summary>
        /// Id 0 in a reply reports an error instead of answering a request.
        /// </summary>
        Status = 0,
        IssueReset = 1,
        ClearAlarms = 2,
        GetBuildStandard = 3,
        GetCalData = 4,
        GetCalDataSize = 5,
        GetData = 6,
        GetPartNumber = 7,
        GetRfIndicator = 8,
        GetSerialNumber = 9,
        GetSwitchState = 10,
        Poll = 11,
        RxPoll = 12,
        SendData = 13,
        SetBuildStandard = 14,
        SetCalData = 15,
        SetFrequency = 16,
        SetSynthMode = 17,
        SetNumberSamples = 18,
        SetOutputPower = 19,
        SetPartNumber = 20,
        SetRfIndicator = 21,
        SetSerialNumber = 22,
        SetSweepPoint = 23,
        SetSwitchState = 24,
        SynthPoll = 25
    }

    /// <summary>
    /// The byte sent for each power setting, 0 to 3.
    /// </summary>
    public enum OutputPower : byte
    {
        Neg4 = 0x00,
        Neg1 = 0x01,
        Pos2 = 0x02,
        Pos5 = 0x03
    }

    /// <summary>
    /// Synth selector byte, matching Synth.Type: LO = 0, RL = 1.
    /// </summary>
    public enum Synth : byte
    {
        Rx = 0x00,
        RL = 0x01
    }

    public enum SynthMode : byte
    {
        Off = 0x00,
        RfDisabled = 0x01,
        RfEnabled = 0x02
    }

    /// <summary>
    /// Reply of Poll (message 11).
    /// </summary>
    public class Info
    {
        public bool Ready;
        public ushort Voltage12V;
        public uint PollInterval;
        public byte Alarms;
        public byte Resets;
        /// <summary>
        /// Tenths of a degree.
        /// </summary>
        public short Temp;

        /// <summary>
        /// Fields are read in wire order, so reordering these lines breaks parsing.
        /// </summary>
        internal Info Read(Core core)
        {
            Ready = core.ReadBool();
            Voltage12V = core.ReadUInt16();
            PollInterval = core.ReadUInt32();
            Alarms = core.ReadByte();
            Resets = core.ReadByte();
            // For example, 253 means 25.3 degrees; readings below zero are negative shorts.
            Temp = core.ReadInt16();
            return this;
        }
    }

    /// <summary>
    /// A receiver reading summed over Samples samples.
    /// </summary>
    public class Accumulator
    {
        public int Value;
        public ushort Samples;

        internal Accumulator Read(Core core)
        {
            // The reading per sample is Value / Samples, so 1200 over 4 gives 300; a Samples of 0
            // has to be checked before dividing.
            Value = core.ReadInt32();
            Samples = core.ReadUInt16();
            return this;
        }
    }

    /// <summary>
    /// Reply of RxPoll (message 12).
    /// </summary>
    public class RxInfo
    {
        /// <summary>
        /// These are created up front because Read fills them in place instead of replacing them.
        /// </summary>
        public Accumulator RssiPrimary = new Accumulator();
        public Accumulator RssiReference = new Accumulator();
        public Accumulator Vphase = new Accumulator();
        public ushort MinPhase;
        public ushort MaxPhase;
        public bool Ready;
        public SwitchState State = new SwitchState();

        /// <summary>
        /// The wire order is the three accumulators, the two phase limits, the ready flag and then
        /// the switch bits.
        /// </summary>
        internal RxInfo Read(Core core)
        {
            RssiPrimary.Read(core);
            RssiReference.Read(core);
            Vphase.Read(core);
            MinPhase = core.ReadUInt16();
            MaxPhase = core.ReadUInt16();
            Ready = core.ReadBool();
            State.Read(core);
            return this;
        }
    }

    /// <summary>
    /// Reply of SynthPoll (message 25).
    /// </summary>
    public class SynthInfo
    {
        public bool Lock;
        public SynthMode Mode;
        public OutputPower Power;

        internal SynthInfo Read(Core core)
        {
            Lock = core.ReadBool();
            // The byte is cast without a check, so a value outside SynthMode is kept as an unnamed
            // enum value.
            Mode = (SynthMode)core.ReadByte();
            Power = (OutputPower)core.ReadByte();
            return this;
        }
    }

    /// <summary>
    /// The ten switch paths, one bit each, Switch1 in bit 0.
    /// </summary>
    public class SwitchState
    {
        public bool Switch1;
        public bool Switch2;
        public bool Switch3a;
        public bool Switch3b;
        public bool Switch4;
        public bool Switch5;
        public bool Switch6;
        public bool Switch7;
        public bool SwitchRL;
        public bool SwitchRLBias;

        internal SwitchState Read(Core core)
        {
            // For example, 0x105 sets Switch1, Switch3a and SwitchRL; bits 10 to 15 are ignored.
            ushort bits = core.ReadUInt16();
            Switch1 = (bits & 0x001) != 0;
            Switch2 = (bits & 0x002) != 0;
            Switch3a = (bits & 0x004) != 0;
            Switch3b = (bits & 0x008) != 0;
            Switch4 = (bits & 0x010) != 0;
            Switch5 = (bits & 0x020) != 0;
            Switch6 = (bits & 0x040) != 0;
            Switch7 = (bits & 0x080) != 0;
            SwitchRL = (bits & 0x100) != 0;
            SwitchRLBias = (bits & 0x200) != 0;
            return this;
        }

        internal void Write(Core core)
        {
            // Builds the same mask that Read decodes and leaves bits 10 to 15 clear, so a state
            // read and then written back is unchanged.
            ushort bits = 0;
            if (Switch1) bits |= 0x001;
            if (Switch2) bits |= 0x002;
            if (Switch3a) bits |= 0x004;
            if (Switch3b) bits |= 0x008;
            if (Switch4) bits |= 0x010;
            if (Switch5) bits |= 0x020;
            if (Switch6) bits |= 0x040;
            if (Switch7) bits |= 0x080;
            if (SwitchRL) bits |= 0x100;
            if (SwitchRLBias) bits |= 0x200;
            core.WriteUInt16(bits);
        }
    }

    public class DateTimeT
    {
        public ushort Year;
        public byte Month;
        public byte Day;
        public byte Hour;
        public byte Minute;
        public byte Second;

        internal DateTimeT Read(Core core)
        {
            // Values are stored as received, with no check that the date is valid.
            Year = core.ReadUInt16();
            Month = core.ReadByte();
            Day = core.ReadByte();
            Hour = core.ReadByte();
            Minute = core.ReadByte();
            Second = core.ReadByte();
            return this;
        }

        internal void Write(Core core)
        {
            core.WriteUInt16(Year);
            core.WriteByte(Month);
            core.WriteByte(Day);
            core.WriteByte(Hour);
            core.WriteByte(Minute);
            core.WriteByte(Second);
        }
    }

    /// <summary>
    /// Header of the calibration file stored on the unit; Size 0 marks no calibration.
    /// </summary>
    public class CalData
    {
        public uint Size;
        public DateTimeT Date = new DateTimeT();

        internal CalData Read(Core core)
        {
            Size = core.ReadUInt32();
            // Date is replaced by a new object rather than filled in place, so a reference to the
            // old Date taken before Read keeps its old values.
            Date = new DateTimeT().Read(core);
            return this;
        }

        internal void Write(Core core)
        {
            core.WriteUInt32(Size);
            Date.Write(core);
        }
    }

    /// <summary>
    /// One block of the calibration file at Offset; EndBlock marks the last one.
    /// </summary>
    public class FileData
    {
        /// <summary>
        /// Read and Write both move exactly Data.Length bytes, so replacing Data with an array of
        /// another length changes how many bytes a block reads or writes.
        /// </summary>
        public const int BLOCK_SIZE = 128;

        public uint Offset;
        public bool EndBlock;
        public byte[] Data = new byte[BLOCK_SIZE];

        /// <summary>
        /// Reads into the existing Data array and overwrites it.
        /// </summary>
        internal FileData Read(Core core)
        {
            Offset = core.ReadUInt32();
            EndBlock = core.ReadBool();
            for (int i = 0; i < Data.Length; i++)
            {
                Data[i] = core.ReadByte();
            }
            return this;
        }

        internal void Write(Core core)
        {
            // The field order mirrors Read, so a block written and then read back is unchanged.
            core.WriteUInt32(Offset);
            core.WriteBool(EndBlock);
            for (int i = 0; i < Data.Length; i++)
            {
                core.WriteByte(Data[i]);
            }
        }
    }

    /// <summary>
    /// Error code byte that the unit sends in a reply with id 0.
    /// </summary>
    public class ProtomanException : System.Exception
    {
        /// <summary>
        /// Members are numbered 0 to 7 in declared order, so inserting or reordering members
        /// changes each value.
        /// </summary>
        public enum ExceptionType
        {
            ArgumentOutOfRange,
            InvalidArgument,
            InvalidEnumValue,
            InvalidOperation,
            MemoryAccessFailed,
            OperationFailed,
            OperationTimedOut,
            SizeExceeded
        }

        public ProtomanException(ExceptionType type) : base(string.Format("ProtomanException of type {0} was thrown.", type))
        {
            Type = type;
        }

        /// <summary>
        /// Set only by the constructor.
        /// </summary>
        public ExceptionType Type { get; private set; }
    }
}
