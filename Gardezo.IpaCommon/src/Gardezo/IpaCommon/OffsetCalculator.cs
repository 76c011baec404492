/*
 * Computes a correction for each of two transmitter frequencies relative to a grid of frequency
 * steps. When the two errors differ by more than half a step, it moves the correction with the
 * larger error by one whole step.
 */
using System;

namespace Gardezo.IpaCommon
{
    public static class OffsetCalculator
        {
            /// <summary>
            /// Example with both ppm offsets at 0 and a 100 kHz step: 1040 kHz gives 10.4, which
            /// rounds to 10, so tx1NotStep is 40 and tx1Error is -40. For 1060 kHz, tx2NotStep is
            /// -40 and tx2Error is 40. Their difference of 80 exceeds 50 and the magnitudes tie, so
            /// tx1NotStep becomes 40 - 100 = -60 and the result is (-60, -40).
            /// </summary>
            public static (double, double) GetTxOffsets(double tx1Freq_kHz, double tx2Freq_kHz,
                double freqStep_kHz, double tx1Offset_ppm, double tx2Offset_ppm)
            {
                var tx1StepsPerPpm = tx1Freq_kHz / ((1 + tx1Offset_ppm / 1000000) * freqStep_kHz);
                var tx2StepsPerPpm = tx2Freq_kHz / ((1 + tx2Offset_ppm / 1000000) * freqStep_kHz);

                var tx1Steps = tx1StepsPerPpm * freqStep_kHz;
                var tx2Steps = tx2StepsPerPpm * freqStep_kHz;

                // Math.Round rounds a midpoint to the even integer, so 10.5 becomes 10 rather than
                // 11.
                var tx1NotStep = tx1Freq_kHz - Math.Round(tx1StepsPerPpm) * freqStep_kHz;
                var tx2NotStep = tx2Freq_kHz - Math.Round(tx2StepsPerPpm) * freqStep_kHz;

                var tx1Offset = tx1Steps + tx1NotStep;
                var tx2Offset = tx2Steps + tx2NotStep;

                var tx1Error = tx1Freq_kHz - tx1Offset;
                var tx2Error = tx2Freq_kHz - tx2Offset;

                if (Math.Abs(tx1Error-tx2Error)> freqStep_kHz/2)
                {
                    if(Math.Abs(tx1Error)>=Math.Abs(tx2Error))
                    {
                        tx1NotStep = tx1NotStep + Math.Sign(tx1Error) * freqStep_kHz;
                    }
                    else
                    {
                        tx2NotStep = tx2NotStep + Math.Sign(tx2Error) * freqStep_kHz;
                    }
                }

                return (tx1NotStep, tx2NotStep);
            }
    }
}
