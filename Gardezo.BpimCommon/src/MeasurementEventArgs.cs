/*
 * Carries one measurement event: the mode that raised it, the MeasurementData, the sweep number,
 * and optionally a production step id and an exception. Values are set only in the constructor,
 * and ProductionStepId and Exception default to null.
 */
using System;

namespace Gardezo.BpimCommon
{
    public class MeasurementEventArgs : EventArgs
    {
        public MeasurementEventArgs(ModeId modeID, MeasurementData data, int sweepNumber, int? productionStepId = null, Exception exception = null)
        {
            ModeID = modeID;
            Data = data;
            SweepNumber = sweepNumber;
            ProductionStepId = productionStepId;
            Exception = exception;
        }

        public ModeId ModeID { get; private set; }
        public MeasurementData Data { get; private set; }
        public int SweepNumber { get; private set; }
        public int? ProductionStepId { get; private set; }
        public Exception Exception { get; private set; }
    }
}
