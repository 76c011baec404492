/*
 * Wraps one FTDI USB device opened through the FTD2XX_NET library. The static factories hand out
 * one live FTUSB per serial number. Open connects to the device by serial number or by index and
 * starts a background thread, and the Set, Read and Write methods pass straight to the driver,
 * turning any non-OK status into an FTDIException. The background thread waits on an
 * AutoResetEvent that the driver signals when characters arrive, raises DataReceived on each
 * signal, and runs PollingEvent after each wait. Close stops that thread by setting m_stop,
 * closing the driver handle and signalling the same event, so the caller and the thread share
 * m_resetEvent and m_stop.
 */
using FT = FTD2XX_NET;
using System;
using System.Collections.Generic;
using FTD2XX_NET;
using System.Threading;

namespace Gardezo.FtdiSharp
{
	public class FTUSB
	{
		/// <summary>
		/// Maps keys to weakly held values, so an entry does not keep its value alive. A collected
		/// value reads as absent, and its stale entry stays until Put replaces it.
		/// </summary>
		private class WeakDictionary<TKey, TValue> where TValue : class
		{
			private readonly Dictionary<TKey, WeakReference> m_items;
			public WeakDictionary()
			{
				m_items = new Dictionary<TKey, WeakReference>();
			}
			public void Put(TKey key, TValue value)
			{
				m_items[key] = new WeakReference(value);
			}
			public bool TryGetValue(TKey key, out TValue value)
			{
				if (!m_items.TryGetValue(key, out var weakRef))
				{
					value = null;
					return false;
				}

				// Target is null once the value has been collected, so TryGetValue returns false
				// even though the key is still present.
				value = (TValue)weakRef.Target;
				return value != null;
			}
		}

		public enum FT_BIT_MODES : byte 
		{
			FT_BIT_MODE_ASYNC_BITBANG = 0x1,
			FT_BIT_MODE_CBUS_BITBANG = 0x20,
			FT_BIT_MODE_FAST_SERIAL = 0x10,
			FT_BIT_MODE_MCU_HOST = 0x8,
			FT_BIT_MODE_MPSSE = 0x2,
			FT_BIT_MODE_RESET = 0x0,
			FT_BIT_MODE_SYNC_BITBANG = 0x4,
			FT_BIT_MODE_SYNC_FIFO = 0x40
		}

		public enum FT_DATA_BITS : byte
		{
			FT_BITS_8 = 8,
			FT_BITS_7 = 7
		}

		public enum FT_FLOW_CONTROL : ushort
		{
			FT_FLOW_NONE = 0x0,
			FT_FLOW_RTS_CTS = 0x100,
			FT_FLOW_DTR_DSR = 0x200,
			FT_FLOW_XON_XOFF = 0x400
		}

		public enum FT_PARITY : byte
		{
			FT_PARITY_NONE,
			FT_PARITY_ODD,
			FT_PARITY_EVEN,
			FT_PARITY_MARK,
			FT_PARITY_SPACE
		}

		/// <summary>
		/// The casts from driver return values below depend on these members keeping their order,
		/// with FT_OK as 0 and each later status one higher.
		/// </summary>
		private enum FT_STATUS : int
		{
			FT_OK,
			FT_INVALID_HANDLE,
			FT_DEVICE_NOT_FOUND,
			FT_DEVICE_NOT_OPENED,
			FT_IO_ERROR,
			FT_INSUFFICIENT_RESOURCES,
			FT_INVALID_PARAMETER,
			FT_INVALID_BAUD_RATE,
			FT_DEVICE_NOT_OPENED_FOR_ERASE,
			FT_DEVICE_NOT_OPENED_FOR_WRITE,
			FT_FAILED_TO_WRITE_DEVICE,
			FT_EEPROM_READ_FAILED,
			FT_EEPROM_WRITE_FAILED,
			FT_EEPROM_ERASE_FAILED,
			FT_EEPROM_NOT_PRESENT,
			FT_EEPROM_NOT_PROGRAMMED,
			FT_INVALID_ARGS,
			FT_NOT_SUPPORTED,
			FT_OTHER_ERROR
		}

		public enum FT_STOP_BITS : byte
		{
			FT_STOP_BITS_1 = 0x0,
			FT_STOP_BITS_2 = 0x2
		}

		/// <summary>
		/// Shared by both factories and guarded by locking on itself. Holding instances weakly lets
		/// an unreferenced FTUSB be collected and later recreated for the same serial number.
		/// </summary>
		private static WeakDictionary<string, FTUSB> m_instances = new WeakDictionary<string, FTUSB>();

		private FT.FTDI m_ftdi;
		private AutoResetEvent m_resetEvent;
		private Thread m_thread;
		/// <summary>
		/// Set by Close and read by the Run thread on each loop pass; Open clears it before
		/// starting the thread.
		/// </summary>
		private bool m_stop;

		private string m_serialNumber;
		/// <summary>
		/// Index of the device for OpenByIndex, or -1 to open by m_serialNumber instead.
		/// </summary>
		private int m_device;

		public delegate void PollingEventHandler(FTUSB source);

		public event PollingEventHandler PollingEvent;
		/// <summary>
		/// Wait time of each Run loop pass in milliseconds. The constructors set -1, which WaitOne
		/// treats as an infinite wait, so PollingEvent then fires only after received data or Close
		/// wakes the thread.
		/// </summary>
		public int PollingPeriodMS { get; set; }

		/// <summary>
		/// Returns the existing live instance for this serial number if there is one, otherwise
		/// creates and registers a new one. All of this happens under the lock, so two callers
		/// can't create two instances for the same serial.
		/// </summary>
		public static FTUSB CreateBySerialNumber(string serialNumber)
		{
			Console.WriteLine("[FTUSB] Create By Serial Number - " + serialNumber);

			lock (m_instances)
			{
				FTUSB instance;
				if (!m_instances.TryGetValue(serialNumber, out instance))
				{
					instance = new FTUSB(serialNumber);
					m_instances.Put(serialNumber, instance);
				}
				return instance;
			}
		}

		/// <summary>
		/// Keyed by serial number like CreateBySerialNumber, so if a live instance for that serial
		/// already exists it is returned unchanged and the device index given here is ignored.
		/// </summary>
		public static FTUSB CreateByDevice(int device, string serialNumber)
		{
			Console.WriteLine($"[FTUSB] Create By Device - {device}, {serialNumber}");

			lock (m_instances)
			{
				FTUSB instance;
				if (!m_instances.TryGetValue(serialNumber, out instance))
				{
					instance = new FTUSB(device, serialNumber);
					m_instances.Put(serialNumber, instance);
				}
				return instance;
			}
		}

		private FTUSB(string serialNumber)
		{
			PollingPeriodMS = -1;

			m_ftdi = new FT.FTDI();
			m_resetEvent = new AutoResetEvent(false);
			m_device = -1;

			m_serialNumber = serialNumber;
		}

		private FTUSB(int device, string serialNumber)
		{
			PollingPeriodMS = -1;

			m_ftdi = new FT.FTDI();
			m_resetEvent = new AutoResetEvent(false);
			m_device = device;

			m_serialNumber = serialNumber;
		}

		public event EventHandler DataReceived;
		public event EventHandler ConnectionLost;

		/// <summary>
		/// Retries the open every 100 ms until it succeeds or timeout_ms has passed; the default
		/// 1000 ms allows about ten attempts. The first attempt runs at once without sleeping. On
		/// failure it throws FTDIException and starts no thread.
		/// </summary>
		public void Open(int timeout_ms = 1000)
		{
			Console.WriteLine($"[FTUSB] Open - {m_device}, {m_serialNumber}");

			FT_STATUS status = FT_STATUS.FT_OK;

			var deadline = Environment.TickCount + timeout_ms;
			var retrying = false;
			do
			{
				if (retrying)
				{
					Thread.Sleep(100);
				}
				else
				{
					retrying = true;
				}

				// A negative index means the instance came from CreateBySerialNumber.
				if (m_device < 0)
				{
					status = (FT_STATUS)m_ftdi.OpenBySerialNumber(m_serialNumber);
				}
				else
				{
					status = (FT_STATUS)m_ftdi.OpenByIndex((uint)m_device);
				}
			}
			while (status != FT_STATUS.FT_OK && Environment.TickCount < deadline);

			if (status != FT_STATUS.FT_OK)
			{
				ThrowFTDIException(status, "FT_OpenEx", m_serialNumber);
				return;
			}

			// Cleared before the thread starts so that Run's loop runs and a later Close goes
			// through its shutdown steps.
			m_stop = false;

			m_thread = new Thread(Run);
			m_thread.Priority = ThreadPriority.Normal;
			m_thread.Name = "FTUSB_RunThread_" + m_serialNumber;
			// As a background thread it does not keep the process alive if Close is never called.
			m_thread.IsBackground = true;
			m_thread.Start();
		}

		private void WriteEEPROM(FT.FTDI.FT232R_EEPROM_STRUCTURE eeprom)
		{
			FT_STATUS status = (FT_STATUS)m_ftdi.WriteFT232REEPROM(eeprom);
			if (status != FT_STATUS.FT_OK)
				ThrowFTDIException(status, "FT_WriteEEPROM", m_serialNumber);

		}

		private FT.FTDI.FT232R_EEPROM_STRUCTURE ReadEEPROM()
		{
			var eeprom = new FT.FTDI.FT232R_EEPROM_STRUCTURE();
			FT_STATUS status = (FT_STATUS)m_ftdi.ReadFT232REEPROM(eeprom);
			if (status != FT_STATUS.FT_OK)
				ThrowFTDIException(status, "FT_ReadEEPROM", m_serialNumber);

			return eeprom;
		}

		private void CyclePort()
		{
			FT_STATUS status = (FT_STATUS)m_ftdi.CyclePort();
			if (status != FT_STATUS.FT_OK)
				ThrowFTDIException(status, "FT_CyclePort", m_serialNumber);
		}

		/// <summary>
		/// Read-modify-write of the FT232R EEPROM: only the serial number field changes, and the
		/// USB port is cycled afterwards. Any failure along the way is rethrown as one
		/// FTDIException that wraps the exception that stopped it.
		/// </summary>
		public void SetSerialNumber(string sn)
        {
			try
			{
				var eeprom = ReadEEPROM();
				eeprom.SerialNumber = sn;
				WriteEEPROM(eeprom);
				CyclePort();
			}
			catch (Exception e)
			{
				throw new FTDIException("Failed to set serial number: " + e.Message, e);
			}
		}

		public void SetBaudRate(uint baudRate)
		{
			FT_STATUS status = FT_STATUS.FT_OK;
			status = (FT_STATUS)m_ftdi.SetBaudRate(baudRate);
			if (status != FT_STATUS.FT_OK)
				ThrowFTDIException(status, "FT_SetBaudRate", m_serialNumber);
		}

		public void SetDataCharacteristics(FT_DATA_BITS wordLength, FT_STOP_BITS stopBits, FT_PARITY parity)
		{
			FT_STATUS status = FT_STATUS.FT_OK;
			status = (FT_STATUS)m_ftdi.SetDataCharacteristics((byte)wordLength, (byte)stopBits, (byte)parity);
			if (status != FT_STATUS.FT_OK)
				ThrowFTDIException(status, "FT_SetDataCharacteristics", m_serialNumber);
		}

		public void SetFlowControl(FT_FLOW_CONTROL flowControl, byte Xon, byte Xoff)
		{
			FT_STATUS status = FT_STATUS.FT_OK;
			status = (FT_STATUS)m_ftdi.SetFlowControl((ushort)flowControl, Xon, Xoff);
			if (status != FT_STATUS.FT_OK)
				ThrowFTDIException(status, "FT_SetFlowControl", m_serialNumber);
		}

		public void SetDTR(bool dtr)
		{
			FT_STATUS status = FT_STATUS.FT_OK;
			status = (FT_STATUS)m_ftdi.SetDTR(dtr);
			if (status != FT_STATUS.FT_OK)
				ThrowFTDIException(status, dtr ? "FT_SetDtr" : "FT_ClrDtr", m_serialNumber);
		}

		public void SetRTS(bool rts)
		{
			FT_STATUS status = FT_STATUS.FT_OK;
			status = (FT_STATUS)m_ftdi.SetRTS(rts);
			if (status != FT_STATUS.FT_OK)
				ThrowFTDIException(status, rts ? "FT_SetRts" : "FT_ClrRts", m_serialNumber);
		}

		public void SetTimeouts(uint readTimeout, uint writeTimeout)
		{
			FT_STATUS status = FT_STATUS.FT_OK;
			status = (FT_STATUS)m_ftdi.SetTimeouts(readTimeout, writeTimeout);
			if (status != FT_STATUS.FT_OK)
				ThrowFTDIException(status, "FT_SetTimeouts", m_serialNumber);
		}

		public void SetLatencyTimer(byte timeout)
		{
			FT_STATUS status = FT_STATUS.FT_OK;
			status = (FT_STATUS)m_ftdi.SetLatency(timeout);
			if (status != FT_STATUS.FT_OK)
				ThrowFTDIException(status, "FT_SetLatencyTimer", m_serialNumber);
		}

		public void InTransferSize(uint inTransferSize)
		{
			FT_STATUS status = FT_STATUS.FT_OK;
			status = (FT_STATUS)m_ftdi.InTransferSize(inTransferSize);
			if (status != FT_STATUS.FT_OK)
				ThrowFTDIException(status, "FT_InTransferSize", m_serialNumber);
		}

		public void SetCharacters(byte eventChar, bool eventCharEnable, byte errorChar, bool errorCharEnable)
		{
			FT_STATUS status = FT_STATUS.FT_OK;
			status = (FT_STATUS)m_ftdi.SetCharacters(eventChar, eventCharEnable, errorChar, errorCharEnable);
			if (status != FT_STATUS.FT_OK)
				ThrowFTDIException(status, "FT_SetChars", m_serialNumber);
		}

		// bitMode {FT_BIT_MODE_ASYNC_BITBANG, FT_BIT_MODE_CBUS_BITBANG, FT_BIT_MODE_FAST_SERIAL, 
		// FT_BIT_MODE_MCU_HOST, FT_BIT_MODE_MPSSE, FT_BIT_MODE_RESET, FT_BIT_MODE_SYNC_BITBANG, FT_BIT_MODE_SYNC_FIFO}
		public void SetBitMode(byte mask, FT_BIT_MODES bitMode)
		{
			Console.WriteLine($"[FTUSB] SetBitMode {bitMode}, Mask: {mask}");

			FT_STATUS status = FT_STATUS.FT_OK;
			status = (FT_STATUS)m_ftdi.SetBitMode(mask, (byte)bitMode);
			if (status != FT_STATUS.FT_OK)
				ThrowFTDIException(status, "FT_SetBitMode", m_serialNumber);

		}

		/// <summary>
		/// mask only seeds the ref argument handed to GetPinStates; the returned byte is whatever
		/// that call leaves in it.
		/// </summary>
		public byte GetBitMode(byte mask = 0x00)
		{
			FT_STATUS status = FT_STATUS.FT_OK;
			byte pinStates = mask;
			status = (FT_STATUS)m_ftdi.GetPinStates(ref pinStates);
			if (status != FT_STATUS.FT_OK)
				ThrowFTDIException(status, "FT_GetBitMode", m_serialNumber);

			return pinStates;
		}

		public bool IsOpen()
		{
			return m_ftdi != null && m_ftdi.IsOpen;
		}

		/// <summary>
		/// Runs its shutdown only once per Open, guarded by m_stop. The driver handle is closed
		/// first, and then the event is set so that a Run thread blocked in WaitOne, even with an
		/// infinite period, wakes, sees m_stop and exits. The close status is checked only after
		/// the thread has been joined, so a failed close still stops the thread before throwing.
		/// </summary>
		public void Close()
		{
			Console.WriteLine($"[FTUSB] Close - {m_device}, {m_serialNumber}");

			if (!m_stop)
			{
				m_stop = true;
				FT_STATUS status = FT_STATUS.FT_OK;

				if (m_ftdi != null)
				{
					status = (FT_STATUS)m_ftdi.Close();
				}

				m_resetEvent.Set();

				// Waits up to 10 seconds. If the thread is still running after that, this is only
				// logged and the reference is dropped anyway.
				if (m_thread != null && !m_thread.Join(10000))
				{
					Console.WriteLine("[FTUSB] Warning: Thread did not exit in time.");
				}
				m_thread = null;

				if (status != FT_STATUS.FT_OK)
				{
					ThrowFTDIException(status, "FT_Close", m_serialNumber);
				}
			}
		}

		/// <summary>
		/// buffer must hold at least bytesToRead bytes; bytesReturned receives the count actually
		/// read.
		/// </summary>
		public void Read(byte[] buffer, uint bytesToRead, ref uint bytesReturned)
		{
			FT_STATUS status = FT_STATUS.FT_OK;
			status = (FT_STATUS)m_ftdi.Read(buffer, bytesToRead, ref bytesReturned);
			if (status != FT_STATUS.FT_OK)
				ThrowFTDIException(status, "FT_Read", m_serialNumber);
		}

		public void Write(byte[] buffer, uint bytesToWrite, ref uint bytesWritten)
		{
			FT_STATUS status = FT_STATUS.FT_OK;
			status = (FT_STATUS)m_ftdi.Write(buffer, (int)bytesToWrite, ref bytesWritten);
			if (status != FT_STATUS.FT_OK)
				ThrowFTDIException(status, "FT_Write", m_serialNumber);
		}

		// NOTE:
		//   A better design might be to use the "InvalidCastException" since this exception *should* only 
		//   thrown in the case that the object is still in use (being garbage collected, perhaps uses P/Invoke inapproriately). 
		//   However, since this is an external app just catch exception and set the value to zero.
		public void GetRxBytesAvailable(ref uint bytesAvailable)
		{
			// An AccessViolationException from the driver call becomes FT_OTHER_ERROR with a count
			// of 0, so callers still get the usual FTDIException rather than the raw fault.
			FT_STATUS status = FT_STATUS.FT_OK;
			try
			{
				status = (FT_STATUS)m_ftdi.GetRxBytesAvailable(ref bytesAvailable);
			}
			catch (AccessViolationException avEx)
			{
				bytesAvailable = 0;
				status = FT_STATUS.FT_OTHER_ERROR;
				Console.WriteLine("FTDI GetRxBytes - AccessViolation Exception: " + avEx.ToString());
			}
			if (status != FT_STATUS.FT_OK)
				ThrowFTDIException(status, "FT_GetQueueStatus", m_serialNumber);
		}

		/// <summary>
		/// Body of the background thread. It registers m_resetEvent for the driver's
		/// receive-character notification, and each pass then waits up to PollingPeriodMS. A signal
		/// raises DataReceived, and PollingEvent runs after every wait unless Close has set m_stop
		/// in the meantime. Both handlers run on this thread, not on the caller's.
		/// </summary>
		private void Run()
		{
			Console.WriteLine($"[FTUSB] Run ({m_device}, {m_serialNumber}) - Thread Started");

			m_ftdi.SetEventNotification(FT.FTDI.FT_EVENTS.FT_EVENT_RXCHAR, m_resetEvent);

			while (!m_stop)
			{
				if (m_resetEvent.WaitOne(PollingPeriodMS, false))
				{
					OnDataReceived(EventArgs.Empty);
				}

				// Rechecks m_stop because the wait may have ended through Close's Set, and that
				// wake should not run another polling callback.
				if (!m_stop && PollingEvent != null)
				{
					PollingEvent(this);
				}
			}

			Console.WriteLine($"[FTUSB] Run ({m_device}, {m_serialNumber}) - Thread Stopped");
		}

		/// <summary>
		/// Always throws; the message carries the status name, the driver function and the serial
		/// number.
		/// </summary>
		private static void ThrowFTDIException(FT_STATUS status, string functionName, string serialNumber)
		{
			throw new FTDIException(
				string.Format(
					"Error {0} in function {1}. (USB serial number: {2})",
					status,
					functionName,
					serialNumber));
		}

		/// <summary>
		/// Exceptions from subscribers are logged and swallowed so they do not escape into the Run
		/// thread's loop.
		/// </summary>
		private void OnDataReceived(EventArgs e)
		{
			try
			{
				if (DataReceived != null)
					DataReceived(this, e);
			}
			catch (Exception ex)
			{
				Console.WriteLine("[FTUSB] (OnDataReceived) - Exception: {0}", ex.ToString());
			}
		}

		private void OnConnectionLost(EventArgs e)
		{
			try
			{
				if (ConnectionLost != null)
					ConnectionLost(this, e);
			}
			catch (Exception ex)
			{
				Console.WriteLine("[FTUSB] (OnConnectionLost) - Exception: {0}", ex.ToString());
			}
		}
	}
}
