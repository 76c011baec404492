/*
 * Process-wide UI option lists and display ranges, created by GetInstance on its first call and
 * then returned to every caller. The fields are public and writable, so a change made through one
 * reference is seen by all.
 */
using Gardezo.Platform;
using Range = Gardezo.Platform.Range;
using System;

namespace Gardezo.IpaCommon
{
    [Serializable]
    public class UISettings
    {
        private static UISettings m_instance = null;
        /// <summary>
        /// Sweep steps supported by the IPA.
        /// If changing this, check all usages!
        /// </summary>
        public double[] RxSweepSteps_kHz;

        public Range PIMDisplayRange_dBm;
        public Range RLDisplayRange_dB;
        public Range RLDisplayRange_VSWR;
        public String DistanceDisplayUnits;

        public int[] TestDurations_ms;
        public int[] SleepTimeOuts_minutes;
        public int[] ScreenDimTimeOuts_minutes;


        public int ThumbnailWidth;
        public int ThumbnailHeight;

        public static UISettings GetInstance()
        {
            if (m_instance == null)
            {
                m_instance = new UISettings();
            }
            return m_instance;
        }
        private UISettings()
        {

            // The first entry, 100, matches the RxState.SweepStep_kHz default.
            RxSweepSteps_kHz = new double[] { 100.0, 200.0, 500.0, 1000.0 };

            PIMDisplayRange_dBm = new Range(-140d, -40d);
            RLDisplayRange_dB = new Range(-75d, 0d);
            RLDisplayRange_VSWR = new Range(1d, 5d);
            DistanceDisplayUnits = "m";

            // Contains 30000, the TestDuration_ms default; the last entry is 5 minutes, 300000 ms.
            TestDurations_ms = new int[] { 10000, 30000, 45000, 60000, 90000, 5*60000 };
            // Includes 30, the SleepModeTimeOut_min default; the next line includes 5, the
            // ScreenDimTimeOut_min default.
            SleepTimeOuts_minutes = new int[] { 5, 10, 30, 0 };
            ScreenDimTimeOuts_minutes = new int[] { 2, 5, 10, 30 };

            ThumbnailWidth = 220;
            ThumbnailHeight = 100;

        }


    }
}
