/*
 * Command-line options: an optional positional file name, plus nullable API-server port and
 * enabled flags, which stay null when not given.
 */
using CommandLine;

namespace Gardezo.UnifyWindows
{
    public class CommandLineOptions
    {
        [Value(0)]
        public string? FileName { get; set; }

        [Option]
        public uint? ApiServerPort { get; set; }

        [Option]
        public bool? ApiServerEnabled { get; set; }
    }
}
