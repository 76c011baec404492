/*
 * Holds the iQA protocol's records as mutable classes. Each Read fills the record from a Core
 * message and returns the same instance, so a caller can write new FETInfo().Read(core). The read
 * order, not the declaration order, is the wire layout: SweepInfo declares its arrays first but
 * reads Ready and CacheNumber before them. SweepPoint is the only record with a Write, and it
 * emits fields in the order its Read consumes them. The fixed-size arrays are allocated once, and
 * their elements are overwritten on each read.
 */
namespace ProtoMan.IQA_4 {
	// The structures of the iQA protocol, read from and written to a Core message in field order.

	public class SweepPoint {
		/// <summary>
		/// The three frequencies come first on the wire, in index order.
		/// </summary>
		public readonly ulong[] Frequency = new ulong[3];
		public uint SettleTime;
		public uint Timeout;
		public ushort Averaging;
		public bool PowerCheck;
		internal SweepPoint Read(Core core) {
			for (int i = 0; i < Frequency.Length; i++) {
				Frequency[i] = core.ReadUInt64();
			}
			SettleTime = core.ReadUInt32();
			Timeout = core.ReadUInt32();
			Averaging = core.ReadUInt16();
			PowerCheck = core.ReadBool();
			return this;
		}
		/// <summary>
		/// Mirrors Read field for field, so a point that is written and then read back keeps its
		/// values.
		/// </summary>
		internal void Write(Core core) {
			for (int i = 0; i < Frequency.Length; i++) {
				core.WriteUInt64(Frequency[i]);
			}
			core.WriteUInt32(SettleTime);
			core.WriteUInt32(Timeout);
			core.WriteUInt16(Averaging);
			core.WriteBool(PowerCheck);
		}
	}

	public class SweepInfo {
		public readonly TxState[] TxState = new TxState[2];
		public readonly ushort[] TxRawPower = new ushort[2];
		public readonly ushort[] TxAttValue = new ushort[2];
		public readonly ulong[] Frequency = new ulong[3];
		public bool Ready;
		public byte CacheNumber;
		public uint PointTime;
		public uint RxRawPowerSum;
		public ushort RxRawPowerCount;
		public ushort RxAttValue;
		internal SweepInfo Read(Core core) {
			// The wire order is Ready, CacheNumber, PointTime, then two Tx states, two Tx raw
			// powers, two Tx attenuator values, three frequencies, and last the three Rx fields.
			Ready = core.ReadBool();
			CacheNumber = core.ReadByte();
			PointTime = core.ReadUInt32();
			// These loops use the literal bounds 2 and 3 rather than the array lengths. If an
			// array's size changes, its loop bound must change with it.
			for (int i = 0; i < 2; i++) {
				// The byte is cast to TxState with no range check, so an unlisted byte gives an
				// unnamed enum value.
				TxState[i] = (TxState)core.ReadByte();
			}
			for (int i = 0; i < 2; i++) {
				TxRawPower[i] = core.ReadUInt16();
			}
			for (int i = 0; i < 2; i++) {
				TxAttValue[i] = core.ReadUInt16();
			}
			for (int i = 0; i < 3; i++) {
				Frequency[i] = core.ReadUInt64();
			}
			RxRawPowerSum = core.ReadUInt32();
			RxRawPowerCount = core.ReadUInt16();
			RxAttValue = core.ReadUInt16();
			return this;
		}
	}

	public class Info {
		public bool Ready;
		public ushort VoltPIC;
		public ushort Volt10MHzDetect;
		public ushort Voltage5VA;
		public ushort Voltage26VA;
		public byte CacheNumber;
		public uint CachePeriod;
		public uint PollInterval;
		public ushort Alarms;
		internal Info Read(Core core) {
			Ready = core.ReadBool();
			VoltPIC = core.ReadUInt16();
			Volt10MHzDetect = core.ReadUInt16();
			Voltage5VA = core.ReadUInt16();
			Voltage26VA = core.ReadUInt16();
			CacheNumber = core.ReadByte();
			CachePeriod = core.ReadUInt32();
			PollInterval = core.ReadUInt32();
			Alarms = core.ReadUInt16();
			return this;
		}
	}

	public class FETInfo {
		public ushort Vgs;
		public ushort Ids1;
		public ushort Ids2;
		internal FETInfo Read(Core core) {
			Vgs = core.ReadUInt16();
			Ids1 = core.ReadUInt16();
			Ids2 = core.ReadUInt16();
			return this;
		}
	}

	public class TxInfo {
		public readonly sbyte[] Temperature = new sbyte[2];
		/// <summary>
		/// Each of the five slots gets a freshly read FETInfo on every Read.
		/// </summary>
		public readonly FETInfo[] FET = new FETInfo[5];
		public TxState State;
		public ushort RawPower;
		public uint Alarms;
		public ushort AttValue;
		public ushort AttFeedback;
		public ushort PreAmpLevel;
		public ushort PreAmp1Bias;
		public ushort PreAmp2Bias;
		internal TxInfo Read(Core core) {
			// The layout is a state byte, raw power, two signed temperatures and five FET blocks
			// of three values each. Alarms and the attenuator and pre-amp values follow.
			State = (TxState)core.ReadByte();
			RawPower = core.ReadUInt16();
			for (int i = 0; i < Temperature.Length; i++) {
				// Read as signed bytes, so negative temperatures come through.
				Temperature[i] = core.ReadSByte();
			}
			for (int i = 0; i < FET.Length; i++) {
				FET[i] = new FETInfo().Read(core);
			}
			Alarms = core.ReadUInt32();
			AttValue = core.ReadUInt16();
			AttFeedback = core.ReadUInt16();
			PreAmpLevel = core.ReadUInt16();
			PreAmp1Bias = core.ReadUInt16();
			PreAmp2Bias = core.ReadUInt16();
			return this;
		}
	}

	public class SynthInfo {
		public ulong Frequency;
		public uint FreqStep;
		public ushort BufferBiasVoltage;
		public ushort OutputLevelVoltage;
		public ushort VCOControlVoltage;
		public ushort LockDetectVoltage;
		internal SynthInfo Read(Core core) {
			Frequency = core.ReadUInt64();
			FreqStep = core.ReadUInt32();
			BufferBiasVoltage = core.ReadUInt16();
			OutputLevelVoltage = core.ReadUInt16();
			VCOControlVoltage = core.ReadUInt16();
			LockDetectVoltage = core.ReadUInt16();
			return this;
		}
	}

	public class RxInfo {
		public ushort RawPower;
		public ushort AttValue;
		public ushort Amp1ABias;
		public ushort Amp1BBias;
		public ushort Amp2ABias;
		public ushort Amp2BBias;
		internal RxInfo Read(Core core) {
			// Raw power and the attenuator value come first, then the four amplifier biases in 1A,
			// 1B, 2A, 2B order.
			RawPower = core.ReadUInt16();
			AttValue = core.ReadUInt16();
			Amp1ABias = core.ReadUInt16();
			Amp1BBias = core.ReadUInt16();
			Amp2ABias = core.ReadUInt16();
			Amp2BBias = core.ReadUInt16();
			return this;
		}
	}
}
