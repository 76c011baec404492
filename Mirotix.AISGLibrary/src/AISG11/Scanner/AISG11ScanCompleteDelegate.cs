using System;

namespace Mirotix.AISG.Library.AISG11.Scanner
{
    /// <summary>
    /// The delegate passed as an argument to AISG11Scanner.ScanComplete.
    /// </summary>
    /// <param name="scanCompleted">The time at which the scan completed</param>
    public delegate void AISG11ScanCompleteDelegate(DateTime scanCompleted);
}
