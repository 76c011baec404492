/*
 * Describes an instrument's capabilities as plain settable data. It covers the instrument's type
 * and model, its measurement types, its receive and transmit bands keyed by name, its frequency
 * resolution and its measurement-point range. There is no logic or validation, and no property has
 * an initializer, so every list, dictionary and Range stays null until a caller assigns it.
 */
using System.Collections.Generic;
using Gardezo.UnifyShared.Enums;
using Gardezo.Platform;
using Gardezo.Platform.Pim;
using Range = Gardezo.Platform.Range;

namespace Gardezo.UnifyShared
{
    public class Instrument
    {
        public InstrumentType Type
        {
            get;
            set;
        }

        public string Model
        {
            get;
            set;
        }

        public List<MeasurementType> MeasurementTypes
        {
            get;
            set;
        }

        public List<MeasurementType> SupportedMeasurementTypes
        {
            get;
            set;
        }

        /// <summary>
        /// SortedDictionary keeps the bands ordered by their string key under the default string
        /// comparer, so enumeration yields them in key order whatever the insertion order.
        /// </summary>
        public SortedDictionary<string, RxBand> RxBands
        {
            get;
            set;
        }

        public SortedDictionary<string, TxBand> TxBands
        {
            get;
            set;
        }

        /// <summary>
        /// Units are carried in the name suffixes here and in the nested classes: _kHz for
        /// frequency, _dBm for power and _m for distance.
        /// </summary>
        public double FrequencyResolution_kHz
        {
            get;
            set;
        }

        public Range MeasurementPointsRange
        {
            get;
            set;
        }

        public class RxBand
        {
            public string TransceiverConfiguration
            {
                get;
                set;
            }

            public List<int> BandNumbers
            {
                get;
                set;
            }

            public Range FrequencyRange_kHz
            {
                get;
                set;
            }

            public List<FrontPort> Ports
            {
                get;
                set;
            }

            public List<Product> PIMProducts
            {
                get;
                set;
            }

            public List<Product> RTFProducts
            {
                get;
                set;
            }

            /// <summary>
            /// List of RTF models (flavors) that this device supports. If nonempty, then the RTF subtype should be included in CreateRTFMeasurement requests.
            /// </summary>
            public List<string> RTFModels
            {
                get;
                set;
            }

            public double DefaultRTFRange_m
            {
                get;
                set;
            }
        }

        public class TxBand
        {
            public List<int> BandNumbers
            {
                get;
                set;
            }

            /// <summary>
            /// Each transmit band carries two separate frequency ranges and two separate power
            /// ranges, numbered 1 and 2. DefaultFrequency1_kHz and DefaultFrequency2_kHz map each
            /// Product to a default frequency under the same number.
            /// </summary>
            public Range FrequencyRange1_kHz
            {
                get;
                set;
            }

            public Range FrequencyRange2_kHz
            {
                get;
                set;
            }

            public Range PowerRange1_dBm
            {
                get;
                set;
            }

            public Range PowerRange2_dBm
            {
                get;
                set;
            }

            public List<FrontPort> Ports
            {
                get;
                set;
            }

            public Dictionary<Product, double> DefaultFrequency1_kHz
            {
                get;
                set;
            }

            public Dictionary<Product, double> DefaultFrequency2_kHz
            {
                get;
                set;
            }
        }
    }
}
