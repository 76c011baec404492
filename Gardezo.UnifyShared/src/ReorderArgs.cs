/*
 * Event data for a reorder, holding the position an item moved from and the position it moved to.
 */
using Gardezo.Platform;
using System;

namespace Gardezo.UnifyShared
{
    [PreserveAttribute(AllMembers = true)]
    public class ReorderArgs : EventArgs
    {
        public readonly int OldIndex;
        public readonly int NewIndex;

        public ReorderArgs(int oldIndex, int newIndex)
        {
            OldIndex = oldIndex;
            NewIndex = newIndex;
        }
    }
}
