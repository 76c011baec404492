/*
 * Binds the MultiBandTime mode identifier to the multi-band base for one instrument group. The
 * base keeps the group, creates its own MeasurementData and a default configuration result, and
 * fixes ModeID for the object's lifetime. Every operation the base declares as abstract is
 * overridden here with a body that throws NotImplementedException.
 */
namespace Gardezo.BpimBackEnd.MeasurementModes
{
    using Gardezo.BpimCommon;

    internal class MultiBandTimeMode : MultiBandMode
    {
        /// <summary>
        /// The mode identifier is fixed to MultiBandTime here, so callers supply only the
        /// instrument group.
        /// </summary>
        public MultiBandTimeMode(InstrumentGroup instrumentGroup) : base(ModeId.MultiBandTime, instrumentGroup)
        {
        }

        public override Task Activate()
        {
            throw new NotImplementedException();
        }

        public override Task Deactivate()
        {
            throw new NotImplementedException();
        }

        public override Task ExportPlotData(string pimUnits)
        {
            throw new NotImplementedException();
        }

        public override Task PauseMeasurements()
        {
            throw new NotImplementedException();
        }

        public override Task Reset()
        {
            throw new NotImplementedException();
        }

        public override Task ResetPeaks()
        {
            throw new NotImplementedException();
        }

        public override Task ResumeMeasurements()
        {
            throw new NotImplementedException();
        }

        public override Task StopMeasurement()
        {
            throw new NotImplementedException();
        }

        public override Task Trigger()
        {
            throw new NotImplementedException();
        }

        protected override Task<ModeConfigurationResult> Configure()
        {
            throw new NotImplementedException();
        }
    }
}
