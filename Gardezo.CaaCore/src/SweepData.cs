/*
 * Holds one analyzer sweep. Each point has a frequency or time, arrays of raw and calibrated
 * values indexed by port, and the LO injection side each port used, alongside timing, state and
 * iteration metadata. An instance is built in one of three ways: unpacked from a device port
 * packet's flat sample and bit arrays, copied from another instance, or loaded from XML by Read.
 * Append merges chunks: data of the current iteration is added on, and data of the next iteration
 * replaces what was held. TimeMode chooses whether Times_ms or Frequencies_kHz is the axis that
 * Count and the packet unpacking follow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.IO;
using Gardezo.CaaCore.Enums;
using Gardezo.Platform;
using System.Collections.Concurrent;
using Range = Gardezo.Platform.Range;

namespace Gardezo.CaaCore
{
	public class SweepData : EventArgs
	{
        public string Identifier;
		public bool Complete;
		public uint SweepIteration;
		public AdcMode Mode;
		public int NumberPorts;
        /// <summary>
        /// One array per point with one entry per port, telling whether that sample used low-side
        /// or high-side LO injection.
        /// </summary>
        public List<CaaCommon.LoInjectionSide[]> LoInjectionSide;
        public List<double> Frequencies_kHz;
        public List<double> Times_ms;
        public bool TimeMode;
        /// <summary>
        /// One array per point, indexed by port; the port-packet constructor sizes each to
        /// NumberPorts, and Read sizes each to four or one by ADC mode.
        /// </summary>
        public List<double[]> RawValues;
        public List<double[]> CalibratedValues;
        public uint SweepDataStart_ms;
        public uint SweepDataDuration_ms;
        public bool PollDataUpdated;
        public Range SweepRange_kHz;
        public CaaCommon.InstrumentState InstrumentState;
        public double? ReceiverTemperature_C;
        /// <summary>
        /// Append ORs this across chunks of one iteration and clears it when a new iteration
        /// starts.
        /// </summary>
        public bool OutOfSync;

        /// <summary>
        /// Length of the device's flat Data array when built from a port packet; zero from the
        /// other constructors unless copied.
        /// </summary>
        public int MaxDataSize = 0;

		/// <summary>
		/// Leaves every list field null, so Count, Clear and Append fail until the lists are
		/// assigned; Read assigns the frequency, time and value lists but not LoInjectionSide.
		/// </summary>
		public SweepData()
		{ }
		
        /// <summary>
        /// Starts an empty sweep: iteration 0, one port, all lists empty, no range, instrument
        /// state Init.
        /// </summary>
        internal SweepData(string identifier)
		{
            Identifier = identifier;
			Complete = false;
            SweepIteration = 0;
            Mode = AdcMode.AllPorts;
            NumberPorts = 1;
            LoInjectionSide = new List<CaaCommon.LoInjectionSide[]>();
			Frequencies_kHz = new List<double>();
            Times_ms = new List<double>();
            TimeMode = false;
			RawValues = new List<double[]>();
            CalibratedValues = new List<double[]>();
            SweepDataStart_ms = 0;
            SweepDataDuration_ms = 0;
			PollDataUpdated = false;
            SweepRange_kHz = null;
			OutOfSync = false;
            InstrumentState = Gardezo.CaaCommon.InstrumentState.Init;
            MaxDataSize = 0;
		}

        /// <summary>
        /// Copies every field except Identifier, which comes from the argument; a null source gives
        /// the empty sweep of the constructor above. The lists are new, but the arrays they hold
        /// are the same objects as in the source, so changing an element changes both.
        /// </summary>
        internal SweepData(string identifier, SweepData data) : this(identifier)
		{
			if ( data != null )
			{
				Complete = data.Complete;
				SweepIteration = data.SweepIteration;
				Mode = data.Mode;
				NumberPorts = data.NumberPorts;
                foreach (var value in data.Frequencies_kHz) Frequencies_kHz.Add(value);
                foreach (var value in data.Times_ms) Times_ms.Add(value);
				foreach (var value in data.RawValues) RawValues.Add(value);
                foreach (var value in data.CalibratedValues) CalibratedValues.Add(value);
                foreach (var value in data.LoInjectionSide) LoInjectionSide.Add(value);
                SweepDataStart_ms = data.SweepDataStart_ms;
                SweepDataDuration_ms = data.SweepDataDuration_ms;
                PollDataUpdated = data.PollDataUpdated;
                SweepRange_kHz = data.SweepRange_kHz;
                OutOfSync = data.OutOfSync;
                InstrumentState = data.InstrumentState;
                TimeMode = data.TimeMode;
                MaxDataSize = data.MaxDataSize;
			}
		}

        internal SweepData(string identifier, CaaPortSweepData data) : this(identifier)
		{
            if ( data == null )
                throw new ArgumentNullException("data");
            if (data.NumberPorts == 0)
                throw new ArgumentException("NumberPorts must be non-zero", "NumberPorts");

            // Converts the Hz range to kHz, e.g. a 1000 Hz step becomes 1 kHz; this holds the whole
            // frequency range.
            var frequencyRange_kHz = new Range(data.DataRange_Hz.Start / 1000.0, data.DataRange_Hz.End / 1000.0, data.DataRange_Hz.Step / 1000.0);
            // Spreads the duration over the gaps between samples: 8 samples over 700 ms give 100
            // ms per sample, and one sample or none gives a step of zero.
            var timePerPoint_ms = data.Length > 1 ? (double)data.SweepDataDuration_ms / (data.Length - 1) : 0.0;
            var timeRange_ms = new Range(data.SweepDataStartTime_ms, (double)data.SweepDataStartTime_ms + data.SweepDataDuration_ms, timePerPoint_ms);

			Complete = data.Complete;
			SweepIteration = data.SweepIteration;
			Mode = data.Mode;
            NumberPorts = data.NumberPorts;
            SweepDataStart_ms = data.SweepDataStartTime_ms;
            SweepDataDuration_ms = data.SweepDataDuration_ms;
            PollDataUpdated = data.PollDataUpdated;
			OutOfSync = data.OutOfSync;
            InstrumentState = data.State;
            MaxDataSize = data.Data.Length;

            // In frequency mode this list, not data.Length, sets how many points the unpacking
            // loop below reads.
            Frequencies_kHz = frequencyRange_kHz.GetValues(frequencyRange_kHz.Step, true, 3);

            Times_ms = new List<double>();
            // One time per port group: with 8 samples, 2 ports and a 100 ms step, i takes 0, 2, 4
            // and 6, giving times of start + 0, 200, 400 and 600 ms.
            for (int i = 0; i < data.Length; i += NumberPorts)
                Times_ms.Add(timeRange_ms.Start + timeRange_ms.Step * i);

            // A zero frequency step makes this a time sweep, and the unpacking below then walks
            // Times_ms.
            TimeMode = ((frequencyRange_kHz.Step == 0) ? true : false);

            var units = (TimeMode == true) ? Times_ms : Frequencies_kHz;

            // index is the first flat sample of the current point, so with 2 ports point 3 reads
            // Data[6] and Data[7].
            int index = 0;
            foreach (var unit in units)
            {
                var rawValues = new double[data.NumberPorts];
                for (int i = 0; i < data.NumberPorts; i++)
                    rawValues[i] = data.Data[index + i];
                RawValues.Add(rawValues);

                var byteIndex = new int[data.NumberPorts];
                var bitIndex = new byte[data.NumberPorts];
                for (int i = 0; i < data.NumberPorts; i++)
                {
                    // InjectionSide packs one bit per sample, eight samples per byte: sample 10
                    // sits in byte 1, bit 2.
                    byteIndex[i] = (index + i) / 8;
                    bitIndex[i] = (byte)(index + i - byteIndex[i] * 8);
                }

                var injectionSide = new CaaCommon.LoInjectionSide[data.NumberPorts];
                // A clear bit maps to LowSide and a set bit to HighSide.
                for (int i = 0; i < data.NumberPorts; i++)
                    injectionSide[i] = ((data.InjectionSide[byteIndex[i]] & (1 << bitIndex[i])) == 0) ? CaaCommon.LoInjectionSide.LowSide : CaaCommon.LoInjectionSide.HighSide;
                LoInjectionSide.Add(injectionSide);

                index += data.NumberPorts;
            }

            // Each point consumed NumberPorts samples, so the axis length times the port count
            // must equal data.Length: 4 frequencies with 2 ports need 8.
            if (index != data.Length)
            {
                throw new CaaException("Sweep data length mismatch");
            }
		}

		/// <summary>
		/// Resets the iteration, the axis and value lists, TimeMode and Complete; Identifier, Mode,
		/// NumberPorts and the timing and state fields keep their values.
		/// </summary>
		public void Clear()
		{
			SweepIteration = 0;
			Frequencies_kHz.Clear();
            Times_ms.Clear();
            TimeMode = false;
			RawValues.Clear();
            CalibratedValues.Clear();
			Complete = false;
		}

        /// <summary>
        /// Point count along the active axis; in time mode this is the number of times, even when
        /// frequency entries exist.
        /// </summary>
        public int Count
        {
            get
            {
                return (TimeMode == true) ? Times_ms.Count : Frequencies_kHz.Count;
            }
        }

        /// <summary>
        /// True only when there is at least one raw point and exactly as many calibrated points, so
        /// an empty sweep counts as uncalibrated.
        /// </summary>
        public bool Calibrated 
        {
            get { return RawValues.Count != 0 && RawValues.Count == CalibratedValues.Count; }
        }

		/// <summary>
		/// Merges a chunk into this sweep; a null chunk is ignored.
		/// </summary>
		public void Append(SweepData data)
		{
			if ( data != null )
			{
				// A different ADC mode is accepted only while this sweep has no points, and is
				// then adopted. This check runs before the iteration check, so a mode change on a
				// non-empty sweep throws even when the chunk starts a new iteration.
				if ( Mode != data.Mode )
				{
					if ( Count > 0 )
						throw new CaaException("Cannot merge sweep data with different ADC modes");
					else
						Mode = data.Mode;
				}

				// The chunk's iteration selects the case. With this sweep at 3, a chunk at 4
				// clears the lists and starts iteration 4, a chunk at 3 is appended, and a chunk
				// at 2 or 5 throws InvalidDataException.
				if ( data.SweepIteration == SweepIteration + 1 )
				{
					SweepIteration++;
					Frequencies_kHz.Clear();
                    Times_ms.Clear();
					RawValues.Clear();
                    CalibratedValues.Clear();
                    LoInjectionSide.Clear();
					OutOfSync = false;
				}
				else if ( data.SweepIteration != SweepIteration )
					throw new InvalidDataException("Data appended out of sequence");

				foreach (var freq in data.Frequencies_kHz)
					Frequencies_kHz.Add(freq);
                foreach (var time in data.Times_ms)
                    Times_ms.Add(time);
				foreach (var val in data.RawValues)
					RawValues.Add(val);
                foreach (var val in data.CalibratedValues)
                    CalibratedValues.Add(val);
                foreach (var side in data.LoInjectionSide)
                    LoInjectionSide.Add(side);
                // Scalar fields follow the latest chunk, while OutOfSync accumulates, so one
                // out-of-sync chunk marks the whole iteration.
                TimeMode = data.TimeMode;
                NumberPorts = data.NumberPorts;
				Complete = data.Complete;
                SweepDataStart_ms = data.SweepDataStart_ms;
                SweepDataDuration_ms = data.SweepDataDuration_ms;
                PollDataUpdated = data.PollDataUpdated;
                SweepRange_kHz = data.SweepRange_kHz;
				OutOfSync |= data.OutOfSync;
                InstrumentState = data.InstrumentState;
			}
		}

		/// <summary>
		/// FileMode.Open throws if the file is missing; the stream is disposed after parsing.
		/// </summary>
		public void Read(string fileName)
		{
			using (var stream = new FileStream(fileName, FileMode.Open))
				Read(stream);
		}

		/// <summary>
		/// Parses XML with a SweepData root holding optional ADCMode (an AdcMode name),
		/// SweepDataStart_ms and SweepDataDuration_ms elements, plus any number of Sample elements.
		/// Everything is parsed into locals and assigned only at the end, so a parse error leaves
		/// this object unchanged.
		/// </summary>
		public void Read(Stream stream)
		{
			var freqs = new List<double>();
            var times = new List<double>();
			var vals = new List<double[]>();
            var caldVals = new List<double[]>();
			var mode = AdcMode.AllPorts;
            uint sweepDataStart_ms = 0;
            uint sweepDataDuration_ms = 0;

			var xdoc = XDocument.Load(stream);
			// Without a SweepData root, root is null and the next lookup throws.
			var root = xdoc.Element("SweepData");

			var elem = root.Element("ADCMode");
			if ( elem != null )
				mode = (AdcMode)Enum.Parse(typeof(AdcMode), elem.Value);

            elem = root.Element("SweepDataStart_ms");
            if (elem != null)
                sweepDataStart_ms = Convert.ToUInt32(elem.Value);

            elem = root.Element("SweepDataDuration_ms");
            if (elem != null)
                sweepDataDuration_ms = Convert.ToUInt32(elem.Value);

			foreach ( var sample in root.Elements("Sample") )
			{
				// A time sweep holds one frequency for many times, so later samples may have no
				// Frequency_kHz; this parse uses the invariant culture, like the values below.
				elem = sample.Element("Frequency_kHz");
				if (elem != null)
					freqs.Add(Convert.ToDouble(elem.Value, System.Globalization.CultureInfo.InvariantCulture));

                elem = sample.Element("Time_ms");
                if (elem != null)
                    times.Add(Convert.ToDouble(elem.Value, System.Globalization.CultureInfo.InvariantCulture));

				elem = sample.Element("RawValues");
				if ( elem != null )
				{
					// The array holds four values when the mode's underlying value is zero and one
					// otherwise. A Sample with more double elements than that throws
					// IndexOutOfRangeException, and one with fewer leaves trailing zeros.
					var rawVals = new double[((int)mode == 0 ? 4 : 1)];
					var index = 0;
					foreach ( var val in elem.Elements("double") )
					{
						rawVals[index] = Convert.ToDouble(val.Value, System.Globalization.CultureInfo.InvariantCulture);
						index++;
					}
					vals.Add(rawVals);
				}

                elem = sample.Element("CalibratedValues");
                if (elem != null)
                {
                    var calibratedVals = new double[((int)mode == 0 ? 4 : 1)];
                    var index = 0;
                    foreach (var val in elem.Elements("double"))
                    {
                        calibratedVals[index] = Convert.ToDouble(val.Value, System.Globalization.CultureInfo.InvariantCulture);
                        index++;
                    }
                    caldVals.Add(calibratedVals);
                }
			}

			// A file is treated as one complete sweep at iteration 0; NumberPorts, LoInjectionSide
			// and the other fields not assigned here keep their previous values.
			Complete = true;
			SweepIteration = 0;
			Mode = mode;
			Frequencies_kHz = freqs;
            Times_ms = times;
            // The axis is inferred from the counts: more times than frequencies, as when a time
            // sweep stores a single frequency, means time mode, and equal counts mean frequency
            // mode.
            TimeMode = (times.Count > freqs.Count) ? true : false;
			RawValues = vals;
            CalibratedValues = caldVals;
            SweepDataStart_ms = sweepDataStart_ms;
            SweepDataDuration_ms = sweepDataDuration_ms;
		}
	}
}
