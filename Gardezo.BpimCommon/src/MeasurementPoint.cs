/*
 * Holds one plotted point as X and Y, with optional readings for each transmitter keyed by
 * TransmitterID. Both classes have copy constructors that throw ArgumentNullException on null. The
 * point's copy builds a new Tx dictionary of new MeasurementTxData objects, so edits to the copy's
 * transmitter data leave the source untouched.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Gardezo.Platform.Pim;

namespace Gardezo.BpimCommon
{
    public class MeasurementPoint
    {
        public class MeasurementTxData
        {
            /// <summary>
            /// The powerSetpoint_dBm parameter fills PowerSetPoint_dBm.
            /// </summary>
            public MeasurementTxData(bool on, double frequency_kHz, double power_dBm, double powerSetpoint_dBm, double temperature_degC, bool powerOk)
            {
                On = on;
                Frequency_kHz = frequency_kHz;
                Power_dBm = power_dBm;
                PowerSetPoint_dBm = powerSetpoint_dBm;
                Temperature_degC = temperature_degC;
                PowerOk = powerOk;
            }

            public MeasurementTxData(MeasurementTxData data)
            {
                ArgumentNullException.ThrowIfNull(data);
                On = data.On;
                Frequency_kHz = data.Frequency_kHz;
                Power_dBm = data.Power_dBm;
                PowerSetPoint_dBm = data.PowerSetPoint_dBm;
                Temperature_degC = data.Temperature_degC;
                PowerOk = data.PowerOk;
            }

            public bool On { get; set; }
            public double Frequency_kHz { get; set; }
            public double Power_dBm { get; set; }
            public double PowerSetPoint_dBm { get; set; }
            public double Temperature_degC { get; set; }
            public bool PowerOk { get; set; }
        }

        public MeasurementPoint(double x, double y, Dictionary<TransmitterID, MeasurementTxData> tx = null)
        {
            X = x;
            Y = y;
            Tx = tx;
        }

        /// <summary>
        /// A null Tx in the source stays null in the copy rather than becoming an empty dictionary.
        /// </summary>
        public MeasurementPoint(MeasurementPoint point)
        {
            ArgumentNullException.ThrowIfNull(point);
            X = point.X;
            Y = point.Y;
            if (point.Tx != null)
            {
                Tx = new Dictionary<TransmitterID, MeasurementTxData>();
                foreach (var id in point.Tx.Keys)
                {
                    Tx[id] = new MeasurementTxData(point.Tx[id]);
                }
            }
        }

        /// <summary>
        /// Only X and Y appear; transmitter data is left out.
        /// </summary>
        public override string ToString() => $"({X}, {Y})";

        public double X { get; set; }
        public double Y { get; set; }
        /// <summary>
        /// Tx is not written to JSON, so only X and Y are serialised.
        /// </summary>
        [JsonIgnore]
        public Dictionary<TransmitterID, MeasurementTxData> Tx { get; set; }
    }
}
