using System;

namespace Gardezo.UnifyApi
{
    /// <summary>
    /// Marker settings; Reference1 and Reference2 hold ids of other markers, and unset fields stay
    /// null.
    /// </summary>
    public class Marker
    {
        public string Id { get; set; }
        public MarkerType? Type { get; set; }  
        public bool? IsVisible { get; set; }
        public double? XTarget { get; set; }
        public double? YTarget { get; set; }
        public double? XOffset { get; set; }
        public double? YThreshold { get; set; }
        public Unit? XUnit { get; set; }
        public Unit? YUnit { get; set; }    
        public string Reference1 { get; set; }
        public string Reference2 { get; set; }
        public MarkerSearchType? SearchType { get; set; }

        /// <summary>
        /// The chart axis the marker's references are read on.
        /// </summary>
        public string ChartAxis { get; set; }

        /// <summary>
        /// The type the marker's fields imply when Type is not given: Offset with an XOffset,
        /// Value with an XTarget; null when Type is given or nothing implies one.
        /// </summary>
        public MarkerType? Parse()
        {
            if (Type != null) return null;
            if (XOffset != null) return MarkerType.Offset;
            if (XTarget != null) return MarkerType.Value;
            return null;
        }
    }

    /// <summary>
    /// A marker on a two-dimensional chart; Scope true keeps it on its own trace, false makes it
    /// global.
    /// </summary>
    public class Marker2D : Marker
    {
        public bool? Scope { get; set; }
    }
}
