/*
 * Progress report giving a value within a minimum to maximum span, plus an optional message; the
 * two-bound constructor sets the minimum to 0.
 */
using System;

namespace Mirotix.Platform {
    public class ProgressEventArgs : EventArgs {
        public double Value { get; private set; }
        public double Minimum { get; private set; }
        public double Maximum { get; private set; }
        public string Message { get; private set; }

        public ProgressEventArgs(double value, double maximum, string message = "")
            : this(value, 0, maximum, message) {
        }

        public ProgressEventArgs(double value, double minimum, double maximum, string message = "") {
            Value = value;
            Minimum = minimum;
            Maximum = maximum;
            Message = message;
        }

        public int Percentage {
            // Position of Value within the span, scaled to 100 and truncated: Value 3 on 0 to 8
            // gives 37.5, reported as 37.
            get { return (int)((Value - Minimum) * 100.0 / (Maximum - Minimum)); }
        }
    }
}
