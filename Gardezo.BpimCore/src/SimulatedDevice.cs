/*
 * Plain data holder naming a simulated device, its configuration and calibration files, and its
 * simulated front end and transceiver.
 */
using Gardezo.BpimCore.FrontEnd;
using Gardezo.BpimCore.Transceiver;

namespace Gardezo.BpimCore
{
    public class SimulatedDevice
    {
        public string Name;
        public string Model;
        public string SerialNumber;
        public string ConfigurationFile;
        public string CalibrationFile;
        public SimulatedFrontEnd FrontEnd;
        public SimulatedTransceiver Transceiver;
    }
}
