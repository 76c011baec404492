/*
 * Acts as the master side of AISG 1.1 for one addressed device: each public command writes a
 * request, waits for the matching reply and parses it from the protocol's read buffer. The command
 * thread and the receive side hand off through two events. Under _MessageLock a command records
 * the awaited ID in _ResponseID and resets _CommandEvent. OnMessageReceived or OnErrorReceived
 * then sets _CommandEvent and blocks on _MessageEvent while the command reads the reply, and the
 * command's finally block sets _MessageEvent to let receiving go on. _CommandLock keeps commands
 * one at a time.
 */
using System;
using System.IO;
using System.Threading;
using Mirotix.AISG.Library.Internal.Scheduler;
namespace Mirotix.AISG.Library.AISG11
{
	/// <summary>
	/// A specialization of AISG11Protocol that is a master AISG 1.1 protocol host.
	/// </summary>
	public class AISG11Node: AISG11Protocol, IBaseNode
	{
		/// <summary>
		/// Milliseconds each command waits for its reply; StoreDataBlockSegment and DownloadEnd
		/// wait 5000 instead.
		/// </summary>
		protected const int CMD_TIMEOUT = 1000;
		#region Fields
		/// <summary>
		/// Error text from the last OnErrorReceived; each command clears it before sending and
		/// throws if it is set once woken.
		/// </summary>
		protected String _Error;
		protected AISGDeviceType _Type;
		protected Object _CommandLock = new Object();
		protected Object _MessageLock = new Object();
		/// <summary>
		/// Set by the receive side when the awaited reply or an error arrives, and reset by each
		/// command just before it waits; it starts signaled.
		/// </summary>
		protected ManualResetEvent _CommandEvent = new ManualResetEvent(true);
		/// <summary>
		/// Held reset by the receive side while a command reads the reply; the command sets it in
		/// its finally block to release the receive side.
		/// </summary>
		protected ManualResetEvent _MessageEvent = new ManualResetEvent(true);
		/// <summary>
		/// Command ID whose reply is awaited, or -1 when none is; only a reply with this ID wakes a
		/// command.
		/// </summary>
		protected int _ResponseID = -1;
		#endregion

		#region Constructors
		public AISG11Node(AISGLog log, byte[] uniqueIdentifier, byte address):
			this(log, uniqueIdentifier, AISGDeviceType.UNKNOWN, address) {}
		
		public AISG11Node(AISGLog log, byte[] uniqueIdentifier, AISGDeviceType type, byte address):
			base(log, uniqueIdentifier, address)
		{
			_Type = type;
		}
		
		/// <summary>
		/// Leaves _Type at its default value.
		/// </summary>
		public AISG11Node(AISGLog log, string vendorCode, string serialNumber, byte address):
			base(log, vendorCode, serialNumber, address) {}
		#endregion
		
		public AISGDeviceType DeviceType
		{
			get
			{
				return _Type;
			}
		}
		
		#region AISGBase Overrides
		/// <summary>
		/// Runs on the receive side. Holding _MessageLock, it clears the awaited ID, wakes the
		/// command and then blocks until the command has read the reply, so the receive side does
		/// nothing further until then. Replies with other IDs pass through without a handoff.
		/// </summary>
		protected override void OnMessageReceived(byte id)
		{
			lock (_MessageLock)
			{
				if (id == _ResponseID)
				{
					_ResponseID = -1;
					_MessageEvent.Reset();
					_CommandEvent.Set();
					_MessageEvent.WaitOne();
				}
			}
		}
		
		/// <summary>
		/// Records the error, with the data bytes in hex when given. If a command is waiting on any
		/// ID, it is woken the same way as for a reply, so it throws the error instead of timing
		/// out.
		/// </summary>
		protected override void OnErrorReceived(string error, byte[] data)
		{
			Console.WriteLine("AISGBase: OnErrorReceived");
			if (data != null)
			{
				_Error = String.Format("{0}: data = {1}", error, AISGUtil.FormatDataAsHex(data));
			}
			else
				_Error = error;
			Console.WriteLine("    " + _Error);
			
			lock (_MessageLock)
			{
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
			if (null != _Error) throw new AISGException(String.Format("Command failed: {0}", _Error));
		}
		
		protected void ThrowExceptionIfBadReturnCode(byte returnCode)
		{
			// A SpecificError code is followed by one more byte, which is read and shown as the
			// specific code; any other code except CommandCompleted also throws.
			if ((int)AISG11ReturnCode.SpecificError == returnCode)
				throw new AISGException(String.Format("Command failed: ReturnCode = {0}", ((AISG11ReturnCode)ReadByte()).ToString()));
			else if ((int)AISG11ReturnCode.CommandCompleted != returnCode)
				throw new AISGException(String.Format("Command failed: Invalid ReturnCode = {0}", returnCode));
		}

		/// <summary>
		/// On a command timeout, releases a reply arriving now, then clears the awaited ID so a
		/// later reply does not block the receive thread. Returns the exception to throw.
		/// </summary>
		protected AISGException CommandTimeout()
		{
			while (!Monitor.TryEnter(_MessageLock, 10)) _MessageEvent.Set();
			_ResponseID = -1;
			Monitor.Exit(_MessageLock);
			return new AISGException("Command timeout.");
		}
		#endregion
		
		#region Public Methods
		/// <summary>
		/// Sends the reset with no payload and expects only the command ID, frame index and return
		/// code back.
		/// </summary>
		public void ResetSoftware()
		{
			lock (_CommandLock)
			{
				// Writing and arming happen under _MessageLock, so the receive side cannot test
				// _ResponseID against this reply before it is set.
				lock (_MessageLock)
				{
					_Error = null;
					WriteMessageBegin(CommandID.GenericResetSoftice);
					WriteMessageEnd();
					_ResponseID = (int)CommandID.GenericResetSoftice;
					_CommandEvent.Reset();
				}

				try
				{
					// A timeout throws before anything is read; the finally block still sets
					// _MessageEvent.
					if (!_CommandEvent.WaitOne(CMD_TIMEOUT)) throw CommandTimeout();
					ThrowExceptionIfErrorReceived();
					
					ReadByte();	//command id
					ReadByte(); //frame index
					ThrowExceptionIfBadReturnCode(ReadByte());
				}
				finally
				{
					_MessageEvent.Set();
				}
			}
		}

		/// <summary>
		/// After the return code the reply holds four strings, each preceded by a one-byte length,
		/// in the order serial, type, vendor, version.
		/// </summary>
		public AISGInfo GetInfo()
		{
			lock (_CommandLock)
			{
				lock (_MessageLock)
				{
					_Error = null;
					WriteMessageBegin(CommandID.GenericGetInfo);
					WriteMessageEnd();
					_ResponseID = (int)CommandID.GenericGetInfo;
					_CommandEvent.Reset();
				}

				try
				{
					if (!_CommandEvent.WaitOne(CMD_TIMEOUT)) throw CommandTimeout();
					ThrowExceptionIfErrorReceived();

					ReadByte();	//command id
					ReadByte(); //frame index
					ThrowExceptionIfBadReturnCode(ReadByte());

					string serial;
					string type;
					string vendor;
					string version;
					serial = ReadString(ReadByte());
					type = ReadString(ReadByte());
					vendor = ReadString(ReadByte());
					version = ReadString(ReadByte());
					return new AISGInfo(serial, type, vendor, version);
				}
				finally
				{
					_MessageEvent.Set();
				}
			}
		}

		public byte[] ReadUserData(ushort offSet, byte length)
		{
			byte[] result = new byte[length];
			lock (_CommandLock)
			{
				lock (_MessageLock)
				{
					_Error = null;
					// The 16-bit offset goes low byte first: 0x1234 is sent as 0x34 then 0x12. The
					// reply must hold exactly length data bytes after the return code.
					byte offsetLow = (byte)(offSet & 0xff);
					byte offsetHigh = (byte)(offSet >> 8);
					WriteMessageBegin(CommandID.GenericReadUserData);
					WriteByte(offsetLow);
					WriteByte(offsetHigh);
					WriteByte(length);
					WriteMessageEnd();
					_ResponseID = (int)CommandID.GenericReadUserData;
					_CommandEvent.Reset();
				}

				try
				{
					if (!_CommandEvent.WaitOne(CMD_TIMEOUT)) throw CommandTimeout();
					ThrowExceptionIfErrorReceived();

					ReadByte();	//command id
					ReadByte(); //frame index
					ThrowExceptionIfBadReturnCode(ReadByte());

					for (int x = 0; x<length; x++)
					{
						result[x] = ReadByte();
					}
					return result;
				}
				finally
				{
					_MessageEvent.Set();
				}
			}
		}

		public void WriteUserData(ushort offSet, byte length, byte[] userData)
		{
			lock (_CommandLock)
			{
				lock (_MessageLock)
				{
					_Error = null;
					byte offsetLow = (byte)(offSet & 0xff);
					byte offsetHigh = (byte)(offSet >> 8);
					WriteMessageBegin(CommandID.GenericWriteUserData);
					WriteByte(offsetLow);
					WriteByte(offsetHigh);
					WriteByte(length);
					// Only the first length bytes of userData are sent, so userData must hold at
					// least that many.
					for (int x = 0; x<length; x++)
					{
						WriteByte(userData[x]);
					}
					WriteMessageEnd();
					_ResponseID = (int)CommandID.GenericWriteUserData;
					_CommandEvent.Reset();
				}

				try
				{
					if (!_CommandEvent.WaitOne(CMD_TIMEOUT)) throw CommandTimeout();
					ThrowExceptionIfErrorReceived();

					ReadByte();	//command id
					ReadByte(); //frame index
					ThrowExceptionIfBadReturnCode(ReadByte());
				}
				finally
				{
					_MessageEvent.Set();
				}
			}
		}

		/// <summary>
		/// Sends the file in 69-byte segments, 256 segments per block, between DownloadStart and
		/// DownloadEnd, then resets the software.
		/// </summary>
		public void UploadSoftwareFromFile(string filename)
		{
			const int segLength = 69;
			const int maxBlockLen = segLength * 256;
			using (FileStream file = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read))
			{
				int totalLength = (int)file.Length;
				byte[] buffer = new byte[segLength];
				int len;
				
				ushort blockNum = 0;
				byte segNum = 0;

				DownloadStart();
				while ((len = file.Read(buffer, 0, segLength)) > 0)
				{
					// Each block opens by declaring its length as the bytes still unsent, capped
					// at 17664. A 20000-byte file gives block 0 of 17664 bytes in 256 segments,
					// then block 1 of 2336 bytes in 34 segments, the last of them 59 bytes.
					if (segNum == 0) StoreDataStart(blockNum, (ushort)Math.Min(totalLength, maxBlockLen));
					StoreDataBlockSegment(segNum, buffer, 0, len);
					// The segment number wraps from 255 to 0, which makes the next pass open a new
					// block.
					if (segNum < 0xFF)
						segNum++;
					else
					{
						segNum = 0;
						blockNum++;
					}
					totalLength -= len;
				}
				DownloadEnd();
			}

			// Runs only after the file is closed; an exception from any earlier step skips it.
			ResetSoftware();
		}

		public void DownloadStart()
		{
			lock (_CommandLock)
			{
				lock (_MessageLock)
				{
					_Error = null;
					WriteMessageBegin(CommandID.DataStorageDownloadStart);
					WriteByte(0x01);
					WriteMessageEnd();
					_ResponseID = (int)CommandID.DataStorageDownloadStart;
					_CommandEvent.Reset();
				}

				try
				{
					if (!_CommandEvent.WaitOne(CMD_TIMEOUT)) throw CommandTimeout();
					ThrowExceptionIfErrorReceived();

					ReadByte();	//command id
					ReadByte(); //frame index
					ThrowExceptionIfBadReturnCode(ReadByte());
				}
				finally
				{
					_MessageEvent.Set();
				}
			}
		}

		public void StoreDataStart(ushort blockNumber, ushort blockLength)
		{
			lock (_CommandLock)
			{
				lock (_MessageLock)
				{
					_Error = null;
					WriteMessageBegin(CommandID.DataStorageStoreDataStart);
					WriteUInt16(blockNumber);
					WriteUInt16(blockLength);
					WriteMessageEnd();
					_ResponseID = (int)CommandID.DataStorageStoreDataStart;
					_CommandEvent.Reset();
				}

				try
				{
					if (!_CommandEvent.WaitOne(CMD_TIMEOUT)) throw CommandTimeout();
					ThrowExceptionIfErrorReceived();

					ReadByte();	//command id
					ReadByte(); //frame index
					// A SpecificError reply carries the block number before the specific code, so
					// this command reads its return code itself instead of using
					// ThrowExceptionIfBadReturnCode.
					byte returnCode = ReadByte();
					if ((int)AISG11ReturnCode.SpecificError == returnCode)
					{
						UInt16 blkNum = ReadUInt16();
						throw new AISGException(String.Format("Command failed: BlockNumber = {0}, ReturnCode = {1}", blkNum, ((AISG11ReturnCode)ReadByte()).ToString()));
					}
					else if ((int)AISG11ReturnCode.CommandCompleted != returnCode)
						throw new AISGException(String.Format("Command failed: Invalid ReturnCode = {0}", returnCode));

				}
				finally
				{
					_MessageEvent.Set();
				}
			}
		}

		/// <summary>
		/// Sends the segment number followed by length bytes of data starting at offset, then waits
		/// in rounds of 5 seconds.
		/// </summary>
		public void StoreDataBlockSegment(byte segmentNumber, byte[] data, int offset, int length)
		{

			lock (_CommandLock)
			{
				lock (_MessageLock)
				{
					this._Error = null;
					this.WriteMessageBegin(CommandID.DataStorageStoreDataBlockSegment);
					this.WriteByte(segmentNumber);
					for (int i = 0; i < length; ++i)
					{
						this.WriteByte(data[offset + i]);
					}
					this.WriteMessageEnd();
					this._ResponseID = (int)CommandID.DataStorageStoreDataBlockSegment;
					this._CommandEvent.Reset();
				}
				while (true) //used to hang until the command is completed
				{
					try
					{
						if (this._CommandEvent.WaitOne(5000, false))
						{
							// An error wakes the wait: the error is cleared, the reply ID is
							// re-armed, and the loop waits again for a reply to the same segment
							// without resending it. Only a proper reply ends the loop, with its
							// return code checked.
							if (this._Error != null)
							{
								Console.WriteLine("StoreDataBlockSegment TIMED OUT");
								this._Error = null;
								this._ResponseID = (int)CommandID.DataStorageStoreDataBlockSegment;
								this._CommandEvent.Reset();
							}
							else
							{
								this.ReadByte();
								this.ReadByte();
								byte returnCode = this.ReadByte();
								this.ThrowExceptionIfBadReturnCode(returnCode);
								break;
							}
						}
						else
						{
							// No reply within 5 seconds clears the awaited ID and throws.
							lock (_MessageLock)
							{
								this._ResponseID = -1;
							}
							throw new AISGException("StoreDataBlockSegment command took too long (> 5s) to respond");
						}
					}
					finally
					{
						// Runs every round, the error round included, releasing the receive side
						// after each wake-up.
						this._MessageEvent.Set();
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
					WriteMessageBegin(CommandID.DataStorageDownloadEnd);
					WriteByte(0x01);
					WriteMessageEnd();
					_ResponseID = (int)CommandID.DataStorageDownloadEnd;
					_CommandEvent.Reset();
				}

				try
				{
					// Waits up to 5000 ms instead of CMD_TIMEOUT.
					if (!_CommandEvent.WaitOne(5000)) throw CommandTimeout();
					ThrowExceptionIfErrorReceived();

					ReadByte();	//command id
					ReadByte(); //frame index
					ThrowExceptionIfBadReturnCode(ReadByte());
				}
				finally
				{
					_MessageEvent.Set();
				}
			}
		}

		/// <summary>
		/// Opens a download and then resets the software, with no data sent in between.
		/// </summary>
		public void ForceReset()
		{
			this.DownloadStart();
			this.ResetSoftware();
		}
		#endregion
	}
}
