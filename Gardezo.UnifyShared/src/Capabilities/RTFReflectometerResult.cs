using Gardezo.Platform;
using Gardezo.Platform.Pim;
using System.Collections.Generic;
using System;

namespace Gardezo.UnifyShared.Capabilities
{
    /// <summary>Result for a message containing the results of an analyzer sweep</summary>
    public class RTFReflectometerResult
    {
        /// <summary>Constructor</summary>
        /// <param name="progress">Percent progress of sweep in range of 0 to 1</param>
        /// <param name="rtfSweepPoints">Analyzer sweep results as list</param>
        /// <param name="standardPoints">Analyzer sweep results as dictionary when standard survey enabled, null otherwise</param>
        /// <param name="enhancedPoints">Analyzer sweep results as dictionary when enhanced survey enabled, null otherwise</param>
        public RTFReflectometerResult(double progress, List<RtfSweepPoint> rtfSweepPoints, SortedList<double, double> standardPoints, SortedList<double, double> enhancedPoints)
        {
            // Progress runs from 0 to 1, not from 0 to 100, unlike the PimPal progress.
            Progress = progress;
            RtfSweepPoints = rtfSweepPoints;
            // StandardPoints is null when standard survey is disabled. Consumers must check it
            // before use.
            StandardPoints = standardPoints;
            // EnhancedPoints is null when enhanced survey is disabled. Both points lists can be
            // null at once.
            EnhancedPoints = enhancedPoints;
        }

        /// <summary>Percent progress of sweep in range of 0 to 1</summary>
        public double Progress { get; private set; }

        /// <summary>Analyzer sweep results as complex</summary>
        public List<RtfSweepPoint> RtfSweepPoints { get; private set; }

        /// <summary>Standard survey magnitude analyzer sweep results (corrected if correction exists, null if standard mode disabled)</summary>
        public SortedList<double, double> StandardPoints { get; private set; }

        /// <summary>Enhanced survey magnitude analyzer sweep results (corrected if correction exists, null if enhanced mode disabled)</summary>
        public SortedList<double, double> EnhancedPoints { get; private set; }
    }

    /// <summary>Result for a message containing the results of an analyzer sweep for calibration</summary>
    public class RTFCalibrationResult
    {
        /// <summary>Constructor</summary>
        /// <param name="progress">Percent progress of sweep in range of 0 to 1</param>
        /// <param name="rtfSweepPoints">Analyzer sweep results as list</param>
        public RTFCalibrationResult(double progress, List<RtfSweepPoint> rtfSweepPoints)
        {
            // A calibration sweep reports only the raw sweep points, without the standard or
            // enhanced magnitude lists.
            Progress = progress;
            RtfSweepPoints = rtfSweepPoints;
        }

        /// <summary>Percent progress of sweep in range of 0 to 1</summary>
        public double Progress { get; private set; }

        /// <summary>Analyzer sweep results as complex</summary>
        public List<RtfSweepPoint> RtfSweepPoints { get; private set; }
    }

    /// <summary>Result for a message containing the results of an analyzer sweep</summary>
    public class RTFPimometerResult
    {
        /// <summary>Constructor</summary>
        /// <param name="progress">Percent progress of sweep in range of 0 to 1</param>
        /// <param name="rtfSweepPoints">Analyzer sweep results as list</param>
        /// <param name="standardPoints">Analyzer sweep results as dictionary when standard survey enabled, null otherwise</param>
        /// <param name="enhancedPoints">Analyzer sweep results as dictionary when enhanced survey enabled, null otherwise</param>
        public RTFPimometerResult(double progress, List<RtfSweepPoint> rtfSweepPoints, SortedList<double, double> standardPoints, SortedList<double, double> enhancedPoints)
        {
            // Progress is a fraction from 0 to 1. The standard and enhanced lists may each be null
            // when that survey mode is off.
            Progress = progress;
            RtfSweepPoints = rtfSweepPoints;
            StandardPoints = standardPoints;
            EnhancedPoints = enhancedPoints;
        }

        /// <summary>Percent progress of sweep in range of 0 to 1</summary>
        public double Progress { get; private set; }

        /// <summary>Analyzer sweep results as complex</summary>
        public List<RtfSweepPoint> RtfSweepPoints { get; private set; }

        /// <summary>Standard survey magnitude analyzer sweep results (corrected if correction exists, null if standard mode disabled)</summary>
        public SortedList<double, double> StandardPoints { get; private set; }

        /// <summary>Enhanced survey magnitude analyzer sweep results (corrected if correction exists, null if enhanced mode disabled)</summary>
        public SortedList<double, double> EnhancedPoints { get; private set; }
    }

    /// <summary>Result for a message containing the progress of applying a calibration</summary>
    public class RTFCalibrationUpdateResult
    {
        /// <summary>Constructor</summary>
        /// <param name="progress">Percent progress of apply in range of 0 to 1</param>
        /// <param name="finished">True if apply is finished</param>
        /// <param name="success">True if apply was successful</param>
        public RTFCalibrationUpdateResult(double? progress, bool finished, bool? success)
        {
            // Progress can be null when no fraction is reported, and Success can be null, for
            // example while the apply is still running.
            Progress = progress;
            Finished = finished;
            // Success is meaningful only once Finished is true.
            Success = success;
        }

        /// <summary>Percent progress of apply in range of 0 to 1</summary>
        public double? Progress { get; private set; }

        /// <summary>True if apply is finished</summary>
        public bool Finished { get; private set; }

        /// <summary>True if apply was successful</summary>
        public bool? Success { get; private set; }
    }
}
