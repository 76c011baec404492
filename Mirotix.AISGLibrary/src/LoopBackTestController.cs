/*
 * Runs a loopback check on an AISGModem: it opens the port in a loop mode at the chosen level,
 * writes a fixed test pattern, and waits half a second while the data handler compares each echoed
 * byte with the pattern. Then it closes the port and judges the result. The handler and Test share
 * three fields that are reset before each write. At -12dBm success means the whole pattern came
 * back unchanged; at -18dBm success means nothing valid came back. An optional preamble first
 * writes a fixed packet three times in spectrum test mode.
 */
using System;
using System.Threading;
using Gardezo.AISGModem;
using Gardezo.AisgLibrary;

namespace Mirotix.AISG.Library
{
    /// <summary>
    /// Controller to perform the loopback test function.
    /// </summary>
    public class LoopBackTestController
    {
        /* *** MEMBER VARIABLES *** */
        byte[] _TestData = new byte[] { 0x55, 0x55, 0x55, 0x01, 0x02, 0x04, 0x08, 0x10, 0x20, 0x40, 0x80, 0x00, 0x00, 0x00 };
        /// <summary>
        /// Written three times as the optional preamble; it takes no part in the comparison.
        /// </summary>
        byte[] m_aisgPacket = { 0x7E, 0xFF, 0xBF, 0x81, 0xF0, 0x06, 0x01, 0x01, 0x00, 0x03, 0x01, 0xFF, 0x53, 0xCA, 0x7E };
        private bool _ErrorReceived;
        private bool _DataReceived;
        /// <summary>
        /// Position in _TestData of the next echoed byte to compare; reaching _TestData.Length
        /// means every byte has come back.
        /// </summary>
        private int _ReceivedIndex;
        private AISGLog _Log;

        public bool Test(AISGModem port, TestLevel level, AISGLog theLog)
        {
            // Runs the test without the spectrum preamble.
            return Test(port, level, theLog, false);
        }

        /// <summary>
        /// Perform a loopback test on a serial port at the specified transmit level
        /// </summary>
        /// <param name="port">Serial port to perform loopback with</param>
        /// <param name="level">Transmit level to run the test at (-12dBm or &lt; -18dBm)</param>
        /// <param name="theLog">Log receiving the test messages</param>
        /// <param name="spectrumPreamble">Whether or not to send spectrum data to precede the test (needed for Gardezo devices only, defaults to false)</param>
        /// <returns>Whether the loopback test was successful</returns>
        public bool Test(AISGModem port, TestLevel level, AISGLog theLog, bool spectrumPreamble)
        {
            _Log = theLog;

            AISGModem rawPort = port;

            try
            {
                if (spectrumPreamble)
                {
                    // The preamble opens and closes the port on its own, so the port is reopened
                    // below in a loop mode.
                    rawPort.Open();
                    rawPort.Mode = InterfaceMode.SpectrumTest;
                    rawPort.Stream.Write(m_aisgPacket, 0, m_aisgPacket.Length);
                    rawPort.Stream.Write(m_aisgPacket, 0, m_aisgPacket.Length);
                    rawPort.Stream.Write(m_aisgPacket, 0, m_aisgPacket.Length);
                    rawPort.Close();
                }

                rawPort.Open();

                switch (level)
                {
                    case LoopBackTestController.TestLevel.Minus12dBm:
                        rawPort.Mode = InterfaceMode.Loop12dBm;
                        _Log.LogControllerMessage(DateTime.Now, "Loopback Test Level", "Performing AISG Loopback Test at -12dbm.");
                        break;
                    case LoopBackTestController.TestLevel.Minus18dBm:
                        rawPort.Mode = InterfaceMode.Loop18dBm;
                        _Log.LogControllerMessage(DateTime.Now, "Loopback Test Level", "Performing AISG Loopback Test at -18dbm.");
                        break;
                }

                // The handler is added on every run and removed again when the run finishes.
                rawPort.DataAvailable += new AISGModem.DataAvailableHandler(OnPortDataAvailable);

                // Reset before the write so results from a previous run cannot carry over; the
                // handler is already attached, so echo arriving right after the write is counted.
                _ErrorReceived = false;
                _DataReceived = false;
                _ReceivedIndex = 0;

                _Log.LogHDLCFrameTransmitted(DateTime.Now, AISGProtocolVersion.NotDefined, "Loopback Transmit", "Transmitting data for loopback test", _TestData);

                rawPort.Stream.Write(_TestData, 0, _TestData.Length);

                // Only what arrives within these 500 ms is judged, since the port is closed and
                // the handler removed afterwards.
                System.Threading.Thread.Sleep(500);

                rawPort.Close();

                if (level == LoopBackTestController.TestLevel.Minus12dBm)
                {
                    // All three must hold: some data, no mismatch, and the full pattern compared.
                    // Example: a single corrupt byte sets _ErrorReceived and fails the test even
                    // if every other byte matches.
                    if (_DataReceived && !_ErrorReceived && _ReceivedIndex >= _TestData.Length)
                    {
                        _Log.LogControllerMessage(DateTime.Now, "Loopback Finished", "Loopback test received correct data.");
                        return true;
                    }

                    _Log.LogControllerMessage(DateTime.Now, "Loopback Finished", "Loopback test did not receive correct data.");
                    return false;
                }
                else
                {
                    // At this level the outcome is inverted: no data or a mismatched echo returns
                    // true, while data with no mismatch returns false.
                    if (!_DataReceived || _ErrorReceived)
                    {
                        _Log.LogControllerMessage(DateTime.Now, "Loopback Finished", "Loopback test received no valid data.");
                        return true;
                    }

                    _Log.LogControllerMessage(DateTime.Now, "Loopback Finished", "Loopback test received valid data.");
                    return false;
                }
            }
            finally
            {
                // Runs even when an open, a mode change or a write throws, so the handler never
                // stays attached after a run.
                rawPort.DataAvailable -= new AISGModem.DataAvailableHandler(OnPortDataAvailable);
                rawPort.Close();
            }
        }

        private void OnPortDataAvailable(AISGModem sender)
        {
            int readLength = 1024;
            byte[] buffer = new byte[readLength];


            // Reads up to 1024 bytes each time the port signals that data is available.
            int actuallyRead = sender.Stream.Read(buffer, 0, readLength);

            if (actuallyRead > 0)
                Port_DataReceived(buffer, actuallyRead);
        }

        private void Port_DataReceived(byte[] data, int dataLength)
        {
            if (data != null && dataLength > 0)
            {
                _DataReceived = true;

                byte[] computedData = new byte[dataLength];
                Array.Copy(data, 0, computedData, 0, computedData.Length);

                _Log.LogHDLCFrameReceived(DateTime.Now, AISGProtocolVersion.NotDefined, "Loopback Receive", "Data received in loopback test", computedData);

                // Compares against the pattern from where the previous chunk stopped and ignores
                // bytes beyond its end. Example: chunks of 10 and 6 bytes compare pattern
                // positions 0 to 9, then 10 onward until the pattern runs out.
                for (int i = 0; i < computedData.Length; i++)
                {
                    if (_ReceivedIndex >= _TestData.Length)
                        break;

                    if (_TestData[_ReceivedIndex++] != data[i])
                        _ErrorReceived = true;
                }
            }
        }

        /// <summary>
        /// Available transmit levels for the loopback test
        /// </summary>
        public enum TestLevel
        {
            Minus12dBm = 0,
            Minus18dBm
        }
    }
}
