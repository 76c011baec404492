using System.Runtime.InteropServices;

namespace Gardezo.BpimBackEnd
{
    public partial class BpimServer
    {
        /// <summary>
        /// The headless life cycle: Initialize and Start, then wait until the process is asked to
        /// stop (Ctrl+C or SIGTERM), then DisposeInstruments and Stop. Returns the exit code: 0
        /// after a clean stop, 1 when the server failed to start.
        /// </summary>
        public int Run()
        {
            using var stopRequested = new ManualResetEventSlim();
            ConsoleCancelEventHandler onCancel = (sender, e) => { e.Cancel = true; stopRequested.Set(); };
            Console.CancelKeyPress += onCancel;
            using var onTerminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context => { context.Cancel = true; stopRequested.Set(); });
            int exitCode = 0;
            try
            {
                Initialize();
                Start(false);
                m_logger?.LogInfo("Server running; Ctrl+C stops it.");
                stopRequested.Wait();
            }
            catch (Exception ex)
            {
                m_logger?.LogError("Server failed to start.", ex);
                exitCode = 1;
            }
            finally
            {
                Console.CancelKeyPress -= onCancel;
                DisposeInstruments();
                Stop();
            }
            return exitCode;
        }
    }
}
