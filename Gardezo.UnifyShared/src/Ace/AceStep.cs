using System.Collections.Generic;
using GalaSoft.MvvmLight;
using Gardezo.PimPalClient;
using Gardezo.Platform.Pim;

namespace Gardezo.UnifyShared.Ace
{
    /// <summary>
    /// One step of an ACE calibration: the kit slot whose standard it measures, the front port it
    /// is measured on, and its progress and results.
    /// </summary>
    public class AceStep : ObservableObject
    {
        private double m_progress;
        private bool m_completed;
        private bool m_enabled;

        public AceStep(AceKitSlot slot, FrontPort port)
        {
            Slot = slot;
            Port = port;
        }

        public AceKitSlot Slot { get; }

        public FrontPort Port { get; set; }

        public double Progress
        {
            get => m_progress;
            set => Set(ref m_progress, value);
        }

        public bool Completed
        {
            get => m_completed;
            set => Set(ref m_completed, value);
        }

        public bool Enabled
        {
            get => m_enabled;
            set => Set(ref m_enabled, value);
        }

        public List<Result> Results { get; } = new List<Result>();
    }
}
