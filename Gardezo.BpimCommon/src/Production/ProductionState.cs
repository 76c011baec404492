/*
 * Plain data holders for a production run: descriptive metadata about the unit under test, and a
 * named state that pairs a Test with step results keyed by an integer.
 */
namespace Gardezo.BpimCommon.Production
{
    public class Metadata
    {
        public string ModelNumber { get; set; }

        public string SerialNumber { get; set; }

        public string Operator { get; set; }

        public string Description { get; set; }

        public string ContractorLogoPath { get; set; }
    }

    public class ProductionState
    {
        public string Name { get; set; }

        public Test Test { get; set; }

        public Dictionary<int, StepResult> Results { get; set; }
    }
}
