namespace Gardezo.CaaCore
{
    /// <summary>
    /// Versions of the configuration sets stored in an analyser (core, state, calibration), each
    /// a short string such as "3". The core version names the configuration file to load.
    /// </summary>
    public class ConfigurationVersions
    {
        public string Core { get; set; }
        public string State { get; set; }
        public string Calibration { get; set; }
    }
}
