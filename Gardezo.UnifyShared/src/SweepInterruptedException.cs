/*
 * Exception that records which Interruption stopped a sweep, with or without a message. Its
 * ToString appends that interruption in brackets after the base text.
 */
using Gardezo.Platform.Pim;
using System;

namespace Gardezo.UnifyShared
{
    public class SweepInterruptedException : Exception
    {
        public SweepInterruptedException(Interruption interruption)
        {
            this.Interruption = interruption;
        }

        public SweepInterruptedException(Interruption interruption, string message) :
            base(message)
        {
            this.Interruption = interruption;
        }

        public Interruption Interruption { get; private set; }

        public override string ToString()
        {
            return $"{base.ToString()} [{this.Interruption} Interruption]";
        }
    }
}
