/*
 * Describes an instrument model: its type, the measurement types it supports, its RxBand and
 * TxBand lists, and its frequency resolution in kHz.
 */
using System;
using System.Collections.Generic;

namespace Gardezo.UnifyApi
{
    public class Instrument
    {
        public InstrumentType Type { get; set; }
        public string Model { get; set; }
        public IList<MeasurementType> MeasurementTypes { get; set; }
        public IList<RxBand> RxBands { get; set; }
        public IList<TxBand> TxBands { get; set; }
        public double FrequencyResolution_kHz { get; set; }
    }
}
