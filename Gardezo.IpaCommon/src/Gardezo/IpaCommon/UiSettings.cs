/*
 * Holds fixed lists of choices and display defaults for the user interface. These include sweep
 * steps in kHz, test durations in milliseconds from 10000 to 300000, timeout choices in minutes,
 * display ranges and thumbnail size.
 */
using System;
using Gardezo.Platform;
using Range = Gardezo.Platform.Range;

namespace Gardezo.IpaCommon
{
    [Serializable]
    public class UiSettings
    {
        public double[] RxSweepSteps_kHz = {100, 200, 500, 1000};
        public Range PimDisplayRange_dBm = new Range(-140, -40);
        public Range RlDisplayRange_dB = new Range(-75, 0);
        public Range RlDisplayRange_VSWR = new Range(1, 2);
        public string DistanceDisplayUnits = "m";
        public int[] TestDurations_ms = {10 * 1000, 30 * 1000, 45 * 1000, 60 * 1000, 90 * 1000, 300 * 1000};
        public int[] SleepTimeOuts_minutes = { 5, 10, 30, 0};
        public int[] ScreenDimTimeOuts_minutes = { 2, 5, 10, 30};
        public int ThumbnailWidth = 220;
        public int ThumbnailHeight = 100;

        static UiSettings m_instance;
        /// <summary>
        /// Creates the instance on the first call and returns the same one afterwards; the private
        /// constructor leaves this as the only way to get one.
        /// </summary>
        public static UiSettings GetInstance()
        {
            if (m_instance == null)
                m_instance = new UiSettings();
            return m_instance;
        }

        UiSettings()
        {
        }
    }
}
