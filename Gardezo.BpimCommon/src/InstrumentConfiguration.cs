/*
 * Describes one instrument's make-up as a tree of settable properties: identity, modules keyed by
 * string, an RtfData block, and the stimulus and response capabilities of each band keyed by
 * string. There is no logic or validation, so values are whatever the filler assigns. Only
 * RxData.Products and RtfData.Products start as empty lists. Every other collection and nested
 * object stays null until set.
 */
using System;
using System.Collections.Generic;
using Gardezo.Platform;
using Gardezo.Platform.Pim;
using Range = Gardezo.Platform.Range;

namespace Gardezo.BpimCommon
{
    public class InstrumentConfiguration
    {
        public string Model { get; set; }
        public string Name { get; set; }
        public string SerialNumber { get; set; }
        public InstrumentType InstrumentType { get; set; }
        public Dictionary<string, Module> Modules { get; set; }
        public RtfData Rtf { get; set; }
        public Dictionary<string, BandData> Bands { get; set; }
        public bool ForwardPimSupported { get; set; }

        public class Module
        {
            public string Model { get; set; }
            public uint BuildStandard { get; set; }
            public string SerialNumber { get; set; }
            /// <summary>
            /// CalDate is nullable and CalDueDate is not, so a module with no due date set reads as
            /// default(DateTime).
            /// </summary>
            public DateTime? CalDate { get; set; }
            public DateTime CalDueDate { get; set; }
        }

        public class BandData
        {
            public StimulusData Stimulus { get; set; }
            public ResponseData Response { get; set; }
        }

        public class StimulusData
        {
            public FrontPort[] Ports { get; set; }
            public double[] SweepSteps_kHz { get; set; }
            public Dictionary<string, TxData> Tx { get; set; }
        }

        public class TxData
        {
            /// <summary>
            /// Units are carried in the property-name suffixes: kHz, dBm and dB.
            /// </summary>
            public Range FrequencyBand_kHz { get; set; }
            public double FrequencyStep_kHz { get; set; }
            public Range PowerRange_dBm { get; set; }
            public double PowerStep_dB { get; set; }
        }

        public class ResponseData
        {
            public FrontPort[] Ports { get; set; }
            public Range FrequencyRange_kHz { get; set; }
            public double[] SweepSteps_kHz { get; set; }
            public RxData Rx { get; set; }
        }

        public class RxData
        {
            public List<Product> Products { get; set; } = new List<Product>();
        }

        public class RtfData
        {
            public string ModelNumber { get; set; }
            public string SerialNumber { get; set; }
            public string FirmwareVersion { get; set; }
            /// <summary>
            /// Unlike Module's dates, this one is held as a string.
            /// </summary>
            public string CalibrationDate { get; set; }
            public Range ReturnLossFrequencyRange_kHz { get; set; }
            public Range Tx1FrequencyRange_kHz { get; set; }
            public Range Tx2FrequencyRange_kHz { get; set; }
            public List<Product> Products { get; set; } = new List<Product>();
        }
    }
}
