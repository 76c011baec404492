/*
 * Code-behind for a list of report items that adds drag-to-reorder by mouse or touch,
 * tap-to-select in selection mode, auto-save of a few report fields, and the dialogs the view
 * model asks for through its events. A drag starts when the pointer is pressed on an item and then
 * moves past the system drag distance while reorder is enabled. DragListItem then sets IsDragging,
 * shows a half-transparent ghost of the item in an adorner layer, and runs a blocking DoDragDrop
 * that carries the source index. Dropping on another item sends the source and target indices to
 * the view model's ReorderCommand. The saved start point is shifted as the list scrolls so the
 * ghost stays under the pointer. Reorder and selection modes are kept exclusive in both
 * directions.
 */
using Gardezo.UnifyShared;
using Gardezo.UnifyShared.Models;
using Gardezo.UnifyShared.ViewModels;
using Gardezo.UnifyWindows.Dialogs;
using Sentry;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using GalaSoft.MvvmLight.Command;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Gardezo.UnifyWindows.Views
{
    /// <summary>
    /// Interaction logic for ReportView.xaml
    /// </summary>
    public partial class ReportView : UserControl
    {
        /// <summary>
        /// Set by DragListItem for the length of a drag. OnListScrollChanged shifts the start point
        /// only while it is true, and OnListItemDrop ignores drops when it is false.
        /// </summary>
        public static readonly DependencyProperty IsDraggingProperty =
           DependencyProperty.Register("IsDragging", typeof(bool), typeof(ReportView), new PropertyMetadata(false));

        /// <summary>
        /// Gates capturing touch on press and starting a drag on mouse move. ToggleReorderCommand
        /// flips it, and entering selection mode forces it off.
        /// </summary>
        public static readonly DependencyProperty IsReorderEnabledProperty =
            DependencyProperty.Register("IsReorderEnabled", typeof(bool), typeof(ReportView), new PropertyMetadata(false));

        private ReportViewModel m_vm = null;

        /// <summary>
        /// Pointer position relative to m_reportItemList, saved on press. It is both the origin of
        /// the drag threshold and the vertical anchor of the ghost.
        /// </summary>
        private Point m_startPointerPos;
        /// <summary>
        /// Non-null only during a drag: InitializeDragGhost creates it and DisposeDragGhost clears
        /// it.
        /// </summary>
        private DragAdorner m_dragGhost;
        private ScrollViewer m_reportItemListScrollViewer;
        private RelayCommand m_toggleReorderCommand;

        public ReportView()
        {
            InitializeComponent();
            // Read once, right after InitializeComponent, so the markup must already have set the
            // DataContext. Later DataContext changes are not picked up.
            m_vm = DataContext as ReportViewModel;
            m_vm.EditItemRequest += OnEditItemRequest;
            m_vm.FindReplaceTagsRequest += OnFindReplaceTagsRequest;
            m_vm.PropertyChanged += OnReportPropertyChanged;

            //scroll viewer to handle scroll
            m_reportItemListScrollViewer = (ScrollViewer)FindDescendant<ScrollViewer>(m_reportItemList);
            m_reportItemListScrollViewer.ScrollChanged += OnListScrollChanged;

            // Creates the command and makes bound controls evaluate its CanExecute now that m_vm
            // is set.
            ToggleReorderCommand.RaiseCanExecuteChanged();
        }

        public bool IsDragging
        {
            get { return (bool)GetValue(IsDraggingProperty); }
            set { SetValue(IsDraggingProperty, value); }
        }

        public bool IsReorderEnabled
        {
            get { return (bool)GetValue(IsReorderEnabledProperty); }
            set { SetValue(IsReorderEnabledProperty, value); }
        }

        /// <summary>
        /// Created on first access. Turning reorder on clears selection mode. CanExecute is true
        /// only when m_vm exists and is not loading, because a null m_vm yields null, which is not
        /// equal to false.
        /// </summary>
        public RelayCommand ToggleReorderCommand => m_toggleReorderCommand ??= new RelayCommand(
                () =>
                {
                    IsReorderEnabled = !IsReorderEnabled;
                    if (IsReorderEnabled && m_vm != null)
                    {
                        m_vm.IsSelectionMode = false;
                    }
                },
                () => m_vm?.IsLoading == false
            );

        /// <summary>
        /// The ghost is a rectangle painted with a VisualBrush of the item at its current render
        /// size. It is placed in the adorner layer of m_reportItemListAdorner so it draws above the
        /// list.
        /// </summary>
        private void InitializeDragGhost(UIElement view)
        {
            //create drag ghost
            m_dragGhost = new DragAdorner(view, view.RenderSize, new VisualBrush(view))
            {
                Opacity = 0.5
            };

            //add adorner to parent having listview control
            m_reportItemListAdorner.AdornerLayer.Add(m_dragGhost);
        }

        /// <summary>
        /// Does nothing when no ghost exists. Update makes the layer redraw so the ghost disappears
        /// at once.
        /// </summary>
        private void DisposeDragGhost()
        {
            if (null != m_dragGhost)
            {
                m_reportItemListAdorner.AdornerLayer.Remove(m_dragGhost);
                m_dragGhost = null;
                m_reportItemListAdorner.AdornerLayer.Update();
            }
        }

        /// <summary>
        /// The source may be any child inside an item, so the method walks up to its ListViewItem
        /// and returns without dragging when there is none. The item's index in m_vm.Items travels
        /// under the "dragIndex" key. DoDragDrop blocks until the drop finishes or is cancelled, so
        /// the steps after it reset the drag state whatever the outcome.
        /// </summary>
        private void DragListItem(DependencyObject originalSource)
        {
            //walk up items
            var item = FindParent<ListViewItem>(originalSource);
            if (null == item)
            {
                return;
            }

            //retrieve view model from list view
            var vm = (ReportItemViewModel)m_reportItemList.ItemContainerGenerator.ItemFromContainer(item);

            //dragging starting

            IsDragging = true;

            //drag ghost
            InitializeDragGhost(item);

            //drag over handler for ghost positioning
            m_reportItemList.PreviewDragOver += OnListPreviewDragOver;

            //drag and drop
            DragDrop.DoDragDrop(item, new DataObject("dragIndex", m_vm.Items.IndexOf(vm)), DragDropEffects.Move);
            //drag ended
            IsDragging = false;

            //un-hook drag over event
            m_reportItemList.PreviewDragOver -= OnListPreviewDragOver;

            //dispose of ghost
            DisposeDragGhost();

        }

        /// <summary>
        /// The start point is recorded whether or not reorder is on. In reorder mode, capturing
        /// routes further touch input to this item, and marking the event handled stops it from
        /// going on.
        /// </summary>
        private void OnListItemTouchDown(object sender, TouchEventArgs e)
        {
            //save point on down event for usage on move
            m_startPointerPos = e.GetTouchPoint(m_reportItemList).Position;

            //if enabled
            if (IsReorderEnabled)
            {
                //capture touch
                var li = (ListViewItem)sender;
                //can't release capture in up event as in drag scenario, may not get up
                li.CaptureTouch(e.TouchDevice);

                //handled
                e.Handled = true;
            }
        }

        /// <summary>
        /// Per the comment in the touch-down handler, this release may never run after a drag.
        /// </summary>
        private void OnListItemTouchUp(object sender, TouchEventArgs e)
        {
            //release touch
            var li = (ListViewItem)sender;
            li.ReleaseTouchCapture(e.TouchDevice);
        }

        /// <summary>
        /// A preview handler runs before the item's children see the press, so the start point is
        /// stored before anything else handles it.
        /// </summary>
        private void OnListPreviewMouseLeftButtonDown(object sender, MouseEventArgs e)
        {
            //save point on down event for usage on move
            m_startPointerPos = e.GetPosition(m_reportItemList);
        }

        /// <summary>
        /// A drag begins once either axis alone moves farther than its system minimum from the
        /// point saved on press. For example, a move straight down starts a drag as soon as its
        /// vertical distance exceeds MinimumVerticalDragDistance, even with no horizontal movement.
        /// </summary>
        private void OnListMouseMove(object sender, MouseEventArgs e)
        {
            //check if left button pressed
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                //if enabled
                if (IsReorderEnabled)
                {
                    //get drag diff
                    var dragDiff = m_startPointerPos - e.GetPosition(m_reportItemList);

                    //check if min distance exceeded
                    if (Math.Abs(dragDiff.X) > SystemParameters.MinimumHorizontalDragDistance ||
                        Math.Abs(dragDiff.Y) > SystemParameters.MinimumVerticalDragDistance)
                    {
                        //pass original source, as mouse move event will bubble from child
                        DragListItem((DependencyObject)e.OriginalSource);
                    }
                }
            }
        }

        /// <summary>
        /// The ghost moves only vertically. Top is the pointer Y minus the start Y, so the item
        /// keeps the offset at which it was grabbed. For example, grabbing at Y=120 and pointing at
        /// Y=200 gives Top=80, which draws the ghost 80 px below the item's own place.
        /// </summary>
        private void OnListPreviewDragOver(object sender, DragEventArgs e)
        {
            //get point on list
            var currPointerPos = e.GetPosition(m_reportItemList);

            //update drag ghost position
            m_dragGhost.Left = 0;
            m_dragGhost.Top = currPointerPos.Y - m_startPointerPos.Y; //we don't have smooth scrolling

            //do view scroll
            if (currPointerPos.Y < 60)//scroll up when near bounds
            {
                // Within 60 px of the top, each drag-over event scrolls up 10 px. The Max keeps
                // the offset from going below 0.
                m_reportItemListScrollViewer.ScrollToVerticalOffset(Math.Max(0, m_reportItemListScrollViewer.VerticalOffset - 10));
            }
            // For example, with a list 500 px tall, a drag-over below Y=440 scrolls down 10 px.
            if (currPointerPos.Y > m_reportItemList.ActualHeight - 60)//scroll down when near bounds
            {
                m_reportItemListScrollViewer.ScrollToVerticalOffset(Math.Max(0, m_reportItemListScrollViewer.VerticalOffset + 10));
            }
        }

        /// <summary>
        /// Scrolling moves the adorned item by VerticalChange, so the same amount is taken from the
        /// start Y. Scrolling down 10 px moves the item up 10 px; Top then grows by 10 and the
        /// ghost stays under the pointer.
        /// </summary>
        private void OnListScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            if (IsDragging)
            {
                m_startPointerPos.Y -= e.VerticalChange;
            }
        }

        /// <summary>
        /// The sender is the item container under the drop, and its index is the target. Dragging
        /// the item at index 0 onto the item at index 3 gives ReorderArgs(0, 3). IsDragging is
        /// cleared here and again once DoDragDrop returns.
        /// </summary>
        private void OnListItemDrop(object sender, DragEventArgs e)
        {
            //check if container is source
            if (!IsDragging)
            {
                return;
            }

            //retrieve view model from list view
            var vm = (ReportItemViewModel)m_reportItemList.ItemContainerGenerator.ItemFromContainer((DependencyObject)sender);

            //get source and target indices
            var reorderArgs = new ReorderArgs((int)e.Data.GetData("dragIndex"), m_vm.Items.IndexOf(vm));

            //run command with source and target indices if possible
            if (m_vm.ReorderCommand.CanExecute(reorderArgs))
            {
                m_vm.ReorderCommand.Execute(reorderArgs);
            }

            //handled by container 
            IsDragging = false;
        }

        /// <summary>
        /// Selection mode changes only turn reorder off, and changes to the listed scalar
        /// properties save the report at once.
        /// </summary>
        private void OnReportPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            //if disabled while selection
            if (e?.PropertyName == nameof(ReportViewModel.IsSelectionMode))
            {
                // Together with ToggleReorderCommand, this keeps reorder and selection from being
                // on at the same time.
                if (m_vm.IsSelectionMode)
                {
                    IsReorderEnabled = false;
                }
            }
            //auto save scalar properties
            else
            {
                // A change to any of these four properties triggers Save. Changes to other
                // properties do not.
                var autoSavePropertyNames = new string[]
                {
                    nameof(ReportViewModel.Site),
                    nameof(ReportViewModel.Operator),
                    nameof(ReportViewModel.Comment),
                    nameof(ReportViewModel.LocationDescription)
                };

                if (!string.IsNullOrEmpty(e?.PropertyName) && autoSavePropertyNames.Contains(e.PropertyName))
                {
                    m_vm.Save();
                }
            }
        }

        /// <summary>
        /// Marks the item as editing and brings forward an existing owned window whose DataContext
        /// equals the item. Otherwise it opens a new modeless edit dialog owned by the main window
        /// and clears IsEditing when that dialog closes.
        /// </summary>
        private void OnEditItemRequest(ReportViewModel sender,
                                       ReportItemViewModel vm)
        {
            vm.IsEditing = true;

            //see if dialog exists
            var dlg = Application.Current.MainWindow.OwnedWindows.Cast<Window>()
                .SingleOrDefault(window => vm.Equals(window.DataContext)) as ReportItemEditDialog;
            if (null != dlg)
            {
                dlg.Focus();
                return;
            }

            dlg = new ReportItemEditDialog(new ReportItemEditViewModel(vm.Model, vm.FormatOptions))
            {
                Owner = Application.Current.MainWindow
            };
            // Uses the same source-initialized handler as the app's other windows.
            dlg.SourceInitialized += App.OnWindowSourceInitialized;
            dlg.Closing += (s, e) => vm.IsEditing = false;
            dlg.Show();
        }

        /// <summary>
        /// ShowDialog is modal, so this returns only after the dialog closes.
        /// </summary>
        private void OnFindReplaceTagsRequest(ReportViewModel sender)
        {
            var dlg = new FindReplaceTagsDialog(new FindReplaceTagsViewModel(sender.Model))
            {
                Owner = Application.Current.MainWindow
            };
            dlg.ShowDialog();
        }

        /// <summary>
        /// Works only in selection mode. A press anywhere on an item toggles its IsSelected and is
        /// marked handled, so it never reaches the item's own handling.
        /// </summary>
        private void OnReportItemPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (null == m_vm || !m_vm.IsSelectionMode)
            {
                return;
            }

            //select report item
            if (sender is FrameworkElement fe && fe.DataContext is ReportItemViewModel reportItem)
            {
                //toggle check state
                reportItem.IsSelected = !reportItem.IsSelected;
                //we won't allow enter edit during selection mode
                e.Handled = true;
            }
        }

        /// <summary>
        /// Starts at the parent, so the child itself is never returned even if it is a T. Returns
        /// null when the tree root is reached without a match.
        /// </summary>
        public static T FindParent<T>(DependencyObject child) where T : DependencyObject
        {
            //walk up parent using visual tree
            var parent = VisualTreeHelper.GetParent(child);

            //if not found
            if (null == parent)
            {
                return null;
            }

            //if not right type, keep going up
            return parent is T t ? t : FindParent<T>(parent);
        }

        /// <summary>
        /// A depth-first search that returns the element itself if it is a T, otherwise the first
        /// match among its children in order, or null. ApplyTemplate builds template parts so that
        /// controls not yet loaded can be searched.
        /// </summary>
        public static Visual FindDescendant<T>(Visual element)
        {
            //if no element
            if (null == element)
            {
                return null;
            }

            //if found
            if (element is T)
            {
                return element;
            }

            //loop through children
            Visual foundElement = null;
            if (element is FrameworkElement fe)
            {
                fe.ApplyTemplate();
            }

            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(element); i++)
            {
                var visual = VisualTreeHelper.GetChild(element, i) as Visual;
                foundElement = FindDescendant<T>(visual);
                if (null != foundElement)
                {
                    break;
                }
            }

            return foundElement;
        }


        /// <summary>
        /// An adorner with one non-hit-testable rectangle as its only child. Its offsets are
        /// applied through GetDesiredTransform rather than layout, so moving it needs no new
        /// measure pass.
        /// </summary>
        private class DragAdorner : Adorner
        {
            private Rectangle _child = null;
            private double _offsetLeft = 0;
            private double _offsetTop = 0;

            public DragAdorner(UIElement adornedElement, Size size, Brush brush)
              : base(adornedElement)
            {
                // Because the rectangle is not hit-test visible, drag-over and drop events reach
                // the item under the pointer rather than the ghost.
                var rect = new Rectangle
                {
                    Fill = brush,
                    Width = size.Width,
                    Height = size.Height,
                    IsHitTestVisible = false
                };

                _child = rect;
            }

            /// <summary>
            /// The translation comes after the base transform, so the ghost is drawn at the adorned
            /// item's position shifted by (Left, Top).
            /// </summary>
            public override GeneralTransform GetDesiredTransform(GeneralTransform transform)
            {
                var result = new GeneralTransformGroup();
                result.Children.Add(base.GetDesiredTransform(transform));
                result.Children.Add(new TranslateTransform(_offsetLeft, _offsetTop));
                return result;
            }

            public double Left
            {
                get { return _offsetLeft; }
                set
                {
                    _offsetLeft = value;
                    UpdateLocation();
                }
            }

            /// <summary>
            /// Sets both offsets with a single layer update.
            /// </summary>
            public void SetOffsets(double left, double top)
            {
                _offsetLeft = left;
                _offsetTop = top;
                UpdateLocation();
            }

            public double Top
            {
                get { return _offsetTop; }
                set
                {
                    _offsetTop = value;
                    UpdateLocation();
                }
            }

            /// <summary>
            /// The desired size comes from the rectangle's fixed Width and Height, set from the
            /// item's render size.
            /// </summary>
            protected override Size MeasureOverride(Size constraint)
            {
                _child.Measure(constraint);
                return _child.DesiredSize;
            }

            protected override Size ArrangeOverride(Size finalSize)
            {
                _child.Arrange(new Rect(finalSize));

                return finalSize;
            }

            /// <summary>
            /// Ignores the index because there is only one child.
            /// </summary>
            protected override Visual GetVisualChild(int index)
            {
                return _child;
            }

            protected override int VisualChildrenCount
            {
                get { return 1; }
            }

            /// <summary>
            /// AdornerLayer.Update makes the layer query GetDesiredTransform again, which is how
            /// new offsets reach the screen. It does nothing before the adorner is in a layer.
            /// </summary>
            private void UpdateLocation()
            {
                if (Parent is AdornerLayer adornerLayer)
                {
                    adornerLayer.Update(AdornedElement);
                }
            }
        }
    }
}
