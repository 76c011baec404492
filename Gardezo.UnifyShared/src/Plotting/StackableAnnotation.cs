/*
 * An OxyPlot Annotation subclass adding one settable integer, YPos.
 */
using OxyPlot.Annotations;

namespace Gardezo.UnifyShared.Plotting;

public class StackableAnnotation : Annotation
{
    #region Public Properties

    public int YPos { get; set; }

    #endregion
}
