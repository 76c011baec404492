using System;
using System.Windows.Forms;

namespace Gardezo.UtilityCommon.UIElements
{
    /// <summary>
    /// Added an event that responds to smart value changed and built in a protection mechanism
    /// for numeric value changed that prevents screen that we should try not to present to the panel
    /// </summary>
    public class CustomNumericUpDown : NumericUpDown
    {
        enum UpdateState
        {
            Start,
            Update,
            Stop,
        }

        private readonly System.Windows.Forms.Timer m_timer = new System.Windows.Forms.Timer();
        private UpdateState m_updateState;
        private bool m_mute;

        public event EventHandler SmartValueChanged;

        public bool IsChanging
        {
            get
            {
                return m_updateState != UpdateState.Start;
            }
        }

        /// <summary>
        /// CUstom Numberic Up Down Constructor
        /// </summary>
        /// <returns></returns>
        public CustomNumericUpDown()
        {
            // Updates are settled at 100 ms per tick. After a burst of changes, the second event
            // fires two to three ticks after the last change.
            m_timer.Interval = 100;
            m_timer.Enabled = false;
            m_timer.Tick += OnTimedEvent;

            ValueChanged += CustomOnValueChanged;
        }

        /// <summary>
        /// Sets the numberic value
        /// </summary>
        /// <param name="muteChangeEvent">Indicate whether it should suppress change event or not</param>
        /// <param name="value">numberic value</param>
        /// <returns></returns>
        public void SetValue(bool muteChangeEvent, decimal value)
        {
            m_mute = muteChangeEvent;
            // Setting Value to the value it already has does not raise ValueChanged, so the mute
            // flag only matters when the value actually changes.
            Value = value;
            m_mute = false;
        }

        private void CustomOnValueChanged(object sender, EventArgs e)
        {
            if (!m_mute)
            {
                // Only fire the first time, but no more.
                if (!m_timer.Enabled)
                {
                    // The first change fires immediately. Changes during the timer window only
                    // mark Update, and the timer later reports them once.
                    OnSmartValueChanged(sender, e);
                    m_timer.Enabled = true;
                }
                else
                {
                    m_updateState = UpdateState.Update;
                }
            }
        }

        /// <summary>
        /// Update is moved to Stop, and Stop fires the event. This requires one full quiet tick
        /// before the settled value is reported. If nothing changed after the first event, the
        /// state stays Start and the timer keeps running.
        /// </summary>
        private void OnTimedEvent(object src, EventArgs e)
        {
            switch (m_updateState)
            {
                case UpdateState.Update:
                    {
                        m_updateState = UpdateState.Stop;
                        break;
                    }
                case UpdateState.Stop:
                    {
                        // The state goes back to Start, so the next change fires immediately
                        // again.
                        m_timer.Enabled = false;
                        m_updateState = UpdateState.Start;
                        OnSmartValueChanged(this, EventArgs.Empty);
                        break;
                    }
                case UpdateState.Start:
                    break;
                default:
                    break;
            }
        }

        private void OnSmartValueChanged(object sender, EventArgs e)
        {
#pragma warning disable CA1849 // Call async methods when in an async method
            SmartValueChanged?.Invoke(sender, e);
#pragma warning restore CA1849 // Call async methods when in an async method
        }
    }
}
