using System;

namespace Mirotix.AISG.Library.AISG20.Scanner
{
    /// <summary>
    /// The delegate passed as an argument to AISG20Scanner.ScanComplete.
    /// </summary>
    /// <param name="scanCompleted">The time at which the scan completed</param>
    public delegate void AISG20ScanCompleteDelegate(DateTime scanCompleted);
}
