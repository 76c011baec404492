namespace Gardezo.BPIM
{
    /// <summary>
    /// Defaults to not configured, so a result is a failure unless the mode sets Configured.
    /// </summary>
    public class ModeConfigurationResult
    {
        public ModeConfigurationResult()
        {
            this.Configured = false;
        }

        /// <summary>
        /// Did the confiugration succeed
        /// </summary>
        public bool Configured { get; set; }
        
        /// <summary>
        /// If the configuration failed, what was the error message.
        /// </summary>
        public string ConfigurationErrorMessage { get; set; }
    }
}
