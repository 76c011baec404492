/*
 * Calibration for one transceiver, loaded by the base class from the file and configuration, with
 * the serial number and file path kept alongside.
 */
using Mirotix.IQACore;

namespace Gardezo.BPIM.Transceiver
{
    public class TransceiverCalibration: Calibration
    {
        public string SerialNumber { get; private set; }
        public string CalFile { get; private set; }

        public TransceiverCalibration(string serialNumber, string calFile, TransceiverConfiguration config)
            : base(calFile, config)
        {
            SerialNumber = serialNumber;
            CalFile = calFile;
        }
    }
}
