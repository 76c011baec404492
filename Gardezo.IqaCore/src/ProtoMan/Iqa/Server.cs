/*
 * Implements the device side of a request/reply protocol carried over a Protoman stream. Accept
 * wraps the supplied stream in a Link and a Core, attaches handlers and starts the connection.
 * Each incoming message is dispatched by its one-byte id in _Core_MessageReceived: its arguments
 * are decoded on the receiving thread, then the matching abstract handler runs on a thread-pool
 * thread. A subclass implements those handlers and answers by calling the protected ...Return
 * method, which frames a reply under the request's own id, or ProtomanException, which uses id 0.
 * The record classes below move fixed-layout data through Core, with Read and Write sharing one
 * field order.
 */
#pragma warning disable 1591

using System;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Xml.Serialization;
using Gardezo.Pdp;
using Gardezo.Platform;
using Gardezo.Platform.Protoman;

namespace Gardezo.IqaCore.ProtoMan.Iqa
{
	//
	// ProtoMan Iqa Exception
	//
	
	public class ProtomanException : Exception
	{
		//
		// Constructor
		//
		
		public ProtomanException (ExceptionType type) : base(string.Format("ProtomanException of type {0} was thrown.", type))
		{
			// The base message embeds the enum name, so SizeExceeded gives "ProtomanException of
			// type SizeExceeded was thrown."; the value itself stays available through Type.
			m_type = type;
		}
		
		//
		// Properties
		//
		
		private ExceptionType m_type;
		public ExceptionType Type
		{
			get { return m_type; }
		}
		
		//
		// Methods
		//
		
		public override String ToString ()
		{
			// Joins only the message and the stack trace with a newline, so the output carries no
			// exception class name or inner exception text.
			return Message + "\n" + StackTrace;
		}
		
		//
		// Nested Types
		//
		
		public enum ExceptionType
		{
			/// <summary>
			/// The ordinal of each member is its wire value, because Server.ProtomanException casts
			/// the type to a byte: ArgumentOutOfRange is 0 and SizeExceeded is 7, so inserting or
			/// reordering members changes what the peer receives.
			/// </summary>
			ArgumentOutOfRange,
			InvalidArgument,
			InvalidEnumValue,
			InvalidOperation,
			MemoryAccessFailed,
			OperationFailed,
			OperationTimedOut,
			SizeExceeded,
		}
	}
	
	//
	// Server Class
	//

	public abstract class Server
	{
		//
		// Constructor
		//
		
		public Server(Gardezo.Platform.Protoman.Stream stream, bool debug, ILogger logger)
		{
			_Stream = stream;
			_Debug = debug;
            // A null logger keeps the default Logger created by the field initializer, so _Logger
            // is never null here.
            if (logger != null)
            {
             _Logger = logger;
            }
		}

		//
		// Properties
		//
		
		private Core _Core;
		private Gardezo.Platform.Protoman.Stream _Stream;
        private bool _Debug;
		public readonly VersionInfo VersionInfo = new VersionInfo("2;IQA;4;" + Assembly.GetExecutingAssembly().GetName().Version.ToString());
		/// <summary>
		/// Raised with the Core's own ClosedEventArgs, forwarded by _Core_Closed.
		/// </summary>
		public event EventHandler<ClosedEventArgs> Closed;
		private ILogger _Logger = new Logger((System.IO.StreamWriter)null, true);
		

		//
		// Methods
		//
		
		public void Accept()
		{
            // Accept must run before IsOpen, Close or any ...Return method, because _Core stays
            // null until this point.
            if (_Stream == null)
            {
                throw new ConnectionException("No communications layer provided");
            }

			// The Link receives the logger only when debug was set, and null otherwise.
			_Core = new Core(new Link(_Stream, 0, (_Debug == true) ? _Logger : null));	
			// Both handlers are attached before Core.Accept, so they are already in place when the
			// connection starts.
			_Core.MessageReceived += _Core_MessageReceived;
			_Core.Closed += _Core_Closed;
			_Core.Accept(VersionInfo);
		}
		
        public bool IsOpen()
        {
            return _Core.IsOpen();
        }

        /// <summary>
        /// This Server raises its own Closed event only when Core raises Closed, not directly from
        /// this call.
        /// </summary>
        public void Close()
        {
            _Core.Close();
        }

		//
		// Received Messages
		//
		
		protected abstract void Poll();
		/// <summary>
		/// Each handler is invoked on a thread-pool thread after its arguments were fully decoded,
		/// so several may run at once. A handler replies through its ...Return counterpart or
		/// ProtomanException. Here pnum holds at most 16 ASCII characters.
		/// </summary>
		protected abstract void SetPartNumber(string pnum);
		protected abstract void GetPartNumber();
		protected abstract void SetBeeper(bool on, ushort interval);
		protected abstract void ClearAlarms();
		protected abstract void Shutdown();
		/// <summary>
		/// Tx and Synth arguments are cast straight from a received byte, so a value may lie
		/// outside the named enum members.
		/// </summary>
		protected abstract void TxPoll (Tx device);
		protected abstract void HPAEnable (Tx device, bool on);
		/// <summary>
		/// factor holds between 0 and 5 values, since the count byte read for id 11 is checked
		/// against 5.
		/// </summary>
		protected abstract void SetFETBiasFactor (Tx device, float[] factor);
		protected abstract void GetFETBiasFactor (Tx device);
		protected abstract void SetToneSwitchState (Tx device, bool on);
		protected abstract void SetAttenuatorValue (Tx device, ushort value);
		protected abstract void SynthPoll (Synth device);
		protected abstract void SetFrequency (Synth device, ulong freq);
		protected abstract void SetFrequencyStep (Synth device, uint fstep);
		protected abstract void SynthEnable (Synth device, bool on);
		protected abstract void GetSynthRegVal (Synth device, byte reg);
		protected abstract void RxPoll ();
		protected abstract void SetReceiverAttenuation (byte att);
		protected abstract void SetReceiverBand (bool high);
		protected abstract void SetSweepPoint (SweepPoint point);
		protected abstract void StopSweep ();
		protected abstract void SweepPoll ();
		protected abstract void Switch10MHz (bool on);
		protected abstract void IssueReset();
		
		//
		// Sent Messages
		//
		
		protected void PollReturn(Info retVal)
		{
			// Each reply id equals the id of the request it answers, so Poll, received as 7, is
			// answered with 7. Info.Write then appends the record's fields in their fixed order.
			_Core.WriteMessageBegin(7);
			retVal.Write(_Core);
			_Core.WriteMessageEnd();
			return;
		}
		
		/// <summary>
		/// A reply without a result only frames an empty message under the request's id.
		/// </summary>
		protected void SetPartNumberReturn()
		{
			_Core.WriteMessageBegin(14);
			_Core.WriteMessageEnd();
			return;
		}
		
		protected void GetPartNumberReturn(string retVal)
		{
			_Core.WriteMessageBegin(4);
			// The part number goes out as at most 16 ASCII bytes plus a zero terminator, the same
			// format the id-14 case accepts, so a 16-character string takes 17 bytes.
			// Encoding.ASCII turns non-ASCII characters into '?'.
			byte[] stringBytes = System.Text.Encoding.ASCII.GetBytes(retVal);
			if (stringBytes.Length > 16)
			{
				throw new Exception(string.Format("Sent string length of {0} for retVal exceeds maximum size of 16", stringBytes.Length));
			}
			for(int j = 0; j < stringBytes.Length; j++)
			{
				_Core.WriteByte(stringBytes[j]);
			}
			_Core.WriteByte(0);
			_Core.WriteMessageEnd();
			return;
		}
		
		protected void SetBeeperReturn()
		{
			_Core.WriteMessageBegin(10);
			_Core.WriteMessageEnd();
			return;
		}
		
		protected void ClearAlarmsReturn()
		{
			_Core.WriteMessageBegin(2);
			_Core.WriteMessageEnd();
			return;
		}
		
		protected void ShutdownReturn()
		{
			_Core.WriteMessageBegin(19);
			_Core.WriteMessageEnd();
			return;
		}
		
		protected void TxPollReturn(TxInfo retVal)
		{
			_Core.WriteMessageBegin(25);
			retVal.Write(_Core);
			_Core.WriteMessageEnd();
			return;
		}
		
		protected void HPAEnableReturn()
		{
			_Core.WriteMessageBegin(6);
			_Core.WriteMessageEnd();
			return;
		}
		
		protected void SetFETBiasFactorReturn()
		{
			_Core.WriteMessageBegin(11);
			_Core.WriteMessageEnd();
			return;
		}
		
		protected void GetFETBiasFactorReturn(float[] retVal)
		{
			// The array is sent as a count byte followed by that many singles, the layout the
			// id-11 case reads for factor. Three values give count byte 3 and then three singles.
			_Core.WriteMessageBegin(3);
			if (retVal.Length > 5)
			{
				throw new Exception(string.Format("Sent array length of {0} for retVal exceeds maximum size of 5", retVal.Length));
			}
			_Core.WriteByte((byte)retVal.Length);
			for (int j = 0; j < retVal.Length; j++)
			{
				_Core.WriteSingle(retVal[j]);
			}
			_Core.WriteMessageEnd();
			return;
		}
		
		protected void SetToneSwitchStateReturn()
		{
			_Core.WriteMessageBegin(18);
			_Core.WriteMessageEnd();
			return;
		}
		
		protected void SetAttenuatorValueReturn()
		{
			_Core.WriteMessageBegin(9);
			_Core.WriteMessageEnd();
			return;
		}
		
		protected void SynthPollReturn(SynthInfo retVal)
		{
			_Core.WriteMessageBegin(24);
			retVal.Write(_Core);
			_Core.WriteMessageEnd();
			return;
		}
		
		protected void SetFrequencyReturn()
		{
			_Core.WriteMessageBegin(12);
			_Core.WriteMessageEnd();
			return;
		}
		
		protected void SetFrequencyStepReturn()
		{
			_Core.WriteMessageBegin(13);
			_Core.WriteMessageEnd();
			return;
		}
		
		protected void SynthEnableReturn()
		{
			_Core.WriteMessageBegin(23);
			_Core.WriteMessageEnd();
			return;
		}
		
		protected void GetSynthRegValReturn(uint retVal)
		{
			// The register value is sent as a single unsigned 32-bit field.
			_Core.WriteMessageBegin(5);
			_Core.WriteUInt32(retVal);
			_Core.WriteMessageEnd();
			return;
		}
		
		protected void RxPollReturn(RxInfo retVal)
		{
			_Core.WriteMessageBegin(8);
			retVal.Write(_Core);
			_Core.WriteMessageEnd();
			return;
		}
		
		protected void SetReceiverAttenuationReturn()
		{
			_Core.WriteMessageBegin(15);
			_Core.WriteMessageEnd();
			return;
		}
		
		protected void SetReceiverBandReturn()
		{
			_Core.WriteMessageBegin(16);
			_Core.WriteMessageEnd();
			return;
		}
		
		protected void SetSweepPointReturn()
		{
			_Core.WriteMessageBegin(17);
			_Core.WriteMessageEnd();
			return;
		}
		
		protected void StopSweepReturn()
		{
			_Core.WriteMessageBegin(20);
			_Core.WriteMessageEnd();
			return;
		}
		
		protected void SweepPollReturn(SweepInfo retVal)
		{
			_Core.WriteMessageBegin(21);
			retVal.Write(_Core);
			_Core.WriteMessageEnd();
			return;
		}
		
		protected void Switch10MHzReturn()
		{
			_Core.WriteMessageBegin(22);
			_Core.WriteMessageEnd();
			return;
		}
		
		protected void IssueResetReturn()
		{
			_Core.WriteMessageBegin(1);
			_Core.WriteMessageEnd();
			return;
		}
		
		/// <summary>
		/// No request uses id 0, so the peer can tell an error reply apart from the others. The
		/// payload is the enum ordinal, so OperationTimedOut is sent as byte 6.
		/// </summary>
		protected void ProtomanException(ProtomanException.ExceptionType type)
		{
			_Core.WriteMessageBegin(0);
			_Core.WriteByte((byte)type);
			_Core.WriteMessageEnd();
		}

		//
		// Events
		//
		
		private void _Core_MessageReceived()
		{
			// Runs for every message Core reports. The id is read first, then each argument is
			// read here on the calling thread before the handler is queued, so the queued handler
			// works only on captured values and never reads from Core itself. An id without a case
			// queues nothing and goes straight to ReadMessageEnd without reading its payload.
			byte message = _Core.ReadMessageBegin();
			switch (message)
			{
			case 7:
			{
				// Queuing returns at once without waiting for the handler, so handlers for
				// consecutive messages may finish in any order.
				ThreadPool.QueueUserWorkItem((arg) =>
				{
					Poll();
				});
				break;
			}
			case 14:
			{
				// Reads bytes until a zero terminator, using at most 17 slots. Sixteen characters
				// plus the zero leave i = 16 and pass, while 17 non-zero bytes leave i = 17 and
				// throw. The terminator is not part of pnum.
				byte[] stringBytes = new byte[17];
				int i = 0;
				while (i < stringBytes.Length && (stringBytes[i] = _Core.ReadByte()) != 0)
				{
					i++;
				}
				if (i == stringBytes.Length)
				{
					throw new Exception("Received string length for pnum exceeds maximum size of 16");
				}
				string pnum = System.Text.Encoding.ASCII.GetString(stringBytes, 0, i);
				ThreadPool.QueueUserWorkItem((arg) =>
				{
			SetPartNumber(pnum);
				});
				break;
			}
			case 4:
			{
				ThreadPool.QueueUserWorkItem((arg) =>
				{
					GetPartNumber();
				});
				break;
			}
			case 10:
			{
			bool on = _Core.ReadBool();
			ushort interval = _Core.ReadUInt16();
				ThreadPool.QueueUserWorkItem((arg) =>
				{
			SetBeeper(on, interval);
				});
				break;
			}
			case 2:
			{
				ThreadPool.QueueUserWorkItem((arg) =>
				{
					ClearAlarms();
				});
				break;
			}
			case 19:
			{
				ThreadPool.QueueUserWorkItem((arg) =>
				{
					Shutdown();
				});
				break;
			}
			case 25:
			{
			Tx device = (Tx)_Core.ReadByte();
				ThreadPool.QueueUserWorkItem((arg) =>
				{
			TxPoll(device);
				});
				break;
			}
			case 6:
			{
			Tx device = (Tx)_Core.ReadByte();
			bool on = _Core.ReadBool();
				ThreadPool.QueueUserWorkItem((arg) =>
				{
			HPAEnable(device, on);
				});
				break;
			}
			case 11:
			{
			Tx device = (Tx)_Core.ReadByte();
			// The first byte is the element count, and it is checked against 5 before any singles
			// are read, so a count of 6 throws without consuming the values.
			float[] factor = new float[_Core.ReadByte()];
			if (factor.Length > 5)
			{
				throw new Exception(string.Format("Received array length of {0} for factor exceeds maximum size of 5", factor.Length));
			}
			for (int j = 0; j < factor.Length; j++)
			{
				factor[j] = _Core.ReadSingle();
			}
				ThreadPool.QueueUserWorkItem((arg) =>
				{
			SetFETBiasFactor(device, factor);
				});
				break;
			}
			case 3:
			{
			Tx device = (Tx)_Core.ReadByte();
				ThreadPool.QueueUserWorkItem((arg) =>
				{
			GetFETBiasFactor(device);
				});
				break;
			}
			case 18:
			{
			Tx device = (Tx)_Core.ReadByte();
			bool on = _Core.ReadBool();
				ThreadPool.QueueUserWorkItem((arg) =>
				{
			SetToneSwitchState(device, on);
				});
				break;
			}
			case 9:
			{
			Tx device = (Tx)_Core.ReadByte();
			ushort value = _Core.ReadUInt16();
				ThreadPool.QueueUserWorkItem((arg) =>
				{
			SetAttenuatorValue(device, value);
				});
				break;
			}
			case 24:
			{
			Synth device = (Synth)_Core.ReadByte();
				ThreadPool.QueueUserWorkItem((arg) =>
				{
			SynthPoll(device);
				});
				break;
			}
			case 12:
			{
			Synth device = (Synth)_Core.ReadByte();
			ulong freq = _Core.ReadUInt64();
				ThreadPool.QueueUserWorkItem((arg) =>
				{
			SetFrequency(device, freq);
				});
				break;
			}
			case 13:
			{
			Synth device = (Synth)_Core.ReadByte();
			uint fstep = _Core.ReadUInt32();
				ThreadPool.QueueUserWorkItem((arg) =>
				{
			SetFrequencyStep(device, fstep);
				});
				break;
			}
			case 23:
			{
			Synth device = (Synth)_Core.ReadByte();
			bool on = _Core.ReadBool();
				ThreadPool.QueueUserWorkItem((arg) =>
				{
			SynthEnable(device, on);
				});
				break;
			}
			case 5:
			{
			Synth device = (Synth)_Core.ReadByte();
			byte reg = _Core.ReadByte();
				ThreadPool.QueueUserWorkItem((arg) =>
				{
			GetSynthRegVal(device, reg);
				});
				break;
			}
			case 8:
			{
				ThreadPool.QueueUserWorkItem((arg) =>
				{
					RxPoll();
				});
				break;
			}
			case 15:
			{
			byte att = _Core.ReadByte();
				ThreadPool.QueueUserWorkItem((arg) =>
				{
			SetReceiverAttenuation(att);
				});
				break;
			}
			case 16:
			{
			bool high = _Core.ReadBool();
				ThreadPool.QueueUserWorkItem((arg) =>
				{
			SetReceiverBand(high);
				});
				break;
			}
			case 17:
			{
			// SweepPoint.Read fills the new instance and returns it, so the point is decoded in
			// one expression.
			SweepPoint point = new SweepPoint().Read(_Core);
				ThreadPool.QueueUserWorkItem((arg) =>
				{
			SetSweepPoint(point);
				});
				break;
			}
			case 20:
			{
				ThreadPool.QueueUserWorkItem((arg) =>
				{
					StopSweep();
				});
				break;
			}
			case 21:
			{
				ThreadPool.QueueUserWorkItem((arg) =>
				{
					SweepPoll();
				});
				break;
			}
			case 22:
			{
			bool on = _Core.ReadBool();
				ThreadPool.QueueUserWorkItem((arg) =>
				{
			Switch10MHz(on);
				});
				break;
			}
			case 1:
			{
				ThreadPool.QueueUserWorkItem((arg) =>
				{
					IssueReset();
				});
				break;
			}
			}
			// Closes the message for every id, handled or not, once all arguments for a known id
			// have been read.
			_Core.ReadMessageEnd();
			return;
		}
		
		private void _Core_Closed(object sender, ClosedEventArgs e)
		{
			// Passes this Server as the sender. The null-conditional call skips the event when
			// nothing is subscribed.
			Closed?.Invoke(this, e);
		}		
	}

	//
	// SweepPoint Structure
	//
	
	public class SweepPoint
	{
		//
		// Fields
		//
		
		public readonly ulong[] Frequency = new ulong[3];
		public uint SettleTime;
		public uint Timeout;
		public ushort Averaging;
		public bool PowerCheck;

		//
		// Methods
		//
		
		internal SweepPoint Read(Core _Core)
		{
			// Reads in declaration order, three frequencies first, and Write uses the same order,
			// so the two must change together. Returning this lets Read follow a constructor call.
			for (int i = 0; i < 3; i++)
			{
				Frequency[i] = _Core.ReadUInt64();
			}
			SettleTime = _Core.ReadUInt32();
			Timeout = _Core.ReadUInt32();
			Averaging = _Core.ReadUInt16();
			PowerCheck = _Core.ReadBool();
			return this;
		}
		
		internal void Write(Core _Core)
		{
			for (int i = 0; i < 3; i++)
			{
				_Core.WriteUInt64(Frequency[i]);
			}
			_Core.WriteUInt32(SettleTime);
			_Core.WriteUInt32(Timeout);
			_Core.WriteUInt16(Averaging);
			_Core.WriteBool(PowerCheck);
		}
	}
	
	//
	// SweepInfo Structure
	//
	
	public class SweepInfo
	{
		//
		// Fields
		//
		
		public readonly TxState[] TxState = new TxState[2];
		public readonly ushort[] TxRawPower = new ushort[2];
		public readonly ushort[] TxAttValue = new ushort[2];
		/// <summary>
		/// Three entries, the same count as SweepPoint.Frequency.
		/// </summary>
		public readonly ulong[] Frequency = new ulong[3];
		public bool Ready;
		public byte CacheNumber;
		public uint PointTime;
		public uint RxRawPowerSum;
		public ushort RxRawPowerCount;
		public ushort RxAttValue;

		//
		// Methods
		//
		
		internal SweepInfo Read(Core _Core)
		{
			// The wire order differs from the declaration order: Ready, CacheNumber and PointTime
			// come before the arrays. Write follows this read order, not the field list.
			Ready = _Core.ReadBool();
			CacheNumber = _Core.ReadByte();
			PointTime = _Core.ReadUInt32();
			for (int i = 0; i < 2; i++)
			{
				// Each TxState travels as one byte and is cast back with no range check.
				this.TxState[i] = (TxState)_Core.ReadByte();
			}
			for (int i = 0; i < 2; i++)
			{
				TxRawPower[i] = _Core.ReadUInt16();
			}
			for (int i = 0; i < 2; i++)
			{
				TxAttValue[i] = _Core.ReadUInt16();
			}
			for (int i = 0; i < 3; i++)
			{
				Frequency[i] = _Core.ReadUInt64();
			}
			RxRawPowerSum = _Core.ReadUInt32();
			RxRawPowerCount = _Core.ReadUInt16();
			RxAttValue = _Core.ReadUInt16();
			return this;
		}
		
		internal void Write(Core _Core)
		{
			_Core.WriteBool(Ready);
			_Core.WriteByte(CacheNumber);
			_Core.WriteUInt32(PointTime);
			for (int i = 0; i < 2; i++)
			{
				_Core.WriteByte((byte)this.TxState[i]);
			}
			for (int i = 0; i < 2; i++)
			{
				_Core.WriteUInt16(TxRawPower[i]);
			}
			for (int i = 0; i < 2; i++)
			{
				_Core.WriteUInt16(TxAttValue[i]);
			}
			for (int i = 0; i < 3; i++)
			{
				_Core.WriteUInt64(Frequency[i]);
			}
			_Core.WriteUInt32(RxRawPowerSum);
			_Core.WriteUInt16(RxRawPowerCount);
			_Core.WriteUInt16(RxAttValue);
		}
	}

	//
	// Info Structure
	//

	public class Info
	{
		//
		// Fields
		//
		
		public bool Ready;
		public ushort VoltPIC;
		public ushort Volt10MHzDetect;
		public ushort Voltage5VA;
		public ushort Voltage26VA;
		public byte CacheNumber;
		public uint CachePeriod;
		public uint PollInterval;
		public ushort Alarms;

		//
		// Methods
		//
		
		internal Info Read(Core _Core)
		{
			// Read and Write both follow declaration order. There is no length prefix, so both
			// sides must agree on this layout exactly.
			Ready = _Core.ReadBool();
			VoltPIC = _Core.ReadUInt16();
			Volt10MHzDetect = _Core.ReadUInt16();
			Voltage5VA = _Core.ReadUInt16();
			Voltage26VA = _Core.ReadUInt16();
			CacheNumber = _Core.ReadByte();
			CachePeriod = _Core.ReadUInt32();
			PollInterval = _Core.ReadUInt32();
			Alarms = _Core.ReadUInt16();
			return this;
		}
		
		internal void Write(Core _Core)
		{
			_Core.WriteBool(Ready);
			_Core.WriteUInt16(VoltPIC);
			_Core.WriteUInt16(Volt10MHzDetect);
			_Core.WriteUInt16(Voltage5VA);
			_Core.WriteUInt16(Voltage26VA);
			_Core.WriteByte(CacheNumber);
			_Core.WriteUInt32(CachePeriod);
			_Core.WriteUInt32(PollInterval);
			_Core.WriteUInt16(Alarms);
		}
	}

	//
	// FETInfo Structure
	//

	public class FETInfo
	{
		//
		// Fields
		//
		
		public ushort Vgs;
		public ushort Ids1;
		public ushort Ids2;

		//
		// Methods
		//
		
		internal FETInfo Read(Core _Core)
		{
			// Three 16-bit values in the same order for both directions; TxInfo carries five of
			// these records back to back.
			Vgs = _Core.ReadUInt16();
			Ids1 = _Core.ReadUInt16();
			Ids2 = _Core.ReadUInt16();
			return this;
		}
		
		internal void Write(Core _Core)
		{
			_Core.WriteUInt16(Vgs);
			_Core.WriteUInt16(Ids1);
			_Core.WriteUInt16(Ids2);
		}
	}
	
	//
	// TxInfo Structure
	//
	
	public class TxInfo
	{
		//
		// Fields
		//
		
		public readonly sbyte[] Temperature = new sbyte[2];
		/// <summary>
		/// The array starts with five null entries. Read fills each one with a new FETInfo, but
		/// Write calls Write on every entry, so a TxInfo sent through TxPollReturn needs all five
		/// set.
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

		//
		// Methods
		//
		
		internal TxInfo Read(Core _Core)
		{
			// State travels as one byte and Temperature as two signed bytes, followed by the five
			// FET records and then the remaining 32-bit and 16-bit fields.
			State = (TxState)_Core.ReadByte();
			RawPower = _Core.ReadUInt16();
			for (int i = 0; i < 2; i++)
			{
				Temperature[i] = _Core.ReadSByte();
			}
			for (int i = 0; i < 5; i++)
			{
				FET[i] = new FETInfo().Read(_Core);
			}
			Alarms = _Core.ReadUInt32();
			AttValue = _Core.ReadUInt16();
			AttFeedback = _Core.ReadUInt16();
			PreAmpLevel = _Core.ReadUInt16();
			PreAmp1Bias = _Core.ReadUInt16();
			PreAmp2Bias = _Core.ReadUInt16();
			return this;
		}
		
		internal void Write(Core _Core)
		{
			_Core.WriteByte((byte)State);
			_Core.WriteUInt16(RawPower);
			for (int i = 0; i < 2; i++)
			{
				_Core.WriteSByte(Temperature[i]);
			}
			for (int i = 0; i < 5; i++)
			{
				FET[i].Write(_Core);
			}
			_Core.WriteUInt32(Alarms);
			_Core.WriteUInt16(AttValue);
			_Core.WriteUInt16(AttFeedback);
			_Core.WriteUInt16(PreAmpLevel);
			_Core.WriteUInt16(PreAmp1Bias);
			_Core.WriteUInt16(PreAmp2Bias);
		}
	}
	
	//
	// SynthInfo Structure
	//
	
	public class SynthInfo
	{
		//
		// Fields
		//
		
		public ulong Frequency;
		public uint FreqStep;
		public ushort BufferBiasVoltage;
		public ushort OutputLevelVoltage;
		public ushort VCOControlVoltage;
		public ushort LockDetectVoltage;

		//
		// Methods
		//
		
		internal SynthInfo Read(Core _Core)
		{
			// The layout is a 64-bit frequency, a 32-bit step, then four 16-bit voltages, in
			// declaration order for both Read and Write.
			Frequency = _Core.ReadUInt64();
			FreqStep = _Core.ReadUInt32();
			BufferBiasVoltage = _Core.ReadUInt16();
			OutputLevelVoltage = _Core.ReadUInt16();
			VCOControlVoltage = _Core.ReadUInt16();
			LockDetectVoltage = _Core.ReadUInt16();
			return this;
		}
		
		internal void Write(Core _Core)
		{
			_Core.WriteUInt64(Frequency);
			_Core.WriteUInt32(FreqStep);
			_Core.WriteUInt16(BufferBiasVoltage);
			_Core.WriteUInt16(OutputLevelVoltage);
			_Core.WriteUInt16(VCOControlVoltage);
			_Core.WriteUInt16(LockDetectVoltage);
		}
	}

	//
	// RxInfo Structure
	//
	
	public class RxInfo
	{
		//
		// Fields
		//
		
		public ushort RawPower;
		public ushort AttValue;
		public ushort Amp1ABias;
		public ushort Amp1BBias;
		public ushort Amp2ABias;
		public ushort Amp2BBias;

		//
		// Methods
		//
		
		internal RxInfo Read(Core _Core)
		{
			// Six 16-bit fields in declaration order, the same for Read and Write.
			RawPower = _Core.ReadUInt16();
			AttValue = _Core.ReadUInt16();
			Amp1ABias = _Core.ReadUInt16();
			Amp1BBias = _Core.ReadUInt16();
			Amp2ABias = _Core.ReadUInt16();
			Amp2BBias = _Core.ReadUInt16();
			return this;
		}
		
		internal void Write(Core _Core)
		{
			_Core.WriteUInt16(RawPower);
			_Core.WriteUInt16(AttValue);
			_Core.WriteUInt16(Amp1ABias);
			_Core.WriteUInt16(Amp1BBias);
			_Core.WriteUInt16(Amp2ABias);
			_Core.WriteUInt16(Amp2BBias);
		}
	}
}
