using CommandLine;

namespace Gardezo.PimServer
{
    /// <summary>
    /// Both options are nullable so "not given" can be told apart from an explicit false; the
    /// callers pick defaults when the value is null.
    /// </summary>
    public class CommandLineOptions
    {
        /// <summary>
        /// Controls whether to minimize or hide the application when it is minimized, default is minimize.
        /// </summary>
        [Option]
        public bool? MinimizeToSystemTray { get; set; }


        /// <summary>
        /// Controls whether to redirect the Webserver Output, default is redirect.
        /// </summary>
        [Option]
        public bool? RedirectWebServerOutput { get; set; }
    }
}
