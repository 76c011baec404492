/*
 * Carries one sweep's outcome to event subscribers: either estimator results keyed by type,
 * optionally with raw sweep points, or the exception that ended the sweep, which Results rethrows.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Gardezo.Platform.Pim
{
    public class DtpSweepEventArgs : EventArgs, IMessage
    {
        public DtpSweepEventArgs(int sweepNumber, Dictionary<EstimatorResultsType, IEstimatorResults> results)
        {
            SweepNumber = sweepNumber;
            // ReadOnlyDictionary wraps the caller's dictionary rather than copying it, so later
            // changes show through; a null argument throws ArgumentNullException here, unlike in
            // the next constructor.
            m_results = new ReadOnlyDictionary<EstimatorResultsType, IEstimatorResults>(results);
        }

        public DtpSweepEventArgs(int sweepNumber, Dictionary<EstimatorResultsType, IEstimatorResults> results, List<RtfSweepPoint> rtfSweepPoints)
        {
            SweepNumber = sweepNumber;
            m_results = results == null ? null : new ReadOnlyDictionary<EstimatorResultsType, IEstimatorResults>(results);
            RtfSweepPoints = rtfSweepPoints;
        }

        public DtpSweepEventArgs(int sweepNumber, Exception exception)
        {
            SweepNumber = sweepNumber;
            Exception = exception;
        }

        public int SweepNumber
        {
            get;
            private set;
        }

        private ReadOnlyDictionary<EstimatorResultsType, IEstimatorResults> m_results;
        public ReadOnlyDictionary<EstimatorResultsType, IEstimatorResults> Results
        {
            get
            {
                // On a failed sweep, reading Results throws the stored exception, so check
                // Exception first.
                if (Exception != null)
                {
                    throw Exception;
                }

                return m_results;
            }

        }

        public List<RtfSweepPoint> RtfSweepPoints
        {
            get;
            private set;
        }

        public Exception Exception
        {
            get;
            private set;
        }

        public bool Handled
        {
            get;
            set;
        }
    }
}
