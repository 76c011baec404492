using CommandLine;
using System;

namespace Gardezo.PimServer
{
    /// <summary>
    /// The entry point creates App by hand rather than through App.xaml so the parsed options can
    /// be set on it before Run starts startup.
    /// </summary>
    class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            App application = new App();
            // Must run before Run so App.xaml resources and the DispatcherUnhandledException
            // handler are attached.
            application.InitializeComponent();

            // Parse the command line options (passed back via my global; truely lame, but not otherwise lame)
            Parser.Default.ParseArguments<CommandLineOptions>(args).WithParsed(options => application.CommandLineOptions = options);

            // Start the application
            application.Run();
        }
    }
}
