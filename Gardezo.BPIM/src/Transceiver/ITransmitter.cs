/*
 * Declares one transmitter, with settable on, enable, HPA, power setpoint, cable loss and
 * frequency values, and read-only state, power and temperature.
 */
using Mirotix.IQACore;

namespace Gardezo.BPIM.Transceiver
{
    #region Interfaces...

    public interface ITransmitter
    {
        TxState State { get; }

        bool On { get; set; }

        bool Enabled { get; set; }
        bool HPAOn { get; set; }

        double PowerSetpoint_dBm { get; set; }
        double TestPortCableLoss_dB { get; set; }
        double Frequency_kHz { get; set; }

        /// <summary>
        /// Nullable, so the transmitter may report no power reading.
        /// </summary>
        double? Power_dBm { get; }

        bool PowerOK { get; }

        double Temperature_degC { get; }
    }

    #endregion
}
