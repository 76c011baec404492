/*
 * Holds one poll snapshot for an instrument group: PollData for each instrument keyed by int, plus
 * group-wide flags and test progress. Only InstrumentPollData starts non-null; Results stays null
 * until it is assigned.
 */
using System.Collections.Generic;
using Gardezo.Platform.Pim;

namespace Gardezo.BpimCommon
{
    public class GroupPollData
    {
        public GroupPollData()
        {
            InstrumentPollData = new Dictionary<int, PollData>();
        }

        public Dictionary<int, PollData> InstrumentPollData { get; set; }

        public string Master { get; set; }
        public bool Locked { get; set; }
        public bool Paused { get; set; }

        public bool Testing { get; set; }
        public int? TestStepIndex { get; set; }
        public Dictionary<int, Gardezo.BpimCommon.Production.StepResult> Results { get; set; }
    }
}
