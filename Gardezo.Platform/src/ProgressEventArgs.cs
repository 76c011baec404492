/*
 * Immutable progress report of a value within a range, with an optional message.
 */
using System;

namespace Gardezo.Platform
{
    public class ProgressEventArgs : EventArgs
    {
        public double Value { get; private set; }

        public double Minimum { get; private set; }

        public double Maximum { get; private set; }

        public string Message { get; private set; }

        public ProgressEventArgs(double value, double maximum, string message = "") : this(value, 0, maximum, message)
        {
        }

        public ProgressEventArgs(double value, double minimum, double maximum, string message = "")
        {
            Value = value;
            Minimum = minimum;
            Maximum = maximum;
            Message = message;
        }

        /// <summary>
        /// Truncated toward zero: value 30 in 10 to 50 gives 20 * 100 / 40 = 50.
        /// </summary>
        public int Percentage => (int)((Value - Minimum) * 100 / (Maximum - Minimum));
    }
}
