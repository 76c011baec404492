/*
 * Describes an rx sweep with fixed Tx1 and Tx2 frequencies across several measurements. Each
 * measurement's Product maps the tone pair to one rx frequency, and these frequencies, in
 * measurement order, become the points handed to RxSweep along with the repetition count.
 */
using System.Collections.Generic;

namespace Gardezo.Platform.Pim
{
    public class MultiSweep : RxSweep
    {
        public MultiSweep(double tx1Freq_kHz, double tx2Freq_kHz, List<Measurement> measurements, int repetitions) :
            base(GetFreqs(tx1Freq_kHz, tx2Freq_kHz, measurements), repetitions)
        {
            Tx1Freq_kHz = tx1Freq_kHz;
            Tx2Freq_kHz = tx2Freq_kHz;
            Measurements = measurements;
        }

        /// <summary>
        /// Static because it runs inside the base-constructor call before the instance exists; it
        /// yields one point per measurement, and duplicate frequencies are kept.
        /// </summary>
        private static List<double> GetFreqs(double tx1Freq_kHz, double tx2Freq_kHz, List<Measurement> measurements)
        {
            return measurements.ConvertAll(m => m.Product.GetRxFrequency_kHz(tx1Freq_kHz, tx2Freq_kHz));
        }

        public List<Measurement> Measurements
        {
            get;
        }

        public double Tx1Freq_kHz
        {
            get;
        }

        public double Tx2Freq_kHz
        {
            get;
        }

        public override string ToString()
        {
            return $"MultiSweep(Tx1Freq_kHz:{Tx1Freq_kHz}, Tx2Freq_kHz:{Tx2Freq_kHz}, Measurements:({string.Join(",", Measurements)}), Points_kHz:({string.Join(",", Points_kHz)}))";
        }
    }
}
