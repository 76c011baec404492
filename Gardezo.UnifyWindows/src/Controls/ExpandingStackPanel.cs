/*
 * Lays children out in a single row or column and stretches them to fill the panel's length.
 * Measuring sums the desired lengths of the non-collapsed children, and arranging shares the
 * difference between the final length and that sum equally among them. The count and the sum pass
 * from MeasureOverride to ArrangeOverride through two fields, so arranging relies on a measure
 * pass having run first. When children want more than the space, the shortfall is taken equally
 * and each length is clamped at zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Gardezo.UnifyWindows.Controls
{
    public class ExpandingStackPanel : Panel
    {
        /// <summary>
        /// Written by MeasureOverride and read by ArrangeOverride: the number of non-collapsed
        /// children and the sum of their desired lengths along the stacking axis.
        /// </summary>
        int m_visibleElementsCount;
        double m_mainSize;

        /// <summary>
        /// Gets or sets the orientation of the StackPanel; defaults to
        /// Vertical
        /// </summary>
        public System.Windows.Controls.Orientation Orientation
        {
            get { return (System.Windows.Controls.Orientation)GetValue(OrientationProperty); }
            set { SetValue(OrientationProperty, value); }
        }

        public static readonly DependencyProperty OrientationProperty =
            DependencyProperty.Register(
                nameof(Orientation),
                typeof(System.Windows.Controls.Orientation),
                typeof(ExpandingStackPanel),
                new FrameworkPropertyMetadata(
                        Orientation.Vertical,
                        FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsArrange));


        protected override Size MeasureOverride(Size availableSize)
        {
            Orientation orientation = Orientation;
            var visibleChildren = new List<UIElement>(InternalChildren.Count);
            var mainSize = 0.0;
            var orthogonalSize = 0.0;
            foreach (UIElement child in InternalChildren)
            {
                if (child.Visibility == Visibility.Collapsed) continue;
                visibleChildren.Add(child);
                // Each child is measured against the whole available size, not the space left
                // after earlier children.
                child.Measure(availableSize);
                if (orientation == Orientation.Horizontal)
                {
                    mainSize += child.DesiredSize.Width;
                    orthogonalSize = Math.Max(orthogonalSize, child.DesiredSize.Height);
                }
                else
                {
                    mainSize += child.DesiredSize.Height;
                    orthogonalSize = Math.Max(orthogonalSize, child.DesiredSize.Width);
                }
            }
            m_visibleElementsCount = visibleChildren.Count;
            m_mainSize = mainSize;
            // The panel asks for all of the available length, or for the children's total length
            // when that axis is unbounded.
            return orientation == Orientation.Horizontal
                ? new Size(double.IsInfinity(availableSize.Width) ? mainSize : availableSize.Width, orthogonalSize)
                : new Size(orthogonalSize, double.IsInfinity(availableSize.Height) ? mainSize : availableSize.Height);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            Orientation orientation = Orientation;
            var offset = 0.0;
            var orthogonalOffset = 0.0;
            double mainSize;
            mainSize = orientation == Orientation.Horizontal ? finalSize.Width : finalSize.Height;
            // For example, a 300-wide horizontal panel whose two visible children want 50 and 70
            // gives (300 − 120) / 2 = 90 extra each, so they get 140 and 160.
            double extraMainSize = (mainSize - m_mainSize) / (m_visibleElementsCount);
            foreach (UIElement child in InternalChildren)
            {
                Size childSize = child.DesiredSize;
                if (orientation == Orientation.Horizontal)
                {
                    childSize = new Size(Math.Max(0.0, childSize.Width + extraMainSize), childSize.Height);
                }
                else
                {
                    childSize = new Size(childSize.Width, Math.Max(0.0, childSize.Height + extraMainSize));
                }
                // Each rectangle starts where the previous visible child ended and spans the rest
                // of the panel; the step below then trims it to the child's length.
                var childBounds = new Rect(offset, orthogonalOffset, Math.Max(0.0, finalSize.Width - offset),
                                           Math.Max(0.0, finalSize.Height - orthogonalOffset));
                // Collapsed children do not advance the offset but are still arranged in the
                // remaining space.
                if (child.Visibility != Visibility.Collapsed)
                {
                    if (orientation == Orientation.Horizontal)
                    {
                        offset += childSize.Width;
                        childBounds.Width = childSize.Width;
                    }
                    else
                    {
                        orthogonalOffset += childSize.Height;
                        childBounds.Height = childSize.Height;
                    }
                }
                child.Arrange(childBounds);
            }
            return finalSize;
        }
    }
}
