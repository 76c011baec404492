/*
 * Renumbers every item after each collection change so that an annotation's YPos always equals its
 * current index, e.g. after removing item 0 the former item 1 gets YPos 0.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Runtime.CompilerServices;

namespace Gardezo.UnifyShared.Plotting;

public class AnnotationStacker : ObservableCollection<StackableAnnotation>
{
    protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
    {
        base.OnCollectionChanged(e);

        for (int i = 0; i < Items.Count; i++)
            this.Items[i].YPos = i;
    }
}
