/*
 * Groups one or more Steps that run together, along with the manual-mode and prompt settings that
 * Test reads and writes for the group.
 */
using System.Collections.Generic;

namespace Gardezo.BpimCommon.Production;

public class TestStep
{
    public TestStep()
    {
        Steps = new List<Step>();
    }

    /// <summary>
    /// Test.Read and Write neither read nor write this value, so it stays 0 after loading;
    /// TestStepEvent copies it into events.
    /// </summary>
    public int Id { get; set; }

    /// <summary>
    /// An empty list counts as valid, because TrueForAll returns true when there are no elements. A
    /// null list is invalid.
    /// </summary>
    public bool IsValid => Steps != null && Steps.TrueForAll(s => s.IsValid);

    public List<Step> Steps { get; set; }

    public bool ManualMode { get; set; }

    public bool ShowPrompt { get; set; }

    public string PromptMessage { get; set; }
}
