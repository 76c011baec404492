/*
 * Wraps an FTD2XX_NET FTDI device handle for one USB device, keyed by serial number. Instances are
 * cached per serial number through weak references, so callers asking for the same serial number
 * share one object while it is still referenced. Open retries opening the device until a timeout,
 * then starts a background thread that waits on a driver event for received characters and raises
 * DataReceived, plus an optional PollingEvent. Close stops that thread and releases the handle.
 * Each configuration and I/O method forwards to the library and turns a non-OK status into an
 * FTDIException naming the failing call.
 */
using System;
using System.Collections.Generic;
using FTD2XX_NET;
using System.Threading;

namespace Gardezo.FTDISharp
{
    public class FTUSB
    {
        /// <summary>
        /// Library status codes are cast straight to this enum, so the members must keep their
        /// numeric order starting at FT_OK = 0.
        /// </summary>
        private enum FT_STATUS
        {
            FT_OK = 0,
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
        };
        /// <summary>
        /// Cast to a byte and passed as the mode argument of SetBitMode.
        /// </summary>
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
        };
        public enum FT_DATA_BITS : byte
        {
            FT_BITS_8 = (byte)8,
            FT_BITS_7 = (byte)7
        };
        /// <summary>
        /// Cast to ushort for the library's SetFlowControl; the Xon and Xoff bytes are passed
        /// alongside it.
        /// </summary>
        public enum FT_FLOW_CONTROL : ushort
        {
            FT_FLOW_NONE = 0x0000,
            FT_FLOW_RTS_CTS = 0x0100,
            FT_FLOW_DTR_DSR = 0x0200,
            FT_FLOW_XON_XOFF = 0x0400
        };
        public enum FT_PARITY : byte
        {
            FT_PARITY_NONE,
            FT_PARITY_ODD,
            FT_PARITY_EVEN,
            FT_PARITY_MARK,
            FT_PARITY_SPACE
        };
        public enum FT_STOP_BITS : byte
        {
            /// <summary>
            /// These raw values are passed as the stop-bit byte to SetDataCharacteristics: 0 for
            /// one stop bit, 2 for two.
            /// </summary>
            FT_STOP_BITS_1 = (byte)0,
            FT_STOP_BITS_2 = (byte)2
        };

        /// <summary>
        /// Wait timeout for the background thread. The default -1 makes WaitOne wait without limit,
        /// so PollingEvent fires only after received data unless this is set to 0 or more.
        /// </summary>
        public int PollingPeriodMS { get; set; } = -1;
        public event PollingEventHandler PollingEvent;
        public delegate void PollingEventHandler(FTUSB source);

        private FTDI m_ftdi;
        private AutoResetEvent m_resetEvent;
        private Thread m_thread;
        /// <summary>
        /// Cleared by Open and set by Close. It tells the background thread to exit and keeps a
        /// second Close from repeating the shutdown.
        /// </summary>
        private bool m_stop;
        private String m_serialNumber;
        /// <summary>
        /// -1 means Open looks the device up by serial number; any other value is the device index
        /// passed to OpenByIndex.
        /// </summary>
        private int m_device;

        /// <summary>
        /// Holds values only through weak references, so the cache does not keep an otherwise
        /// unused FTUSB alive. It has no locking of its own; callers lock m_instances.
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

            /// <summary>
            /// A key whose object was collected reports false, and the caller's Put then replaces
            /// the dead entry.
            /// </summary>
            public bool TryGetValue(TKey key, out TValue value)
            {
                WeakReference weakRef;
                if (!m_items.TryGetValue(key, out weakRef))
                {
                    value = null;
                    return false;
                }

                value = (TValue)weakRef.Target;
                return value != null; // since it's a weak reference, it might have been garbage collected in the meantime
            }
        }

        /// <summary>
        /// Static cache shared by both factory methods, which also use it as their lock object.
        /// </summary>
        private static WeakDictionary<String, FTUSB> m_instances = new WeakDictionary<string, FTUSB>();

        /// <summary>
        /// Returns the cached instance for the serial number if it is still alive, otherwise
        /// creates and caches a new one. The lock keeps two callers from creating two objects for
        /// one serial number.
        /// </summary>
        public static FTUSB CreateBySerialNumber(String serialNumber)
        {
            Console.WriteLine(string.Format("[FTUSB] Create By Serial Number - {0}", serialNumber));
            FTUSB ret;
            lock (m_instances)
            {
                if (!m_instances.TryGetValue(serialNumber, out ret))
                {
                    ret = new FTUSB(serialNumber);
                    m_instances.Put(serialNumber, ret);
                }
            }
            
            return ret;
        }

        /// <summary>
        /// Also keyed by serial number: if an instance for that serial number is alive, it is
        /// returned as is. That includes one made by CreateBySerialNumber, which opens by serial
        /// number rather than by this index.
        /// </summary>
        public static FTUSB CreateByDevice(int device, String serialNumber)
        {
            Console.WriteLine(string.Format("[FTUSB] Create By Device - {0}, {1}", device, serialNumber));
            FTUSB ret;
            lock (m_instances)
            {
                if (!m_instances.TryGetValue(serialNumber, out ret))
                {
                    ret = new FTUSB(device, serialNumber);
                    m_instances.Put(serialNumber, ret);
                }
            }

            return ret;
        }

        /// <summary>
        /// The constructors are private, so instances come only from the two factory methods and
        /// their cache.
        /// </summary>
        private FTUSB(String serialNumber)
        {
            m_ftdi = new FTDI();
            m_resetEvent = new AutoResetEvent(false);
            m_device = -1;
            m_serialNumber = serialNumber;
        }

        private FTUSB(int device, String serialNumber)
        {
            m_ftdi = new FTDI();
            m_resetEvent = new AutoResetEvent(false);
            m_device = device;
            m_serialNumber = serialNumber;
        }

        public event EventHandler DataReceived;

        /// <summary>
        /// Example with the default 1000 ms: the first attempt runs at once, then one about every
        /// 100 ms until the deadline passes, roughly eleven attempts in all. The last status
        /// decides whether Open throws.
        /// </summary>
        public void Open(int timeout_ms = 1000)
        {
            Console.WriteLine(string.Format("[FTUSB] Open - {0}, {1}", m_device, m_serialNumber));
            // Check if device is connected (if not, retry for the specified timeout)
            FT_STATUS status = FT_STATUS.FT_INVALID_HANDLE;
            int timeoutTicks = Environment.TickCount + timeout_ms;
            // Becomes true after the first pass so that only later attempts sleep first.
            bool retrying = false;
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
                if (m_device < 0)
                {
                    status = (FT_STATUS)m_ftdi.OpenBySerialNumber(m_serialNumber);
                }
                else
                {
                    status = (FT_STATUS)m_ftdi.OpenByIndex((uint)m_device);
                }
            } while (status != FT_STATUS.FT_OK && Environment.TickCount < timeoutTicks);

            if (status != FT_STATUS.FT_OK)
            {
                ThrowFTDIException(status, "FT_OpenEx", m_serialNumber);
                return;
            }

            // Reached only after a successful open. The reader thread is a background thread, so
            // it does not keep the process running.
            m_stop = false;
            m_thread = new Thread(new ThreadStart(this.Run));
            m_thread.Priority = ThreadPriority.Normal;
            m_thread.Name = "FTUSB";
            m_thread.IsBackground = true;
            m_thread.Start();
        }

        public static void SetVidPid(uint vid, uint pid)
        {
        }

        public static void GetVidPid(ref uint vid, ref uint pid)
        {
        }

        private void WriteEEPROM(FTDI.FT232R_EEPROM_STRUCTURE eeprom)
        {
            FT_STATUS status = (FT_STATUS)m_ftdi.WriteFT232REEPROM(eeprom);
            if (status != FT_STATUS.FT_OK)
            {
                ThrowFTDIException(status, "FT_WriteEEPROM", m_serialNumber);
            }
        }

        private FTDI.FT232R_EEPROM_STRUCTURE ReadEEPROM()
        {
            FTDI.FT232R_EEPROM_STRUCTURE eeprom = new FTDI.FT232R_EEPROM_STRUCTURE();
            FT_STATUS status = (FT_STATUS)m_ftdi.ReadFT232REEPROM(eeprom);
            if (status != FT_STATUS.FT_OK)
            {
                ThrowFTDIException(status, "FT_ReadEEPROM", m_serialNumber);
            }
            return eeprom;
        }

        private void CyclePort()
        {
            FT_STATUS status = (FT_STATUS)m_ftdi.CyclePort();
            if (status != FT_STATUS.FT_OK)
            {
                ThrowFTDIException(status, "FT_CyclePort", m_serialNumber);
            }
            // Reached only when the cycle succeeded; afterwards IsOpen reports false for this
            // object.
            m_ftdi = null;
        }

        /// <summary>
        /// Reads the FT232R EEPROM, changes only the serial number, writes it back and cycles the
        /// port. Any failure, including an FTDIException from one of the steps, is rethrown as an
        /// FTDIException whose message starts with 'Failed to set serial number'.
        /// </summary>
        public void SetSerialNumber(String sn)
        {
            try
            {
                FTDI.FT232R_EEPROM_STRUCTURE eeprom = ReadEEPROM();
                eeprom.SerialNumber = sn;
                WriteEEPROM(eeprom);
                CyclePort();
            }
            catch (Exception e)
            {
                throw new FTDIException("Failed to set serial number: " + e.Message, e);
            }
        }

        public void SetBaudRate(UInt32 baudRate)
        {
            FT_STATUS status = FT_STATUS.FT_OK;
            status = (FT_STATUS)m_ftdi.SetBaudRate(baudRate);

            if (status != FT_STATUS.FT_OK)
            {
                ThrowFTDIException(status, "FT_SetBaudRate", m_serialNumber);
            }
        }

        public void SetDataCharacteristics(FT_DATA_BITS wordLength, FT_STOP_BITS stopBits, FT_PARITY parity)
        {
            FT_STATUS status = FT_STATUS.FT_OK;
            status = (FT_STATUS)m_ftdi.SetDataCharacteristics((byte)wordLength, (byte)stopBits, (byte)parity);

            if (status != FT_STATUS.FT_OK)
            {
                ThrowFTDIException(status, "FT_SetDataCharacteristics", m_serialNumber);
            }
        }

        public void SetFlowControl(FT_FLOW_CONTROL flowControl, byte Xon, byte Xoff)
        {
            FT_STATUS status = FT_STATUS.FT_OK;
            status = (FT_STATUS)m_ftdi.SetFlowControl((ushort)flowControl, Xon, Xoff);

            if (status != FT_STATUS.FT_OK)
            {
                ThrowFTDIException(status, "FT_SetFlowControl", m_serialNumber);
            }
        }

        public void SetDTR(bool dtr)
        {
            FT_STATUS status = FT_STATUS.FT_OK;
            status = (FT_STATUS)m_ftdi.SetDTR(dtr);
            if (status != FT_STATUS.FT_OK)
            {
                ThrowFTDIException(status, dtr ? "FT_SetDtr" : "FT_ClrDtr", m_serialNumber);
            }
        }

        public void SetRTS(bool rts)
        {
            FT_STATUS status = FT_STATUS.FT_OK;
            status = (FT_STATUS)m_ftdi.SetRTS(rts);
            if (status != FT_STATUS.FT_OK)
            {
                ThrowFTDIException(status, rts ? "FT_SetRts" : "FT_ClrRts", m_serialNumber);
            }
        }

        public void SetTimeouts(UInt32 readTimeout, UInt32 writeTimeout)
        {
            FT_STATUS status = FT_STATUS.FT_OK;
            status = (FT_STATUS)m_ftdi.SetTimeouts(readTimeout, writeTimeout);
            if (status != FT_STATUS.FT_OK)
            {
                ThrowFTDIException(status, "FT_SetTimeouts", m_serialNumber);
            }
        }

        public void SetLatencyTimer(byte timeout)
        {
            FT_STATUS status = FT_STATUS.FT_OK;
            status = (FT_STATUS)m_ftdi.SetLatency(timeout);
            if (status != FT_STATUS.FT_OK)
            {
                ThrowFTDIException(status, "FT_SetLatencyTimer", m_serialNumber);
            }
        }

        public void InTransferSize(UInt32 inTransferSize)
        {
            FT_STATUS status = FT_STATUS.FT_OK;
            status = (FT_STATUS)m_ftdi.InTransferSize(inTransferSize);
            if (status != FT_STATUS.FT_OK)
            {
                ThrowFTDIException(status, "FT_InTransferSize", m_serialNumber);
            }
        }

        public void SetCharacters(byte eventChar, bool eventCharEnable, byte errorChar, bool errorCharEnable)
        {
            FT_STATUS status = FT_STATUS.FT_OK;
            status = (FT_STATUS)m_ftdi.SetCharacters(eventChar, eventCharEnable, errorChar, errorCharEnable);
            if (status != FT_STATUS.FT_OK)
            {
                ThrowFTDIException(status, "FT_SetChars", m_serialNumber);
            }
        }

        public void SetBitMode(byte mask, FT_BIT_MODES bitMode)
        {
            Console.WriteLine(string.Format("[FTUSB] SetBitMode {0}, Mask: {1}", bitMode, mask));
            FT_STATUS status = FT_STATUS.FT_OK;
            status = (FT_STATUS)m_ftdi.SetBitMode(mask, (byte)bitMode);
            if (status != FT_STATUS.FT_OK)
            {
                ThrowFTDIException(status, "FT_SetBitMode", m_serialNumber);
            }
        }

        /// <summary>
        /// Returns the current pin states read from the device; mask only seeds the variable that
        /// the library fills in.
        /// </summary>
        public byte GetBitMode(byte mask = 0)
        {
            FT_STATUS status = FT_STATUS.FT_OK;
            byte pinStates = mask;
            status = (FT_STATUS)m_ftdi.GetPinStates(ref pinStates);
            if (status != FT_STATUS.FT_OK)
            {
                ThrowFTDIException(status, "FT_GetBitMode", m_serialNumber);
            }
            return pinStates;
        }

        /// <summary>
        /// False once CyclePort has dropped the handle; otherwise this is the library's own open
        /// flag.
        /// </summary>
        public bool IsOpen()
        {
            if (m_ftdi != null)
                return m_ftdi.IsOpen;
            else
                return false;
        }

        /// <summary>
        /// Order matters. m_stop is set first, then the handle is closed, then m_resetEvent is set
        /// to wake the thread from WaitOne so it sees m_stop and exits. The thread gets 10 seconds
        /// to finish before Abort, and a close error is thrown only after the thread has been dealt
        /// with.
        /// </summary>
        public void Close()
        {
            Console.WriteLine(string.Format("[FTUSB] Close - {0}, {1}", m_device, m_serialNumber));
            if (!m_stop)
            {
                m_stop = true;
                FT_STATUS status = FT_STATUS.FT_OK;
                if (m_ftdi != null)
                {
                    status = (FT_STATUS)m_ftdi.Close();
                }

                m_resetEvent.Set();
                if (m_thread != null)
                {
                    if (!m_thread.Join(10000))
                    {
                        m_thread.Abort();
                    }
                }
                m_thread = null;
                if (status != FT_STATUS.FT_OK)
                {
                    ThrowFTDIException(status, "FT_Close", m_serialNumber);
                }
            }
        }

        public void Read(byte[] buffer, UInt32 bytesToRead, ref UInt32 bytesReturned)
        {
            FT_STATUS status = FT_STATUS.FT_OK;
            status = (FT_STATUS)m_ftdi.Read(buffer, bytesToRead, ref bytesReturned);
            if (status != FT_STATUS.FT_OK)
            {
                ThrowFTDIException(status, "FT_Read", m_serialNumber);
            }
        }

        public void Write(byte[] buffer, UInt32 bytesToWrite, ref UInt32 bytesWritten)
        {
            FT_STATUS status = FT_STATUS.FT_OK;
            status = (FT_STATUS)m_ftdi.Write(buffer, (int)bytesToWrite, ref bytesWritten);
            if (status != FT_STATUS.FT_OK)
            {
                ThrowFTDIException(status, "FT_Write", m_serialNumber);
            }
        }

        /// <summary>
        /// Fills in the number of bytes waiting in the receive queue; errors are reported under the
        /// name FT_GetQueueStatus.
        /// </summary>
        public void GetRxBytesAvailable(ref UInt32 bytesAvailable)
        {
            FT_STATUS status = FT_STATUS.FT_OK;
            status = (FT_STATUS)m_ftdi.GetRxBytesAvailable(ref bytesAvailable);
            if (status != FT_STATUS.FT_OK)
            {
                ThrowFTDIException(status, "FT_GetQueueStatus", m_serialNumber);
            }
        }

        /// <summary>
        /// Registers m_resetEvent with the driver for received-character events, then loops until
        /// m_stop. A signalled wait raises DataReceived, and after each wake or timeout
        /// PollingEvent runs unless a stop was requested meanwhile. An AutoResetEvent clears itself
        /// on each wake, so several arrivals before one wait produce a single DataReceived.
        /// </summary>
        private void Run()
        {
            Console.WriteLine(string.Format("[FTUSB] Run ({0}, {1}) - Thread Started", m_device, m_serialNumber));
            m_ftdi.SetEventNotification(
                FTDI.FT_EVENTS.FT_EVENT_RXCHAR,
                m_resetEvent);

            while (!m_stop)
            {
                if (m_resetEvent.WaitOne(PollingPeriodMS, false))
                {
                    OnDataReceived(EventArgs.Empty);
                }
                // Checked again because Close may set m_stop while the thread was waiting.
                if (!m_stop && PollingEvent != null)
                {
                    PollingEvent(this);
                }
            }
            Console.WriteLine(string.Format("[FTUSB] Run ({0}, {1}) - Thread Stopped", m_device, m_serialNumber));
        }

        /// <summary>
        /// Always throws. The message names the status, the failing call and the serial number,
        /// e.g. 'Error FT_DEVICE_NOT_FOUND in function FT_OpenEx. (USB serial number: ...)'.
        /// </summary>
        private static void ThrowFTDIException(FT_STATUS status, String functionName, string serialNumber)
        {
            throw new FTDIException(String.Format("Error {0} in function {1}. (USB serial number: {2})",
                                    status, functionName, serialNumber));
        }        

        /// <summary>
        /// Copies the delegate to a local so an unsubscribe between the null check and the call
        /// cannot null it. Handler exceptions are logged so they do not end the background thread.
        /// </summary>
        private void OnDataReceived(EventArgs e)
        {
            try
            {
                EventHandler handler = DataReceived;
                if (handler != null)
                {
                    handler(this, e);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[FTUSB] (OnDataReceived) - Exception: {0}", ex.ToString());
            }
        }
    }
}
