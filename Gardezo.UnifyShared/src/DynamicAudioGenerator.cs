/*
 * Produces a sine tone one sample at a time by stepping a fractional phase through a precomputed
 * 2048-entry sine table. The requested frequency and amplitude each pass through an exponential
 * moving average, so changes ramp in over time instead of jumping. Callers may set Frequency and
 * Amplitude at any time. Each GetNextSample call, or each slot that Read fills, advances the
 * shared phase and both smoothers by exactly one sample.
 */
using System;

namespace Gardezo.UnifyShared
{
    public class DynamicAudioGenerator
    {
        public DynamicAudioGenerator(int sampleRate)
        {
            if ( sampleRate <= 0 ) {
                throw new ArgumentOutOfRangeException("sampleRate");
            }

            SampleRate = sampleRate;
            // Smoothing windows are measured in samples. At 44100 Hz the amplitude window is 4410
            // samples, which gives an alpha of 2/4411, about 0.00045. The frequency window is 2205
            // samples, which gives an alpha of about 0.0009.
            m_smoothAmplitude = new ExponentialMovingAverageCalculator((int) (AMPLITUDE_SMOOTHING_TIME_s * sampleRate));
            m_smoothFrequency = new ExponentialMovingAverageCalculator((int) (FREQUENCY_SMOOTHING_TIME_s * sampleRate));

            // precalculate sine wave
            for ( int i = 0; i < SIN_LENGTH; ++i ) {
                m_sin[i] = Math.Sin(2*Math.PI*i/SIN_LENGTH);
            }
        }

        public int SampleRate
        {
            get;
            private set;
        }

        public double GetNextSample()
        {
            // The hop is the number of table entries that one output sample advances. For example,
            // 1000 Hz at 48000 Hz gives 2048*1000/48000, about 42.67 entries.
            double sampleHop = SIN_LENGTH*m_smoothFrequency.NextValue(Frequency)/SampleRate;

            m_phaseIndex += sampleHop;
            // Wraps the phase back into the table range 0..2047 by subtracting whole table
            // lengths. The fractional part is kept, so frequencies that don't divide the table
            // evenly stay accurate over time. The lookup below truncates to the entry at or below
            // the phase.
            while ( Math.Floor(m_phaseIndex) > SIN_LENGTH - 1 ) {
                m_phaseIndex -= SIN_LENGTH;
            }
            return m_smoothAmplitude.NextValue(Amplitude)*m_sin[(int) Math.Floor(m_phaseIndex)];
        }

        public double Frequency
        {
            get => m_frequency;
            set
            {
                if ( value <= 0 || value >= SampleRate/2 ) {
                    throw new ArgumentOutOfRangeException("value");
                }
                m_frequency = value;
            }
        }
        public double Amplitude
        {
            get => m_amplitude;
            set
            {
                if ( value < 0 || value > 1 ) {
                    throw new ArgumentOutOfRangeException("value");
                }
                m_amplitude = value;
            }
        }

        public int Read(float[] buffer, int offset, int count)
        {
            for ( int i = offset; i < offset + count; ++i ) {
                buffer[i] = (float) (GetNextSample());
            }

            return count;
        }

 
        private class ExponentialMovingAverageCalculator
        {
            public ExponentialMovingAverageCalculator(int lookBack)
            {
                m_alpha = 2.0f/(lookBack + 1);
            }

            /// <summary>
            /// The first call returns its input unchanged, which seeds the average. Each later call
            /// moves alpha of the way from the last average toward the new value.
            /// </summary>
            public double NextValue(double value)
            {
                return m_lastAverage = 
                    (double.IsNaN(m_lastAverage) ? value : (value - m_lastAverage)*m_alpha + m_lastAverage);
            }

            private readonly double m_alpha;
            private double m_lastAverage = double.NaN;
        }

        private const double AMPLITUDE_SMOOTHING_TIME_s = 0.1;
        private const double FREQUENCY_SMOOTHING_TIME_s = 0.05;

        private const int SIN_LENGTH = 2048;
        private readonly double[] m_sin = new double[SIN_LENGTH];

        private double m_amplitude = 0;
        private readonly ExponentialMovingAverageCalculator m_smoothAmplitude;

        private double m_frequency = 1000;
        private readonly ExponentialMovingAverageCalculator m_smoothFrequency;

        private double m_phaseIndex;
    }
}
