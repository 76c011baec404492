using System;
using System.IO;
using System.Threading;
using Gardezo.AisgLibrary.Hdlc.Parameters;
using Gardezo.AisgLibrary.Hdlc.Parameters.AisgUser;
using Gardezo.AisgLibrary.Hdlc.Frames;
using Gardezo.AisgLibrary.Internal.Scheduler;

namespace Gardezo.AisgLibrary.Aisg20
{
    /// <summary>
    /// A device node whose commands run one at a time. Each command writes a message, waits for the
    /// matching reply, then reads its fields while the receive path is held blocked.
    /// </summary>
    public class AISG20Node : AISG20Protocol, IBaseNode, IScheduledCommunicationConsumer
    {
        protected const int CMD_TIMEOUT = 1000;
		protected const int CMD_LONGTIMEOUT = 240000;

		protected string _Error;

		protected AISGDeviceType _Type;

		public AISG20Node(AISGLog log, byte[] uniqueIdentifier, byte address)
			: this(log, uniqueIdentifier, AISGDeviceType.UNKNOWN, address)
		{
		}

		protected readonly object _CommandLock = new object();
		protected readonly object _MessageLock = new object();

		/// <summary>
		/// Both events start signalled, so nothing waits until a command resets them.
		/// </summary>
		protected ManualResetEvent _CommandEvent = new ManualResetEvent(true);
		protected ManualResetEvent _MessageEvent = new ManualResetEvent(true);

		/// <summary>
		/// -1 means no command is waiting for a reply.
		/// </summary>
		protected int _ResponseID = -1;

		/// <summary>
		/// 
		/// </summary>
		/// <param name="log"></param>
		/// <param name="uniqueIdentifier"></param>
		/// <param name="type"></param>
		/// <param name="address"></param>
		public AISG20Node(AISGLog log, byte[] uniqueIdentifier, AISGDeviceType type, byte address)
			: base(log, uniqueIdentifier, address)
		{
			_Type = type;
		}

		public AISG20Node(AISGLog log, string vendorCode, string serialNumber, AISGDeviceType type, byte address)
			: base(log, vendorCode, serialNumber, address)
		{
			_Type = type;
		}

		public AISGDeviceType DeviceType
		{
			get { return _Type; }
		}

		/// <summary>
		/// Releases the waiting command, then blocks this receive thread until the command has
		/// finished reading the reply, so the reply data is not overwritten first.
		/// </summary>
		protected override void OnMessageReceived(byte id)
		{
			lock (_MessageLock)
			{
				// Replies whose id does not match are passed over, and the receive thread is not
				// held.
				if (id == _ResponseID)
				{
					_ResponseID = -1;
					_MessageEvent.Reset();
					_CommandEvent.Set();
					_MessageEvent.WaitOne();
				}
			}
		}

		protected override void OnErrorReceived(string error, byte[] data)
		{
			Console.WriteLine("AISGBase: OnErrorReceived");
			if (data != null)
				_Error = error + ": data = " + AISGUtil.FormatDataAsHex(data);
			else
				_Error = error;
			Console.WriteLine("    " + _Error);

			lock (_MessageLock)
			{
				// An error only wakes a command that is waiting; the command then sees _Error set.
				if (-1 != _ResponseID)
				{
					_ResponseID = -1;
					_MessageEvent.Reset();
					_CommandEvent.Set();
					_MessageEvent.WaitOne();
				}
			}
		}

		protected void ThrowExceptionIfErrorReceived()
		{
			if (_Error != null)
				throw new AISGException(string.Format("Command failed: {0}", _Error));
		}

		protected void ThrowExceptionIfBadReturnCode(byte returnCode)
		{
			// Return code 0x0b is followed by one byte that gives the specific return code.
			if (0x0b == returnCode)
			{ // interpret return code
				throw new AISGException(string.Format("Command failed: ReturnCode = {0}", ((AISG20ReturnCode)this.ReadByte()).ToString()));
			}

			if (returnCode != 0)
			{ // invalid return code
				throw new AISGException(string.Format("Command failed: Invalid ReturnCode = {0}", returnCode));
			}
		}

		/// <summary>
		/// On a command timeout, releases a reply arriving now, then clears the awaited id so a
		/// later reply does not block the receive thread while it holds _MessageLock. Returns the
		/// exception to throw.
		/// </summary>
		protected AISGException CommandTimeout()
		{
			while (!Monitor.TryEnter(_MessageLock, 10)) _MessageEvent.Set();
			_ResponseID = -1;
			Monitor.Exit(_MessageLock);
			return new AISGException("Command timeout.");
		}

		public void ResetSoftware()
		{
			lock (_CommandLock)
			{
				// The request is written and the awaited id is set while holding the message lock,
				// so a fast reply cannot arrive before _ResponseID matches.
				lock (_MessageLock)
				{
					_Error = null;

					WriteMessageBegin(0x03);	//ResetSoftware
					WriteByte(0x01);	//Subcode: 0x01
					WriteMessageEnd();

					_ResponseID = 0x03;
					_CommandEvent.Reset();
				}

				try
				{
					if (!_CommandEvent.WaitOne(CMD_TIMEOUT))
						throw CommandTimeout();

					ThrowExceptionIfErrorReceived();

					//Skip the length field.
					this.ReadByte();
					//Skip the subcode (msgid was already scanned as part of the 
					//response id to the OnMessageReceived event, and is not contained 
					//in the i field).
					this.ReadByte();

					byte returnCode = this.ReadByte();
					this.ThrowExceptionIfBadReturnCode(returnCode);
				}
				finally
				{
					// Always releases the receive thread that is blocked in OnMessageReceived,
					// including when this method throws.
					_MessageEvent.Set();
				}
			}
		}

		public void XID_Reset()
		{
			//Wait until we can transmit.
			int attempts = 0;
			// Polls every 10 ms and gives up after about 1 s (100 tries).
			while(!this.CanTransmitFrame)
			{
				Thread.Sleep(10);
				if(++attempts > 100)
					throw new AISGException("Command timeout.");
			}
			this.TransmitFrame(Aisg20.FrameBuilders.XidResetBuilder.Build(false));
		}

		public AISGInfo GetInfo()
		{
			lock (_CommandLock)
			{
				lock (_MessageLock)
				{
					_Error = null;

					WriteMessageBegin(0x05);	//GetInformation
					WriteMessageEnd();

					_ResponseID = 0x05;
					_CommandEvent.Reset();
				}

				try
				{
					if (!_CommandEvent.WaitOne(CMD_TIMEOUT))
						throw CommandTimeout();

					ThrowExceptionIfErrorReceived();

					//Skip the length field.
					this.ReadByte();
					//Skip the subcode (msgid was already scanned as part of the 
					//response id to the OnMessageReceived event, and is not contained 
					//in the i field).
					this.ReadByte();

					byte returnCode = this.ReadByte();
					this.ThrowExceptionIfBadReturnCode(returnCode);

					// Each string is read after its own length byte.
					string vendorCode = this.ReadString(this.ReadByte());
					string modelCode = this.ReadString(this.ReadByte());
					string partNumber = this.ReadString(this.ReadByte());
					string revisionCode = this.ReadString(this.ReadByte());
					return new AISGInfo(vendorCode, modelCode, partNumber, revisionCode);
				}
				finally
				{
					_MessageEvent.Set();
				}
			}
		}

		public byte[] ReadUserData(UInt16 offSet, byte length)
		{
			// The returned array always has the requested length.
			byte[] ret = new byte[length];

			lock (_CommandLock)
			{
				lock (_MessageLock)
				{
					_Error = null;

					// The offset is sent little-endian: 0x1234 goes out as 0x34 then 0x12.
					byte lsb = (byte)offSet;
					byte msb = (byte)(offSet >> 8);

					WriteMessageBegin(0x10);	//ReadUserData
					WriteByte(lsb);
					WriteByte(msb);
					WriteByte(length);
					WriteMessageEnd();

					_ResponseID = 0x10;
					_CommandEvent.Reset();

				}

				try
				{
					if (!_CommandEvent.WaitOne(CMD_TIMEOUT))
						throw CommandTimeout();

					ThrowExceptionIfErrorReceived();

					//Skip the length field.
					this.ReadByte();
					//Skip the subcode (msgid was already scanned as part of the 
					//response id to the OnMessageReceived event, and is not contained 
					//in the i field).
					this.ReadByte();

					byte returnCode = this.ReadByte();
					this.ThrowExceptionIfBadReturnCode(returnCode);

					for (int i = 0; i < length; i++)
					{
                        byte parameterbyte = this.ReadByte();
                        ret[i] = parameterbyte;
					}

					return ret;
				}
                finally
				{
					_MessageEvent.Set();
				}
			}
		}
		
		public void WriteUserData(UInt16 offSet, byte length, byte[] userData)
		{
			lock (_CommandLock)
			{
				lock (_MessageLock)
				{
					_Error = null;

					byte lsb = (byte)offSet;
					byte msb = (byte)(offSet >> 8);

					WriteMessageBegin(0x11);	//WriteUserData
					WriteByte(lsb);
					WriteByte(msb);
					WriteByte(length);
					// userData must hold at least length bytes.
					for (int i = 0; i < length; i++)
					{
						WriteByte(userData[i]);
					}
					WriteMessageEnd();

					_ResponseID = 0x11;
					_CommandEvent.Reset();
				}

				try
				{
					if (!_CommandEvent.WaitOne(CMD_TIMEOUT))
						throw CommandTimeout();

					ThrowExceptionIfErrorReceived();

					//Skip the length field.
					this.ReadByte();
					//Skip the subcode (msgid was already scanned as part of the 
					//response id to the OnMessageReceived event, and is not contained 
					//in the i field).
					this.ReadByte();

					byte returnCode = this.ReadByte();
					this.ThrowExceptionIfBadReturnCode(returnCode);
				}
				finally
				{
					_MessageEvent.Set();
				}
			}
		}

		public void UploadSoftwareFromFile(string filename)
		{
			// The file is sent in chunks of at most 71 bytes; only the last chunk may be shorter.
			int bufferLength = 71;
			using (FileStream fs = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read))
			{
				byte[] applicationBuffer = new byte[bufferLength];

				DownloadStart();

				int read;
				// An empty file still sends start and end with no application chunks.
				while ((read = fs.Read(applicationBuffer, 0, bufferLength)) > 0)
					DownloadApplication(applicationBuffer, 0, read);

				DownloadEnd();
			}
		}

		public void DownloadStart()
		{
			lock (_CommandLock)
			{
				lock (_MessageLock)
				{
					_Error = null;

					WriteMessageBegin(0x40);	//DownloadStart
					WriteByte(0x01);
					WriteMessageEnd();

					_ResponseID = 0x40;
					_CommandEvent.Reset();
				}

				try
				{
					if (!_CommandEvent.WaitOne(CMD_TIMEOUT))
						throw CommandTimeout();

					ThrowExceptionIfErrorReceived();

					//Skip the length field.
					this.ReadByte();
					//Skip the subcode (msgid was already scanned as part of the 
					//response id to the OnMessageReceived event, and is not contained 
					//in the i field).
					this.ReadByte();

					byte returnCode = this.ReadByte();
					this.ThrowExceptionIfBadReturnCode(returnCode);
				}
				finally
				{
					_MessageEvent.Set();
				}
			}
		}

		public void DownloadApplication(byte[] data, int offset, int length)
		{
			lock (_CommandLock)
			{
				lock (_MessageLock)
				{
					_Error = null;

					WriteMessageBegin(0x41);	//DownloadApplication
					for (int i = 0; i < length; i++)
					{
						WriteByte(data[offset + i]);
					}
					WriteMessageEnd();

					_ResponseID = 0x41;
					_CommandEvent.Reset();
				}

				while (true)
				{
					try
					{
						// The 5 s limit applies to each wait, so repeated errors can retry without
						// bound.
						if (!_CommandEvent.WaitOne(5000, false))
						{
							// Clearing the id stops a late reply from holding the receive thread.
							lock (_MessageLock)
							{
								_ResponseID = -1;
							}

							throw new AISGException("DownloadApplication command took too long (> 5s) to respond");
						}

						// An error reply makes the same chunk wait again without resending it.
						if (null != _Error)
						{
							Console.WriteLine("DOWNLOAD APPLICATION TIMED OUT");
							_Error = null;

							_ResponseID = 0x41;
							_CommandEvent.Reset();

							continue;
						}

						//Skip the length field.
						this.ReadByte();
						//Skip the subcode (msgid was already scanned as part of the 
						//response id to the OnMessageReceived event, and is not contained 
						//in the i field).
						this.ReadByte();

						byte returnCode = this.ReadByte();
						this.ThrowExceptionIfBadReturnCode(returnCode);
						return;
					}
					finally
					{
						_MessageEvent.Set();
					}
				}
			}
		}

		public void DownloadEnd()
		{
			lock (_CommandLock)
			{
				lock (_MessageLock)
				{
					_Error = null;

					WriteMessageBegin(0x42);	//DownloadEnd
					WriteByte(0x01);
					WriteMessageEnd();

					_ResponseID = 0x42;
					_CommandEvent.Reset();
				}

				try
				{
					if (!_CommandEvent.WaitOne(5000))
						throw CommandTimeout();

					ThrowExceptionIfErrorReceived();

					//Skip the length field.
					this.ReadByte();
					//Skip the subcode (msgid was already scanned as part of the 
					//response id to the OnMessageReceived event, and is not contained 
					//in the i field).
					this.ReadByte();

					byte returnCode = this.ReadByte();
					this.ThrowExceptionIfBadReturnCode(returnCode);
				}
				finally
				{
					_MessageEvent.Set();
				}
			}
		}

		public void ForceReset()
		{
			// This sends download start before the reset.
			DownloadStart();
			ResetSoftware();
		}
	}
}
