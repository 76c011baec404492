/*
 * Describes test steps and the changes made to them. Step holds one step's settings, and StepEvent
 * records an add, delete, update, move or clear of steps. StepEvent is built only through its
 * static factories, each of which fills just the fields that kind of change needs. StepResult
 * holds a step's measured outcome, and its raw ranges and measurement points are left out of JSON.
 * ResultEventArgs carries one result with the two ids it belongs to, and StepConfiguration is a
 * settings form of nullable fields whose ToString renders it as JSON.
 */
using Gardezo.Platform;
using Gardezo.Platform.Pim;
using System.Text.Json;

namespace Gardezo.BpimCommon.Production
{
    public class Step
    {
        public int Id { get; set; }

        public int TestStepId { get; set; }

        public string InstrumentSerialNumber { get; set; }

        public int InstrumentId { get; set; }

        public bool IsValid { get; set; }

        public ModeId Mode { get; set; }

        public string Description { get; set; }

        public double PimThreshold_dBm { get; set; }

        public bool TxPowersLinked { get; set; }

        public ModeConfiguration Configuration { get; set; }

        public int TestDuration_ms { get; set; }

        public int SweepCount { get; set; }

        public bool CreatePlot { get; set; }

        public bool StopTestOnFail { get; set; }
    }

    public class StepEvent
    {
        /// <summary>
        /// The constructor is private, so instances come only from the factory methods below, which
        /// keep Type consistent with the fields that are set.
        /// </summary>
        private StepEvent()
        {
        }

        public string Type {  get; private set; }

        public int? TestStepId { get; private set; } = null;

        public int? Id { get; private set; } = null;

        public Step Step { get; private set; } = null;

        public int? Position { get; private set; } = null;

        /// <summary>
        /// Add is the only kind that carries both the Step and a Position. For example,
        /// NewAddEvent(step, 2) gives Type "Add", Position 2 and the step's Id and TestStepId.
        /// </summary>
        public static StepEvent NewAddEvent(Step step, int position)
        {
            return new StepEvent
            {
                Type = "Add",
                TestStepId = step.TestStepId,
                Id = step.Id,
                Step = step,
                Position = position
            };
        }

        /// <summary>
        /// Delete keeps only the ids, and Step and Position are null, so receivers must identify
        /// the step by Id or TestStepId.
        /// </summary>
        public static StepEvent NewDeleteEvent(Step step)
        {
            return new StepEvent
            {
                Type = "Delete",
                TestStepId = step.TestStepId,
                Id = step.Id,
                Step = null,
                Position = null
            };
        }

        public static StepEvent NewUpdateEvent(Step step)
        {
            return new StepEvent
            {
                Type = "Update",
                TestStepId = step.TestStepId,
                Id = step.Id,
                Step = step,
                Position = null
            };
        }

        /// <summary>
        /// Position comes first here, unlike NewAddEvent. The event holds the new Position and the
        /// ids but not the Step.
        /// </summary>
        public static StepEvent NewMoveEvent(int position, Step step)
        {
            return new StepEvent
            {
                Type = "Move",
                TestStepId = step.TestStepId,
                Id = step.Id,
                Step = null,
                Position = position
            };
        }

        /// <summary>
        /// Clear names no step: Id, TestStepId, Step and Position all stay null.
        /// </summary>
        public static StepEvent NewClearEvent()
        {
            return new StepEvent
            {
                Type = "Clear",
                Id = null,
                Step = null,
                Position = null
            };
        }
    }

    public class ResultEventArgs : EventArgs
    {
        /// <summary>
        /// All three values are fixed at construction, and the setters are private.
        /// </summary>
        public ResultEventArgs(int id, int testStepId, StepResult result)
        {
            Id = id;
            TestStepId = testStepId;
            Result = result;
        }

        public int Id { get; private set; }

        public int TestStepId { get; private set; }

        public StepResult Result {  get; private set; }
    }

    public class StepResult
    {
        /// <summary>
        /// Both collections start empty rather than null, so callers can add to them straight away.
        /// </summary>
        public StepResult() 
        {
            RxRanges_kHz = [];
            MeasurementPoints = [];
        }

        /// <summary>
        /// This is excluded from JSON, as is MeasurementPoints, so a serialized result carries only
        /// Pass, Status, Progress, Peak and Lead.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public List<Gardezo.Platform.Range> RxRanges_kHz { get; set; }

        public bool? Pass { get; set; }

        public StepStatus Status { get; set; }

        public double Progress { get; set; }

        [System.Text.Json.Serialization.JsonIgnore]
        public Dictionary<int, List<MeasurementPoint>> MeasurementPoints { get; set; }

        public MeasurementPoint Peak { get; set; }

        public MeasurementPoint Lead { get; set; }

        public override string? ToString()
        {
            // Writes "null" for a missing Peak or Lead instead of dereferencing it.
            return $"Progress: {Progress}, Peak_dBm: {(Peak == null ? "null" : Peak.Y.ToString())}, Lead_dBm: {(Lead == null ? "null" : Lead.Y.ToString())}";
        }
    }

    public class StepConfiguration
    {

        public string InstrumentSerialNumber { get; set; }

        public ModeId? Mode { get; set; }

        public string Description { get; set; }

        public double? PIMThreshold_dBm { get; set; }

        public bool? TxPowersLinked { get; set; }

        public Product Product { get; set; }

        public Dictionary<string, FrontPort> TxPorts { get; set; }

        public Dictionary<string, FrontPort> RxPorts { get; set; }

        public Dictionary<FrontPort, double> TestPortCableLosses_dB { get; set; }

        public double? Tx1Freq_kHz { get; set; }

        public double? Tx2Freq_kHz { get; set; }

        public double? Tx1Power_dBm { get; set; }

        public double? Tx2Power_dBm { get; set; }

        public double? TxSweepStep_kHz { get; set; }

        public Gardezo.Platform.Range Tx1SweepRange_kHz { get; set; }

        public Gardezo.Platform.Range Tx2SweepRange_kHz { get; set; }

        public bool? ManualMode { get; set; }

        public int? TestDuration_ms { get; set; }

        public int? SweepCount { get; set; }

        public bool? CreatePlot { get; set; }

        public bool? ShowPrompt { get; set; }

        public string PromptMessage { get; set; }

        public bool? StopTestOnFail { get; set; }

        /// <summary>
        /// Serializes every public property with default System.Text.Json options, so unset
        /// nullable fields appear as null in the text.
        /// </summary>
        public override string ToString()
        {
            return JsonSerializer.Serialize(this);
        }
    }
}
