namespace Gardezo.BpimCommon
{
    using System.Text.Json;
    using Gardezo.Platform;
    using Gardezo.Platform.Pim;

    // Result of performing a mode configuration.
    public class ModeConfigurationResult
    {
        /// <summary>
        /// Defaults to false, so a new result reports nothing applied until the configuration step
        /// sets it.
        /// </summary>
        public bool Configured { get; set; } = false;                               // True if the mode configuration has been applied.
        public string ConfigurationErrorMessage { get; set; } = "";                 // Contains message if any errors occur during configuration.
    }
}
