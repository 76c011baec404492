using GalaSoft.MvvmLight;

namespace Gardezo.UnifyShared.ViewModels
{
    /// <summary>
    /// A named version of a limit that a trace can use.
    /// </summary>
    public class LimitVersionViewModel : ViewModelBase
    {
        private LimitViewModel m_limit;
        private bool m_isSelected;

        public LimitVersionViewModel(string version)
        {
            Version = version;
        }

        public string Version { get; }

        /// <summary>
        /// The limit this version was selected for.
        /// </summary>
        public LimitViewModel Limit
        {
            get => m_limit;
            set => Set(ref m_limit, value);
        }

        /// <summary>
        /// Whether the trace uses this version of its limit.
        /// </summary>
        public bool IsSelected
        {
            get => m_isSelected;
            set => Set(ref m_isSelected, value);
        }
    }
}
