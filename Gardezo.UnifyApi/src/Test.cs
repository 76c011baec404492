using System.Collections.Generic;

namespace Gardezo.UnifyApi
{
    /// <summary>
    /// Contains the configuration of a test.
    /// </summary>
    public class Test
    {
        /// <summary>
        /// Gets or sets the unique identifier for the test.
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// Gets or sets the name for the test.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the trigger mode for the test.
        /// </summary>
        public TriggerMode? TriggerMode { get; set; }

        /// <summary>
        /// Gets or sets the list of tags assigned to the test.
        /// </summary>
        public IList<string> Tags { get; set; }

        /// <summary>
        /// Gets or sets the number of test subplots. The number should be in the
        /// range of 1-6 depending on the firmware device model.
        /// </summary>
        public int? Subplots { get; set; }

        /// <summary>
        /// Gets or sets the list of traces to be acquired as part of the test.
        /// </summary>
        public IList<Trace> Traces { get; set; }
    }

    /// <summary>
    /// The test configuration result.
    /// </summary>
    public class TestConfigurationResult
    {
        /// <summary>
        /// Gets or sets a value indicating whether the test configuration was successful.
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// Gets or sets the list of test configuration error messages, which will be empty if
        /// the configuration was successful.
        /// </summary>
        public IList<string> ErrorMessages { get; set; }

        /// <summary>
        /// Gets or sets the list of test configuration warning messages, which will be empty if
        /// the configuration was completely successful without any undesired value modifications.
        /// </summary>
        public IList<string> WarningMessages { get; set; }

        /// <summary>
        /// Gets or sets the test configuration (including any modifications).
        /// </summary>
        /// <remarks>
        /// This value will be null if the errorMessages list is non-empty.
        /// If any test settings are modified but the configuration is successful, the
        /// warningMessages will list all of the modifications.
        /// </remarks>
        public Test Test { get; set; }
    }
}
