using System.Collections.Generic;

namespace Gardezo.IpaCommon
{
    /// <summary>
    /// Class represents all the different types of measurement data that may be published by the hub to the GUI, which uses measurements vs file I/O for its ui updates.
    /// </summary>
    [Platform.Preserve(AllMembers = true)]
    public class IPAMeasurementData
    {
        /// <summary>
        /// The event data reported by the IPA.
        /// </summary>
        public IPAData Data {get; set;}

        /// <summary>
        /// The measurement data for all the modes the hub sent measurments for. This dictionary should never be empty, but will defnitely have at least one entrty.
        /// </summary>
        public Dictionary<ModeID, MeasurementData> Measurements {get; set;}

        /// <summary>
        /// Constructor for new measurement data
        /// </summary>
        /// <param name="data">The Event data recevied from the IPA</param>
        /// <param name="measurements">
        /// The measurement data for any modes returned from the hub. This dictionary should never be empty, but will definitely 
        /// have at least one entrty.
        /// </param>
        public IPAMeasurementData(IPAData data, Dictionary<ModeID, MeasurementData> measurements)
        {
            // Both references are stored as given, with no copy and no null check.
            Data = data;
            Measurements = measurements;
        }

    }
}
