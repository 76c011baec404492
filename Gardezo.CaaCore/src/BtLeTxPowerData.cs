/*
 * Converts BLE transmit power limits and the RF path gain from tenths into dBm and dB by dividing
 * by 10, and formats them as one log line.
 */
using Gardezo.CaaCore.Enums;


namespace Gardezo.CaaCore
{
    public class BtLeTxPowerData
    {
        public double SupportedMinTxPower_dBm;
        public double SupportedMaxTxPower_dBm;
        public double SetMinTxPower_dBm;
        public double SetMaxTxPower_dBm;
        public double RfPathGain_dB;

        internal BtLeTxPowerData(IwaProtoMan.BtLeTxPowerData btleTxPowerData)
        {
            // Dividing by 10.0 rather than 10 keeps the fraction, e.g. a raw -45 becomes -4.5 dBm
            // instead of -4.
            this.SupportedMinTxPower_dBm = btleTxPowerData.SupportedMin_ddBm / 10.0;
            this.SupportedMaxTxPower_dBm = btleTxPowerData.SupportedMax_ddBm / 10.0;
            this.SetMinTxPower_dBm = btleTxPowerData.SetMin_ddBm / 10.0;
            this.SetMaxTxPower_dBm = btleTxPowerData.SetMax_ddBm / 10.0;
            this.RfPathGain_dB = btleTxPowerData.RfPathGain_ddB / 10.0;
        }

        public override string ToString()
        {
            return $"BTLE Tx power data: Supported Min Power {this.SupportedMinTxPower_dBm}dBm, Supported Max Power {this.SupportedMaxTxPower_dBm}dBm, " +
                $"Set Min Power {this.SetMinTxPower_dBm}dBm, Set Max power {this.SetMaxTxPower_dBm} dBm, RF Path Gain {this.RfPathGain_dB}dB";
        }
    }
}
