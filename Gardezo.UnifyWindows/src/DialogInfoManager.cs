/*
 * Watches a WPF window and raises Changed with a snapshot of its state and bounds whenever it
 * moves, resizes, changes window state or starts closing. Each snapshot is built fresh from the
 * live window by GetDialogInfo. The only stored state is whether closing has begun.
 */
using static Gardezo.UnifyShared.DialogInfo;
using System;
using System.ComponentModel;
using System.Windows;

namespace Gardezo.UnifyWindows
{
    public class DialogInfoManager
    {
        Window m_window;
        /// <summary>
        /// Set once in OnWindowClosing and never cleared. From then on, every snapshot reports
        /// Closed, even if the closing is cancelled.
        /// </summary>
        bool m_isWindowClosed;

        public event EventHandler<Gardezo.UnifyShared.DialogInfo?>? Changed;

        public DialogInfoManager(Window window)
        {
            m_window = window;
            m_window.LocationChanged += OnWindowChanged;
            m_window.SizeChanged += OnWindowChanged;
            m_window.StateChanged += OnWindowChanged;
            m_window.Closing += OnWindowClosing;
        }

        /// <summary>
        /// Builds the state and the bounds separately, so a closing window that is maximised still
        /// reports its restore bounds.
        /// </summary>
        Gardezo.UnifyShared.DialogInfo GetDialogInfo()
        {
            var state = new Gardezo.UnifyShared.DialogInfo();

            if (m_isWindowClosed)
            {
                state.State = DialogState.Closed;
            }
            else if (WindowState.Maximized == m_window.WindowState)
            {
                state.State = DialogState.Maximized;
            }
            else
            {
                state.State = DialogState.Normal;
            }

            // A maximised window's Left/Top/ActualWidth fill the screen, so RestoreBounds is used
            // instead. It holds the normal-size rectangle the window returns to.
            if (WindowState.Maximized == m_window.WindowState)
            {
                state.X = m_window.RestoreBounds.X;
                state.Y = m_window.RestoreBounds.Y;
                state.Width = m_window.RestoreBounds.Width;
                state.Height = m_window.RestoreBounds.Height;
            }
            else
            {
                state.X = m_window.Left;
                state.Y = m_window.Top;
                state.Width = m_window.ActualWidth;
                state.Height = m_window.ActualHeight;
            }

            return state;
        }

        /// <summary>
        /// Public and shaped like an event handler, so a caller can wire it to any extra event to
        /// force a snapshot.
        /// </summary>
        public void FireChangedHandler(object sender, EventArgs e)
        {
            FireChanged(GetDialogInfo());
        }

        void OnWindowClosing(object? sender, CancelEventArgs e)
        {
            // The flag must be set before GetDialogInfo runs, so that this snapshot already
            // reports Closed.
            m_isWindowClosed = true;
            FireChanged(GetDialogInfo());
        }

        void OnWindowChanged(object? sender, EventArgs e)
        {
            FireChanged(GetDialogInfo());
        }

        void FireChanged(Gardezo.UnifyShared.DialogInfo info)
        {
            Changed?.Invoke(this, info);
        }
    }
}
