/*
 * Event data with a string tag and up to two indexes. The two-argument constructor sets Index2 to
 * -1, and the parameterless one leaves the tag null and both indexes 0.
 */
using System;

namespace Gardezo.UnifyShared
{
    public class TagEventArgs : EventArgs
    {
        public TagEventArgs() : base() { }
        public TagEventArgs(string tag, int index) : this(tag, index, -1) { }
        public TagEventArgs(string tag, int index, int index2) : base()
        {
            this.Tag = tag;
            this.Index = index;
            this.Index2 = index2;
        }

        public string Tag { get; private set; }
        public int Index { get; private set; }
        public int Index2 { get; private set; }
    }
}
