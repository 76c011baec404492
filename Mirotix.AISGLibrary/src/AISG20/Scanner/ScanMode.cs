namespace Mirotix.AISG.Library.AISG20.Scanner
{
    /// <summary>
    /// Defines the different available Scan modes for calls to the AISG20
    /// Scanner.Scan method.
    /// </summary>
    public enum ScanMode
    {
        /// <summary>
        /// Scan from left to right.
        /// </summary>
        LeftToRight,

        /// <summary>
        /// Scan from right to left.
        /// </summary>
        RightToLeft
    }
}
