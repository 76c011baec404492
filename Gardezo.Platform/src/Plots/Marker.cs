/*
 * Holds one chart marker as an observable object: its position, type, visibility and an optional
 * reference marker, each raising PropertyChanged only when its value actually changes. RelX and
 * RelY report the offset from the reference marker, or the absolute position when there is none. A
 * copy constructor duplicates a marker's settings.
 */
using System;
using System.ComponentModel;

namespace Gardezo.Platform.Plots
{
    public class Marker : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// A new marker is visible, of type Value, and sits at X = 0, Y = 0.
        /// </summary>
        public Marker(string id)
        {
            Id = id;
            Type = MarkerType.Value;
            IsVisible = true;
        }

        /// <summary>
        /// The copy points to the same reference marker instance as the source rather than to a
        /// copy of it, and it starts with no subscribers.
        /// </summary>
        public Marker(Marker marker)
        {
            Id = marker.Id;
            Type = marker.Type;
            IsVisible = marker.IsVisible;
            X = marker.X;
            Y = marker.Y;
            Reference = marker.Reference;
        }

        /// <summary>
        /// Changing Id raises no notification.
        /// </summary>
        public string Id { get; set; }

        private MarkerType m_type;
        public MarkerType Type
        {
            get { return m_type; }
            set
            {
                if (m_type != value)
                {
                    m_type = value;
                    FirePropertyChanged(nameof(Type));
                }
            }
        }

        private bool m_isVisible;
        public bool IsVisible
        {
            get { return m_isVisible; }
            set
            {
                if (m_isVisible != value)
                {
                    m_isVisible = value;
                    FirePropertyChanged(nameof(IsVisible));
                }
            }
        }

        private double m_x;
        public double X
        {
            get { return m_x; }
            set
            {
                // Because NaN never equals itself, assigning NaN raises a notification every time.
                if (m_x != value)
                {
                    m_x = value;
                    FirePropertyChanged(nameof(X));
                }
            }
        }

        private double m_y;
        public double Y
        {
            get { return m_y; }
            set
            {
                if (m_y != value)
                {
                    m_y = value;
                    FirePropertyChanged(nameof(Y));
                }
            }
        }

        private Marker? m_reference;
        public Marker? Reference
        {
            get { return m_reference; }
            set
            {
                // This compares instances, not positions, so a different marker at the same spot
                // still counts as a change.
                if (m_reference != value)
                {
                    m_reference = value;
                    FirePropertyChanged(nameof(Reference));
                }
            }
        }

        /// <summary>
        /// Computed on every read, with no change notification of its own; for X = 5 and a
        /// reference at X = 2 this gives 3.
        /// </summary>
        public double RelX
        {
            get
            {
                var r = Reference;
                if (r == null) return X;
                return X - r.X;
            }
        }

        public double RelY
        {
            get
            {
                var r = Reference;
                if (r == null) return Y;
                return Y - r.Y;
            }
        }

        private void FirePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
