/*
 * Describes one measured series: its type, product, point count, enhanced flag, x range and
 * optional transmitter sweep. MeasurementData keeps one per key and duplicates them through the
 * copy constructor.
 */
using System.Text.Json.Serialization;
using Gardezo.Platform;
using Range = Gardezo.Platform.Range;
using Gardezo.Platform.Pim;

namespace Gardezo.BpimCommon
{
    public class MeasurementMetadata
    {
        public MeasurementType Type { get; set; }
        public Product Product { get; set; }
        public int PointCount { get; set; }
        public bool Enhanced { get; set; }
        public Range XRange { get; set; }

        public TransmitterID? TxSweepID { get; set; }
        /// <summary>
        /// TxStep_kHz is not written to JSON.
        /// </summary>
        [JsonIgnore]
        public double? TxStep_kHz { get; set; }

        public MeasurementMetadata(
            MeasurementType type,
            Product product,
            int pointCount = 0,
            bool enhanced = false,
            Range xRange = null,
            TransmitterID? txSweepID = null,
            double? txStep_kHz = null)
        {
            Type = type;
            Product = product;
            PointCount = pointCount;
            Enhanced = enhanced;
            XRange = xRange;
            TxSweepID = txSweepID;
            TxStep_kHz = txStep_kHz;
        }

        /// <summary>
        /// Copies each value; XRange is the same Range object as in m, not a new one.
        /// </summary>
        public MeasurementMetadata(MeasurementMetadata m)
            : this(m.Type, m.Product, m.PointCount, m.Enhanced, m.XRange, m.TxSweepID, m.TxStep_kHz)
        {

        }
    }
}
