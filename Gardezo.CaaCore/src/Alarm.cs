/*
 * Tracks one measured value and flags an alarm when the value is outside a range, or inside it
 * when IsInverse is set. IsAlarmingChanged is raised only when the flag actually flips. The
 * constructor calls Reset, so a new alarm is enabled, has no range and does not alarm until a
 * range is set.
 */
using System;
using Gardezo.Platform;

namespace Gardezo.CaaCore
{
    public class Alarm
    {
        public readonly Caa Caa;

        public Alarm(Caa caa)
        {
            Caa = caa;
            Reset();
        }

        public double Value { get; protected set; }

        public Gardezo.Platform.Range Range { get; set; }
        
        public bool IsInverse { get; set; }

        public bool IsEnabled { get; set; }

        public bool IsAlarming { get; set; }

        public event EventHandler IsAlarmingChanged;

        public void Update(double value)
        {
            Value = value;
            // With no range the value is still stored, but the alarm state and its event are left
            // untouched.
            if (Range == null) return;

            var isAlarming = IsAlarming;
            // A disabled alarm always evaluates to false here, whatever the value.
            IsAlarming = IsEnabled &&
                (IsInverse
                    ? Range.Contains(Value)
                    : false == Range.Contains(Value));
            if (IsAlarming != isAlarming) FireIsAlarmingChanged();
        }

        public void Reset()
        {
            Value = 0;
            Range = null;
            IsInverse = false;
            IsEnabled = true;
            IsAlarming = false;
        }

        private void FireIsAlarmingChanged()
        {
            if (IsAlarmingChanged != null)
                IsAlarmingChanged(this, EventArgs.Empty);
        }
    }
}
