/*
 * Marker attribute carrying two boolean flags, AllMembers and Conditional.
 */
using System;

namespace Gardezo.Platform {
    public sealed class PreserveAttribute : System.Attribute {
        public bool AllMembers;
        public bool Conditional;
    }
}
