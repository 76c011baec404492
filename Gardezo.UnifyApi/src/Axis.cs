using System;

namespace Gardezo.UnifyApi
{
    /// <summary>
    /// Axis settings for a plot; every member is nullable so an unset value can be told apart from
    /// false or zero.
    /// </summary>
    public class Axis
    {
        public bool? Locked { get; set; }
        public bool? UseRange { get; set; }
        public Unit? Unit { get; set; }
        public Range Range { get; set; }
    }
}
