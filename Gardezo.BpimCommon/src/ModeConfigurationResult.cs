/*
 * Reports whether a mode was configured; Configured starts false and the error message starts
 * null.
 */
namespace Gardezo.BpimCommon
{
    public class ModeConfigurationResult
    {
        public ModeConfigurationResult()
        {
            Configured = false;
        }
       
        public bool Configured { get; set; }
        public string ConfigurationErrorMessage { get; set; }
    }
}
