using Gardezo.AISGModem;
using Gardezo.AisgLibrary;

namespace Mirotix.AISG.Library
{
    /// <summary>
    /// The TransmitLevelTestController class is responsible for running the transmit level test function.
    /// </summary>
    public class TransmitLevelTestController
    {
        public bool Test(AISGModem modem, AISGLog theLog)
        {
            AISGModem port = modem;

            try
            {
                // Open the device in spectrum test mode
                port.Open();
                // The mode must be set after Open, as in the other controllers.
                port.Mode = InterfaceMode.SpectrumTest;

                port.FillTxBuffer(0x00, 50, 50);

                // Power-good is read after an initial fill so the line has been driven before
                // sampling.
                bool detectedPowerGood = port.PowerGood;

                // This loops until a short fill returns true; the power-good value from the last
                // pass is returned.
                do
                {
                    detectedPowerGood = port.PowerGood;
                }
                while (!port.FillTxBuffer(0x00, 5, 50));

                return detectedPowerGood;
            }
            finally
            {
                port.Close();
                // Clearing the local variable has no effect on the caller's reference.
                port = null;
            }
        }
    }
}
