using System;
using System.Collections.Generic;
using System.Threading;
using System.IO;
using System.Linq;
using Gardezo.Maths.SpectralAnalysis;

namespace Gardezo.RtfCore
{
    using Gardezo.RTFCore;

    /// <summary>
    /// Runs an LO sweep on a background thread and locates the IF filter centre for the primary and
    /// reference paths. All events fire on that sweep thread.
    /// </summary>
    public class FilterAlignment
    {
        public delegate void ProgressEventHandler(FilterAlignment filterAlignment, FilterAlignmentProgress progress);
        public delegate void ResultEventHandler(FilterAlignment filterAlignment, FilterAlignmentResult result);
        public delegate void StartEventHandler(FilterAlignment filterAlignment, Platform.Range frequencyRange_kHz);

        private RTF m_rtf;
        private int m_sweepNumber;
        private bool m_sweeping;
        private bool m_cancelled;
        private string m_logFileName = null;


        public event StartEventHandler Started;
        public event ProgressEventHandler Progress;
        public event ResultEventHandler Result;
        public event EventHandler<StoppedEventArgs> Stopped;


        internal FilterAlignment(RTF rtf)
        {
            m_rtf = rtf;
        }

        public string LogFileName
        {
            get { return m_logFileName; }
            set { m_logFileName = value; }
        }

        /// <summary>
        /// A FilterAlignment sweep returns an intermediate frequency filter offset. The offset is calculated for both the primary and the reference path, relative to the fixed frequency.
        ///
        /// The Primary and Reference IF filter offset's are calculated from the first and last index where the rejection is 
        /// at least 0.5.  These IF filter offset values are returned in the FilterAlignmentResult, in kHz and MHz.
        /// 
        /// When the fixed frequency is kept and the LO frequency sweeped, the raw values 
        /// represent the offset relative to that fixed frequency. 
        /// </summary>
        /// <param name="freqs_kHz">List of frequencies in kHz representing the LO sweep</param>
        /// <param name="rssiPrimary">List of received signal strength from the primary path in ADC values</param>
        /// <param name="rssiReference">List of received signal strength from the reference path in ADC values</param>
        /// <param name="FixedFreq">Fixed frequency the LO sweep is referenced to</param>
        /// <returns>FilterAlignment Result, containing the primary and reference offset's, or the error that occurred.</returns>
        public FilterAlignmentResult ProcessLOSweepResults(IList<double> freqs_kHz, IList<double?> rssiPrimary, IList<double?> rssiReference, double FixedFreq)
        {

            try
            {
                // Any failure while building the result, including unequal list lengths, is
                // returned inside the result instead of being thrown.
                return new FilterAlignmentResult(new FrequencyResult(freqs_kHz, rssiPrimary, rssiReference,FixedFreq));
            }
            catch (Exception e)
            {
                return new FilterAlignmentResult(e);
            }
        }


        /// <summary>
        /// To transform between the time domain and the frequency domain there is a relationship between range resolution and frequency
        /// bandwidth. This function calculates the frequency step for the given maximum range.
        /// 
        /// Maximum Range = VF * (c / (2* frequency step))
        /// where VF = velocity factor.
        /// </summary>
        /// <param name="range_m">Maximum range in m</param>
        /// <param name="velocityFactor">Speed of light in a dielectric relative to the speed of light in a vacuum</param>
        /// <returns>Frequency step in kHz.</returns>
        public double CalculateFrequencyStep_kHz(double range_m, double velocityFactor)
        {
            // With c taken as 300000 km/s, c/2 is 150 in units of m·MHz, so the result is in MHz
            // and is multiplied by 1000 to give kHz. For example, 100 m at a velocity factor of
            // 0.66 gives 150*0.66/100 = 0.99 MHz, which is 990 kHz. A range of zero divides by
            // zero.
            return ((150 * velocityFactor) / range_m) * 1000;
        }


        /// <summary>
        /// Returns as soon as the thread starts; the outcome arrives through the Started, Progress,
        /// Result and Stopped events. m_sweeping is a plain field, so two callers starting at once
        /// are not kept apart.
        /// </summary>
        public void StartTest(Platform.Range freqRange_kHz, double freqStep_kHz, bool continuous, double LO1Frequency, double RLFrequency)
        {
            if (m_sweeping)
            {
                throw new InvalidOperationException("Cannot start sweep if there is already one in progress.");
            }

            m_sweeping = true;

            //  Reset the calibration while we calibrate.
            m_rtf.Calibration.FilterOffset_kHz = 0.0;

            // The sweep number wraps to 0 at int.MaxValue so the increment cannot overflow.
            m_sweepNumber = (m_sweepNumber == int.MaxValue) ? 0 : m_sweepNumber + 1;
            m_cancelled = false;

            // The lambda captures the field m_sweepNumber, not a copy, so the thread may read a
            // later value if StartTest runs again before the thread starts.
            Thread thread = new Thread(() => Sweep(m_sweepNumber, freqRange_kHz, freqStep_kHz, continuous, LO1Frequency, RLFrequency));
            thread.Start();
        }

        public void StopSweep()
        {
            // Only sets a flag: the point already being measured finishes, no result is raised for
            // a cancelled pass, and Stopped reports the cancellation.
            m_cancelled = true;
        }

        private void Sweep(int sweepNumber, Platform.Range freqRange_kHz, double freqStep_kHz, bool continuous, double LOFreq, double RLFreq)
        {
            StreamWriter sw = null;

            List<double> freqList = new List<double>();
            // Points run from Start up to and including End where floating-point steps reach it. A
            // step of zero or less never ends the loop.
            for (double freq = freqRange_kHz.Start; freq <= freqRange_kHz.End; freq += freqStep_kHz)
            {
                freqList.Add(freq);
            }

            OnStarted(freqRange_kHz);

            // Mode control is forced on for the sweep and restored at the end, even after a
            // failure.
            bool modeControl = m_rtf.Receiver.ModeControl;  //Save the mode control state
            m_rtf.Receiver.ModeControl = true;

            int numPoints = freqList.Count;
            Exception exception = null;
            try
            {
                if (!string.IsNullOrEmpty(m_logFileName))
                {
                    sw = new StreamWriter(new FileStream(m_logFileName, FileMode.Create));
                    sw.NewLine = "\r\n";
                    sw.WriteLine("Filter Alignment Raw Values: {0} ({1} C)", DateTime.Now, m_rtf.Info.Temperature);
                    sw.WriteLine("Freq (kHz)\tPri Rssi (ADC)\tRef Rssi (ADC)");
                }

                ushort averaging = m_rtf.Configuration.Rx.Averaging;
                m_rtf.Receiver.Averaging = averaging;

                m_rtf.Mode = Platform.Pim.RtfMode.PCAL_1;

                //  Enable the TX and RX LOs
                m_rtf.Synth[Synth.Type.LO].Mode = SynthMode.Enabled;
                m_rtf.Synth[Synth.Type.LO].Power_dBm = m_rtf.Configuration.Rx.LOPower_dBm;
                
                m_rtf.Synth[Synth.Type.RL].Mode = SynthMode.Enabled;
                m_rtf.Synth[Synth.Type.RL].Power_dBm = m_rtf.Configuration.Rx.LOPower_dBm;

                // RL frequency is rounded to a whole kHz, and a negative value would wrap when
                // cast to uint.
                m_rtf.Synth[Synth.Type.RL].RxFrequency_kHz = (uint)Math.Round(RLFreq);

                //single sweep if not defined as continuous
                do
                {
                    List<double?> rssiPrimaryList = new List<double?>();
                    List<double?> rssiReferenceList = new List<double?>();
                    List<double> usedFreqList = new List<double>();

                    int i = 0;
                    for (int j = 0; j < freqList.Count && !m_cancelled; j++)
                    {
                        double freq = freqList[j];
                        
                        // Offset is cleared before every point so the LO frequency is set without
                        // any filter correction.
                        m_rtf.Calibration.FilterOffset_kHz = 0.0;
                        
                        m_rtf.Synth[Synth.Type.LO].Frequency_kHz = (uint)Math.Round(freq);

                        ReceiverInfo receiverInfo = m_rtf.Receiver.GetInfo(500);

                        rssiPrimaryList.Add(receiverInfo.RssiPrimary);
                        rssiReferenceList.Add(receiverInfo.RssiReference);

                        usedFreqList.Add(freq);
                        
                        Console.WriteLine("Freq {0}", receiverInfo.Frequency_kHz);

                        //optional log
                        if (sw != null)
                        {
                            sw.WriteLine("{0}\t\t{1}\t\t\t{2}", freq, receiverInfo.RssiPrimary, receiverInfo.RssiReference);
                        }

                        i++;
                        // Percent counts points measured in this pass out of the whole list. For
                        // 10 points, the 3rd gives 30. The next frequency is -1 on the last point.
                        OnProgress(new FilterAlignmentProgress(sweepNumber, (((i * 100) / numPoints)), "FilterAlignment sweeping", freq, j + 1 < freqList.Count ? freqList[j + 1] : -1));
                    }

                    if (m_cancelled == false)
                    {
                        // Only a pass that was not cancelled is fitted and reported; with
                        // continuous set, passes repeat until StopSweep is called.
                        FilterAlignmentResult result = ProcessLOSweepResults(usedFreqList, rssiPrimaryList, rssiReferenceList, LOFreq);
                        result.SweepNumber = sweepNumber;
                        OnResult(result);
                    }
                }
                while (continuous && m_cancelled == false);
            }
            catch (Exception ex)
            {
                if (sw != null)
                {
                    sw.WriteLine("Fail: {0}", ex.Message);
                }
                // A failure ends every pass and is reported both as a Result carrying the
                // exception and through Stopped.
                OnResult(new FilterAlignmentResult(sweepNumber, ex));
                exception = ex;
            }

            // Instrument is returned to free test with the LOs off and the powers from the
            // configuration. Errors here are swallowed so cleanup cannot hide the sweep's own
            // outcome.
            try
            {
                m_rtf.Mode = Platform.Pim.RtfMode.Default;
                m_rtf.Synth[Synth.Type.LO].Mode = SynthMode.Off;
                m_rtf.Synth[Synth.Type.RL].Mode = SynthMode.Off;
                m_rtf.Receiver.Averaging = m_rtf.Configuration.Rx.Averaging;
                m_rtf.Synth[Synth.Type.LO].Power_dBm = m_rtf.Configuration.Rx.LOPower_dBm;
                m_rtf.Synth[Synth.Type.RL].Power_dBm = m_rtf.Configuration.Rx.RLPower_dBm;
            }
            catch
            {
            }


            if (sw != null)
            {
                sw.Close();
            }

            //Restore mode control state
            try
            {
                m_rtf.Receiver.ModeControl = modeControl;
            }
            catch
            {
            }

            // Cleared before Stopped is raised, so a Stopped handler may start another sweep.
            m_sweeping = false;
            OnStopped(new StoppedEventArgs(m_cancelled, exception));
        }

        private void OnStarted(Platform.Range freqs_kHz)
        {
            if (Started != null)
            {
                Started(this, freqs_kHz);
            }
        }

        private void OnProgress(FilterAlignmentProgress progress)
        {
            if (Progress != null)
            {
                Progress(this, progress);
            }
        }

        private void OnResult(FilterAlignmentResult result)
        {
            if (Result != null)
            {
                Result(this, result);
            }
        }

        private void OnStopped(StoppedEventArgs e)
        {
            if (Stopped != null)
            {
                Stopped(this, e);
            }
        }


        /// <summary>
        /// Class which provides progress details on a LOSweep Sweep.
        /// </summary>
        public class FilterAlignmentProgress
        {
            private int m_sweepNumber;
            private double m_percent;
            private string m_status;
            private double m_freq_kHz;
            private double m_nextFreq_kHz;

            internal FilterAlignmentProgress(int sweepNumber, double percent, string status, double freq_kHz, double nextFreq_kHz)
            {
                m_sweepNumber = sweepNumber;
                m_percent = percent;
                m_status = status;
                m_freq_kHz = freq_kHz;
                m_nextFreq_kHz = nextFreq_kHz;
            }

            public int SweepNumber
            {
                get { return m_sweepNumber; }
            }

            public double PercentComplete
            {
                get { return m_percent; }
            }

            public string Status
            {
                get { return m_status; }
            }

            public double Frequency_kHz
            {
                get { return m_freq_kHz; }
            }

            public double NextFrequency_kHz
            {
                get { return m_nextFreq_kHz; }
            }

            public override string ToString()
            {
                return string.Format("FilterAlignment(SweepNumber:{0} {1}% ({2}), Freq_kHz:{3}",
                    SweepNumber, PercentComplete, Status, Frequency_kHz);
            }
        }

        /// <summary>
        /// Class which provides a FrequencyResult based on the Rssi values returned from the LO Sweep using a least squares polynomial fit.
        /// </summary>
        public class FrequencyResult
        {
            private double? m_primaryFilterOffset;
            private double? m_referenceFilterOffset;
            private double? m_primaryFilterOffset_Mhz;
            private double? m_referenceFilterOffset_Mhz;
            private double? m_primaryFilterOffset_Khz;
            private double? m_referenceFilterOffset_Khz;
            /// <summary>
            /// Min and max start at infinity so the first non-null reading replaces them. A null
            /// reading fails every comparison and is skipped.
            /// </summary>
            private double? m_maxPowerPrimary = Double.NegativeInfinity;
            private double? m_maxPowerReference = Double.NegativeInfinity;
            private double? m_minPowerPrimary = Double.PositiveInfinity;
            private double? m_minPowerReference = Double.PositiveInfinity;

            public Dictionary<double, double?> rssiPrimary;
            public Dictionary<double, double?> rssiReference;
            public double fixedFreq;

            public Exception errorMessage;
            private const double NoiseCutoff = 0.5;
            private const int MinimumPoints = 10;


            /// <summary>
            /// Pirmary IF Offset in Mhz
            /// </summary>
            public double? PrimaryFilterOffset_Mhz
            {
                get { return m_primaryFilterOffset_Mhz; }
                internal set { m_primaryFilterOffset_Mhz = value; }
            }

            /// <summary>
            /// Primary IF Offset in Khz
            /// </summary>
            public double? PrimaryFilterOffset_Khz
            {
                get { return m_primaryFilterOffset_Khz; }
                internal set { m_primaryFilterOffset_Khz = value; }
            }

            /// <summary>
            /// Reference IF Offset in Mhz
            /// </summary>
            public double? ReferenceFilterOffset_Mhz
            {
                get { return m_referenceFilterOffset_Mhz; }
                internal set { m_referenceFilterOffset_Mhz = value; }
            }

            /// <summary>
            /// Reference IF Offset in Khz
            /// </summary>
            public double? ReferenceFilterOffset_Khz
            {
                get { return m_referenceFilterOffset_Khz; }
                internal set { m_referenceFilterOffset_Khz = value; }
            }

            /// <summary>
            /// Builds the result from the sweep points and calculates the primary and reference filter offsets.
            /// </summary>
            internal FrequencyResult(IList<double> freqs_kHz, IList<double?> rssiPrimary, IList<double?> rssiReference, double FixedLOFreq)
            {
                // Only the primary count is checked against the frequencies; a shorter reference
                // list throws an index error at the first read past its end.
                if (freqs_kHz.Count <= 0 || freqs_kHz.Count != rssiPrimary.Count)
                {
                    throw new ArgumentException("Frequency, power and phase lists must have an equal length greater than zero.");
                }

                this.rssiPrimary = new Dictionary<double, double?>(freqs_kHz.Count);
                this.rssiReference = new Dictionary<double, double?>(freqs_kHz.Count);

                for (int i = 0; i < freqs_kHz.Count; i++)
                {
                    // Duplicate frequencies keep the last reading, so the dictionaries may hold
                    // fewer points than were measured.
                    this.rssiPrimary[freqs_kHz[i]] = rssiPrimary[i];
                    this.rssiReference[freqs_kHz[i]] = rssiReference[i];


                    if (rssiPrimary[i] > m_maxPowerPrimary)
                    {
                        m_maxPowerPrimary = rssiPrimary[i];
                    }
                    if (rssiReference[i] > m_maxPowerReference)
                    {
                        m_maxPowerReference = rssiReference[i];
                    }
                    if (rssiPrimary[i] < m_minPowerPrimary)
                    {
                        m_minPowerPrimary = rssiPrimary[i];
                    }
                    if (rssiReference[i] < m_minPowerReference)
                    {
                        m_minPowerReference = rssiReference[i];
                    }
                }


                fixedFreq = FixedLOFreq;

                try
                {
                    // If every reading on a path is null, max is still infinite and the rejection
                    // values come out as NaN, which then fails the cutoff test.
                    m_primaryFilterOffset = CalculateIFFilterOffset(this.rssiPrimary, m_maxPowerPrimary.Value, m_minPowerPrimary.Value, fixedFreq);
                    m_referenceFilterOffset = CalculateIFFilterOffset(this.rssiReference, m_maxPowerReference.Value, m_minPowerReference.Value, fixedFreq);

                    CalculatePrimaryFilterOffset();
                    CalculateReferenceFilterOffset();
                }
                catch(Exception e)
                {
                    m_primaryFilterOffset = null;
                    m_referenceFilterOffset = null;
                    errorMessage = e;

                    Console.WriteLine("Filter alignment sweep failed: {0}",e.Message);
                }

            }

            /// <summary>
            /// Maximum Rssi of the primary path
            /// </summary>
            public double? MagnitudeOfFault_logMag { get { return m_maxPowerPrimary; } }

            /// <summary>
            /// Primary path Rssi for each sweep frequency, to display in a plot
            /// </summary>
            public Dictionary<double, double?> Points { get { return rssiPrimary; } }

            /// <summary>
            /// Returns the IF filter offset value calculated by fitting the points around the first and last point where the rejection is at least 0.5.
            /// </summary>
            /// <param name="RssiResult">Rssi points to be analised, either from the primary or reference path</param>
            /// <param name="maxPower">Maximum Rssi of the path</param>
            /// <param name="minPower">Minimum Rssi of the path</param>
            /// <param name="freq_kHz">Fixed frequency in Khz the offset is relative to</param>
            /// <returns>IF filter offset in kHz</returns>
            public double CalculateIFFilterOffset(Dictionary<double, double?> RssiResult, double maxPower, double minPower, double freq_kHz)
            {
                LeastSquaresPolyFit lsPolyFit = new LeastSquaresPolyFit();
                // Points follow dictionary enumeration order, which here matches insertion order,
                // meaning sweep order.
                LeastSquaresPolyFit.FilterRejection[] rejection = new LeastSquaresPolyFit.FilterRejection[RssiResult.Count];

                int c = 0;
                foreach (KeyValuePair<double, double?> pair in RssiResult)
                {
                    rejection[c].FreqOffset_kHz = pair.Key - freq_kHz;
                    // Each reading is scaled so the path minimum maps to 0 and the maximum to 1.
                    // With min 100, max 300 and a reading of 250, the value is 0.75. If every
                    // reading is equal the division gives NaN. A null reading also makes the cast
                    // throw.
                    rejection[c++].Rejection = (double)((pair.Value - minPower) / (maxPower - minPower));
                }

                int idxStart = -1;
                int idxStop = rejection.Length;

                // First and last points at or above the 0.5 cutoff bound the passband, and any
                // dips between them are kept.
                for (int i = 0; i < rejection.Length; i++)
                {
                    if (rejection[i].Rejection >= NoiseCutoff && idxStart == -1)
                    {
                        idxStart = i;
                    }
                    if (rejection[i].Rejection >= NoiseCutoff)
                    {
                        idxStop = i;
                    }
                }

                //Add some extra points either side to improve the fit.
                if (idxStart >= 2)
                {
                    idxStart -= 2;
                }
                else if (idxStart >= 1)
                {
                    idxStart--;
                }
                else
                {
                    throw new ArgumentException("Unable to characterise IF filter frequency response.  Try increasing LO sweep bandwidth.", "idxStart");
                }

                if (idxStop <= rejection.Length - 3)
                {
                    idxStop += 2;
                }
                else if (idxStop <= rejection.Length - 2)
                {
                    idxStop++;
                }

                else
                {
                    throw new ArgumentException("Unable to characterise IF filter frequency response.  Try increasing LO sweep bandwidth.", "idxStop");
                }

                LeastSquaresPolyFit.FilterRejection[] rejectionSample = new LeastSquaresPolyFit.FilterRejection[idxStop - idxStart + 1];

                // At least 10 points are needed after widening. For example, a band from index 5
                // to 10 widens to 3 to 12, which is exactly 10 points.
                if (rejectionSample.Length < MinimumPoints)
                {
                    throw new ArgumentException("Insufficient points for accurate calculation.");
                }

                int s = 0;
                for (int i = idxStart; i <= idxStop; i++)
                {
                    rejectionSample[s] = rejection[i];
                    s++;
                }

                double[] coefficients = lsPolyFit.CalculateLeastSquaresPolyFit(rejectionSample);
                // Vertex of the fitted quadratic c0 + c1·x + c2·x². For c1 = 40 and c2 = -2 the
                // peak lies at -40/(2*-2) = 10 kHz from the fixed frequency.
                return -coefficients[1] / (2 * coefficients[2]);
            }

            /// <summary>
            /// Calculate the primary filter offset in Mhz and Khz.
            /// </summary>
            public void CalculatePrimaryFilterOffset()
            {
                if (m_primaryFilterOffset.HasValue)
                {
                    // Rounding to 6 decimal places in MHz keeps the kHz value to 0.001 kHz.
                    PrimaryFilterOffset_Mhz = Math.Round(m_primaryFilterOffset.Value / 1000, 6);
                    PrimaryFilterOffset_Khz = PrimaryFilterOffset_Mhz * 1000;
                }
            }

            /// <summary>
            /// Calculate the reference filter offset in Mhz and Khz.
            /// </summary>
            public void CalculateReferenceFilterOffset()
            {
                if (m_referenceFilterOffset.HasValue)
                {
                    ReferenceFilterOffset_Mhz = Math.Round(m_referenceFilterOffset.Value / 1000, 6);
                    ReferenceFilterOffset_Khz = ReferenceFilterOffset_Mhz * 1000;
                }
            }

            /// <summary>
            /// Average of the primary and reference filter offsets.
            /// </summary>
            /// <returns>The average offset in Khz, zero if either primary or reference is null</returns>
            public double GetAveragedFilterOffset_kHz()
            {
                // Zero is returned when either path failed, not a one-sided value.
                if (!PrimaryFilterOffset_Khz.HasValue || !ReferenceFilterOffset_Khz.HasValue)
                {
                    return 0;
                }
                return (PrimaryFilterOffset_Khz.Value + ReferenceFilterOffset_Khz.Value) / 2;
            }
        }



        /// <summary>
        /// Either an exception or a frequency result, together with the sweep number, which is -1
        /// when none was given.
        /// </summary>
        public class FilterAlignmentResult
        {
            private int m_sweepNumber;
            private Exception m_exception;
            private FrequencyResult m_freqResult;

            internal FilterAlignmentResult(FrequencyResult freqResult) : this(-1, null, freqResult) { }
            internal FilterAlignmentResult(int sweepNum, FrequencyResult freqResult) : this(sweepNum, null, freqResult) { }
            internal FilterAlignmentResult(Exception e) : this(-1, e, null) { }
            internal FilterAlignmentResult(int sweepNum, Exception e) : this(sweepNum, e, null) { }

            internal FilterAlignmentResult(int sweepNumber, Exception e, FrequencyResult freqResult)
            {
                m_sweepNumber = sweepNumber;
                m_exception = e;
                m_freqResult = freqResult;
            }

            public int SweepNumber
            {
                get { return m_sweepNumber; }
                internal set { m_sweepNumber = value; }
            }
            public FrequencyResult FrequencyResult
            {
                get
                {
                    // A stored failure is thrown again from the property getter, so callers should
                    // expect an exception when reading it.
                    if (m_exception != null)
                    {
                        throw m_exception;
                    }
                    return m_freqResult;
                }
            }
        }
    }
}
