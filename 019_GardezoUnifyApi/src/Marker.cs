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
           
    }
}
