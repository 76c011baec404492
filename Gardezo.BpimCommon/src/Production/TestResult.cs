using System.Text.Json.Serialization;
using Gardezo.BpimCommon;

namespace Gardezo.BpimCommon.Production;

/// <summary>
/// Defines the test results.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<TestResult>))]
public enum TestResult
{
    /// <summary>
    /// The test passed.
    /// </summary>
    Passed,
    /// <summary>
    /// The test failed.
    /// </summary>
    Failed,
    /// <summary>
    /// The test was aborted.
    /// </summary>
    Aborted,
}
