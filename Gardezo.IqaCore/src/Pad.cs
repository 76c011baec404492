namespace Gardezo.IqaCore
{
    using System;

    /// <summary>
    /// Fixed attenuator values built into the IQA.
    /// </summary>
    public class Pad
    {
        /// <summary>
        /// Pad value that is hardcoded in the IQA to the input of detector board
        /// </summary>
        public const Double detectors = 20.4;

        /// <summary>
        /// Pad value that is hardcoded in the IQA to the output of the transmitter go up the DUT (Device-Under-Test)
        /// </summary>
        public const Double output = 3.15;
    }
}
