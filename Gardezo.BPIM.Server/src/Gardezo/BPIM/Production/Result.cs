using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Gardezo.BPIM.Production
{
    /// <summary>
    /// The running result of one test step: its status and progress, the peak and leading
    /// measurement points, and (not sent to clients) the receive ranges and points per sweep.
    /// </summary>
    public class Result
    {
        public Result()
        {
            RxRanges_kHz = new List<Range>();
            MeasurementPoints = new Dictionary<int, List<MeasurementPoint>>();
        }

        /// <summary>
        /// Null until the step has been judged.
        /// </summary>
        public bool? Pass { get; set; }

        public Status Status { get; set; }

        public double Progress { get; set; }

        public MeasurementPoint Peak { get; set; }

        public MeasurementPoint Lead { get; set; }

        [JsonIgnore]
        public List<Range> RxRanges_kHz { get; set; }

        [JsonIgnore]
        public Dictionary<int, List<MeasurementPoint>> MeasurementPoints { get; set; }
    }

    /// <summary>
    /// A step's result changed: Id is the step id.
    /// </summary>
    public class ResultEventArgs : EventArgs
    {
        public ResultEventArgs(int id, Result result)
        {
            Id = id;
            Result = result;
        }

        public int Id { get; private set; }

        public Result Result { get; private set; }
    }

    /// <summary>
    /// The unit-under-test details a production test carries and prints.
    /// </summary>
    public class Metadata
    {
        public string ModelNumber { get; set; }

        public string SerialNumber { get; set; }

        public string Operator { get; set; }

        public string Description { get; set; }

        public string ContractorLogoPath { get; set; }
    }
}
