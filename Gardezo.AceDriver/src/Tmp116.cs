using Gardezo.McpUsb;
using System;

namespace Gardezo.AceDriver
{
    /// <summary>
    /// Register pointer values written as the first byte of every access.
    /// </summary>
    public enum TmpRegisters : byte
    {
        Temperature = 0x00,
        Control = 0x01,
        HighLimit = 0x02,
        LowLimit = 0x03,
        DeviceId = 0x04
    }

    /// <summary>
    /// 7-bit I2C addresses selected by how the ADD0 pin is strapped.
    /// </summary>
    public enum TmpAddress : ushort
    {
        TmpGnd = 72,        // ADD0 pin to Ground
        TmpVcc = 73,        // ADD0 pin to Vcc
        TmpSda = 74,        // ADD0 pin to SDA
        TmpScl = 75         // ADD0 pin to SCL
    }

    public enum TmpMod : byte
    {
        ModCc = 0,          // Continuous Conversion
        ModShutdown = 1,    // Shutdown Mode
        ModCcrb = 2,        // Continuous Conversion + Register Backup (EEPROM used to back up register settings in the event of a power event)
        ModOs = 3,          // One-shot
    }

    public enum TmpConv : byte
    {
        Conv15ms = 0,
        Conv125ms = 1,
        Conv250ms = 2,
        Conv500ms = 3,
        Conv1s = 4,
        Conv4s = 5,
        Conv8s = 6,
        Conv16s = 7
    }

    public enum TmpAvg : byte
    {
        AvgNone = 0,
        Avg8 = 1,
        Avg32 = 2,
        Avg64 = 3
    }

    /// <summary>
    /// Driver for the sensor over the bridge's I2C link. Public calls hold m_lock so pointer writes
    /// and the reads that follow them stay paired.
    /// </summary>
    public class Tmp116
    {
        private IMcpUsbDriver m_mcpUsb;
        private ushort m_deviceAddress = (ushort)TmpAddress.TmpGnd;
        private readonly object m_lock = new object();

        TmpConv m_setConv;
        TmpMod m_setMod;
        TmpAvg m_setAvg;

        private byte m_conv;
        private byte m_mod;
        private byte m_avg;
        private byte m_flags;
        /// <summary>
        /// Caches the device's register pointer so repeated reads of the same register skip the
        /// one-byte pointer write. Null forces the first write.
        /// </summary>
        private TmpRegisters? m_currentRegister;

        public delegate void Tmp116Alarm(double? temperatureDegC);
        public event Tmp116Alarm? HighAlarm;
        public event Tmp116Alarm? LowAlarm;

        private readonly TmpMod m_mode;
        private readonly TmpConv m_conversion;
        private readonly TmpAvg m_average;

        public Tmp116(
            IMcpUsbDriver mcpUsb,
            TmpAddress deviceAddress,
            TmpMod mode,
            TmpConv conversion,
            TmpAvg average)
        {
            m_mcpUsb = mcpUsb;
            m_deviceAddress = (ushort)deviceAddress;
            m_mode = mode;
            m_conversion = conversion;
            m_average = average;
        }

        public double? TemperatureDegC { get; private set; } = null;

        public double? TemperatureDegF { get; private set; } = null;

        public double HighAlarmVal { get; set; }

        public double LowAlarmVal { get; set; }

        /// <summary>
        /// Order matters. The control read fills the cached fields before they are rewritten, and
        /// the alarm limits are read back into the properties. The final temperature read leaves
        /// the pointer on Temperature.
        /// </summary>
        public void Init()
        { 
            lock (m_lock)
            {
                if (!ReadControlRegister())
                {
                    throw new AceException("Failed to read temperature sensor control register while initialising");
                }

                if (!SetControlRegister(m_mode, m_conversion, m_average))
                {
                    throw new AceException("Failed to initialise temperature control register");
                }

                HighAlarmVal = ReadHighAlarm();
                LowAlarmVal = ReadLowAlarm();

                // Read the temperature register to clear it
                if (!ClearTemperatureRegister())
                {
                    throw new AceException("Failed to clear temperature sensor temperature sensor while initialising");
                }
            }
        }

        /// <summary>
        /// Read the Temperature register of the TMP116 and set the DegC and DegF values
        /// </summary>
        public void ReadTemperatue()
        {
            lock (m_lock)
            {
                try
                {
                    byte[] readArr = new byte[2];

                    if (!ReadControlRegister())
                    {
                        throw new AceException("Failed to read temperature sensor control register");
                    }

                    // m_flags bit 0 is control-register bit 13. Without it, no temperature is read
                    // and the previous values are kept.
                    if ((m_flags & 0x01) == 1)
                    {
                        if (!ReadRegister(TmpRegisters.Temperature, ref readArr))
                        {
                            throw new AceException("Failed to read temperature sensor's temperature register");
                        }

                        UInt16 rawTemp = BitConverter.ToUInt16(readArr, 0);

                        // Big-endian two's complement, 1/128 °C per count. For example, 0x0C80 is
                        // 3200 × 0.0078125 = 25.0 °C, which becomes 77.0 °F. 0xFF80 is -128
                        // counts, or -1.0 °C.
                        TemperatureDegC = ((short)(readArr[0] * 256 + readArr[1]) * 0.0078125);
                        TemperatureDegF = TemperatureDegC * 1.8 + 32;

                        // Flag bit 2 (register bit 15) raises HighAlarm. Flag bit 1 (register bit
                        // 14) is checked only when the high flag is clear, so at most one alarm
                        // fires per read.
                        if (((m_flags >> 2) & 0x01) == 1)
                        {
                            HighAlarm?.Invoke(TemperatureDegC);
                        }
                        else if (((m_flags >> 1) & 0x01) == 1)
                        {
                            LowAlarm?.Invoke(TemperatureDegC);
                        }
                    }
                    else if (m_mod == (int)TmpMod.ModShutdown)
                    {
                        throw new Exception("Temperature sensor is in shutdown mode");
                    }
                }
                catch
                {
                    TemperatureDegC = null;
                    TemperatureDegF = null;
                    throw;
                }
            }
        }

        /// <summary>
        /// Set the high alarm value
        /// </summary>
        /// <param name="setVal">Alarm Value</param>
        /// <returns>Setting Value</returns>
        /// <exception cref="AceException"></exception>
        public double SetHighAlarm(double setVal)
        {
            lock (m_lock)
            {
                double alarmValue = 0;

                if (!SetAlarm(TmpRegisters.HighLimit, setVal))
                {
                    throw new AceException("Failed to set high alarm");
                }
                if (!ReadAlarm(TmpRegisters.HighLimit, ref alarmValue))
                {
                    throw new AceException("Failed to read high alarm after setting it");
                }
                return alarmValue;
            }
        }

        /// <summary>
        /// Set the low alarm value
        /// </summary>
        /// <param name="setVal">Alarm Value</param>
        /// <returns>Setting Value</returns>
        /// <exception cref="AceException"></exception>
        public double SetLowAlarm(double setVal)
        {
            lock (m_lock)
            {
                double alarmValue = 0;

                if (!SetAlarm(TmpRegisters.LowLimit, setVal))
                {
                    throw new AceException("Failed to set low alarm");
                }
                if (!ReadAlarm(TmpRegisters.LowLimit, ref alarmValue))
                {
                    throw new AceException("Failed to read low alarm after setting it");
                }
                return alarmValue;
            }
        }

        /// <summary>
        /// Read the High Alarm value
        /// </summary>
        /// <returns>High Alarm Value</returns>
        /// <exception cref="AceException">Failed to read setting</exception>
        public double ReadHighAlarm()
        {
            lock (m_lock)
            {
                double alarmValue = 0;
                if (!ReadAlarm(TmpRegisters.HighLimit, ref alarmValue))
                {
                    throw new AceException("Failed to read high alarm");
                }
                return alarmValue;
            }
        }

        /// <summary>
        /// Read the Low Alarm value
        /// </summary>
        /// <returns>Low Alarm Value</returns>
        /// <exception cref="AceException">Failed to read low alarm setting</exception>
        public double ReadLowAlarm()
        {
            lock (m_lock)
            {
                double alarmValue = 0;

                if (!ReadAlarm(TmpRegisters.LowLimit, ref alarmValue))
                {
                    throw new AceException("Failed to read low alarm");
                }
                return alarmValue;
            }
        }

        /// <summary>
        /// Read the temperature register (used to clear it)
        /// </summary>
        /// <returns>true/false</returns>
        private bool ClearTemperatureRegister()
        {
            const int Count = 2;
            byte[] temperatureRegRead = new byte[Count];

            return ReadRegister(TmpRegisters.Temperature, ref temperatureRegRead);
        }

        /// <summary>
        /// Set the current register in the device
        /// </summary>
        /// <param name="register">Register to set</param>
        /// <returns>True/False (Success/Failure)</returns>
        private bool SetCurrentRegister(TmpRegisters register)
        {
            if (m_currentRegister == register)
            {
                return true;
            }

            byte[] writeArr = new byte[1] { ((byte)register) };

            if (m_mcpUsb.I2c.Write(m_deviceAddress, ref writeArr, (uint)writeArr.Length))
            {
                m_currentRegister = register;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Set the control register values
        /// </summary>
        /// <param name="mode">TMP116.TmpMod</param>
        /// <param name="conversion">TMP116.TmpConv</param>
        /// <param name="average">TMP116.TmpAvg</param>
        /// <returns>True/False</returns>
        private bool SetControlRegister(TmpMod mode, TmpConv conversion, TmpAvg average)
        {
            UInt16 setValue = 0x00;
            UInt16 mask = 0xFF;

            // Build write buffer
            byte[] writeArr = new byte[3];

            // Set avg
            m_setAvg = average;

            // Set conversion
            m_setConv = conversion;

            // Set mode
            m_setMod = mode;

            // Set mode bits in setValue
            setValue |= (UInt16)(((byte)mode & 0x03) << 10);

            // Set conversion bits in setValue
            setValue |= (UInt16)(((byte)conversion & 0x07) << 7);

            // Set averaging bits in setValue
            setValue |= (UInt16)(((byte)average & 0x03) << 5);

            // Set high alert in setValue
            setValue |= (1 << 2);

            // First byte is writeArr buffer in the control register pointer number
            writeArr[0] = (byte)TmpRegisters.Control;

            // Writing the tmp sensors control register - multipe bits require data to be sent seperately
            writeArr[1] = (byte)((setValue >> 8));
            // The register takes the high byte first. mask keeps only the low byte.
            writeArr[2] = (byte)((setValue & mask));

            return m_mcpUsb.I2c.Write(m_deviceAddress, ref writeArr, (uint)writeArr.Length);
        }

        /// <summary>
        /// Read the TMP116's register
        /// </summary>
        /// <param name="register">Register to read</param>
        /// <param name="readData">Reference to the array to store read data into</param>
        /// <returns>True/False</returns>
        private bool ReadRegister(TmpRegisters register, ref byte[] readData)
        {
            // Stops without a bus read if the pointer write fails.
            return
                SetCurrentRegister(register) &&
                m_mcpUsb.I2c.Read(m_deviceAddress, ref readData, (uint)readData.Length);
        }

        /// <summary>
        /// Read the TMP116's Control Register
        /// </summary>
        /// <returns>True/False on Success/Failure</returns>
        private bool ReadControlRegister()
        {
            byte[] readData = new byte[2];
            if (ReadRegister(TmpRegisters.Control, ref readData))
            {
                // Swap index 0 and 1
                var swap = readData[1];
                readData[1] = readData[0];
                readData[0] = swap;

                UInt16 readValue = BitConverter.ToUInt16(readData, 0);

                // The top three bits are status flags. They are re-read on every temperature poll.
                m_flags = (byte)((readValue >> 13) & 0x07);
                m_mod = (byte)((readValue >> 10) & 0x03);
                m_conv = (byte)((readValue >> 7) & 0x07);
                m_avg = (byte)((readValue >> 5) & 0x03);

                return true;
            }

            return false;
        }

        /// <summary>
        /// Read the alarm registers
        /// </summary>
        /// <param name="areg">TMP116 register</param>
        /// <param name="alarmValue">Alarm Value</param>
        /// <returns>Success or Failure</returns>
        private bool ReadAlarm(TmpRegisters areg, ref double alarmValue)
        {
            byte[] readArr = new byte[2];
            if (ReadRegister(areg, ref readArr))
            {
                UInt16 rawValue = BitConverter.ToUInt16(readArr, 0);

                const double multiplier = (7.8125e-3);

                // Same scale as the temperature register. For example, bytes 0x0F, 0x00 give 3840
                // × 0.0078125 = 30.0 °C.
                alarmValue = ((short)(readArr[0] * 256 + readArr[1]) * multiplier);

                return true;
            }
            return false;
        }

        /// <summary>
        /// Set the high or low alarm register
        /// </summary>
        /// <param name="areg">High or Low TMP116 register</param>
        /// <param name="alarmVal">Value to set</param>
        /// <returns>true/false</returns>
        private bool SetAlarm(TmpRegisters areg, double alarmVal)
        {
            const double divider = (7.8125e-3);
            // Cast truncation toward zero. For example, 30.0 gives 3840 (0x0F00), and 30.005 also
            // gives 3840. Values outside the 16-bit range do not fit this format.
            short shortValue = (short)((alarmVal / divider));

            byte[] writeArr = new byte[3];

            writeArr[0] = (byte)areg;
            // The limit is sent high byte first after the pointer byte, in the same order it is
            // read back.
            writeArr[1] = (byte)((shortValue >> 8) & 0xff);
            writeArr[2] = (byte)(shortValue & 0xff);

            return m_mcpUsb.I2c.Write(m_deviceAddress, ref writeArr, (uint)writeArr.Length);
        }
    }
}
