/*
 * Turns an ItemsControl into a drop target whose decisions are delegated to routed events. The
 * IsDropTarget attached property creates one helper per control on demand, stores it in a
 * read-only attached property, and switches its monitoring on or off. While monitoring, each drag
 * enter or over first raises DropLocation to find the insertion point, falling back to hit testing
 * the item containers or the items panel. It then raises DropCheck to get the allowed effects and
 * pen, and shows, moves or removes an insertion adorner to match. Drop raises the Drop event with
 * the same location data, and optional auto-scroll nudges the inner ScrollViewer near its top and
 * bottom edges.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using QuadeRex.Functional;
using JetBrains.Annotations;
using Ellevo.Presentation;
using Ellevo.Presentation.Telemetry;
using Ellevo.Theming;

namespace Ellevo.Windows.Controls
{
    /// <summary>
    /// Helps with drag &amp; drop for ItemsControls. Uses a highly flexible events system to extend functionality without
    /// having to change itself or subclass.
    /// </summary>
    public class ItemsControlDragDropHelper : DependencyObject, IDisposable, INotifyPropertyChanged
    {
        #region Constructor

        /// <summary>
        /// Keeps the control and reads its UsePreviewDragEvents attached value, so the first
        /// AttachDragEvents call hooks the matching event family. No drag handlers are attached
        /// until IsMonitoringDrop becomes true.
        /// </summary>
        public ItemsControlDragDropHelper([NotNull] ItemsControl itemsControl)
        {
            if (itemsControl == null)
                throw new ArgumentNullException(nameof(itemsControl), OnlyWorksWithItemsControls);

            _itemsControl = itemsControl;
            // The preview-mode choice is read only here; later changes to the attached property
            // reach an existing helper through OnUsePreviewDragEventsPropertyChanged.
            _usingPreviewDragEvents = GetUsePreviewDragEvents(_itemsControl);
        }

        /// <summary>
        /// Calls Dispose(false), which skips the disposing branch, so the finalizer touches no WPF
        /// objects. Handlers are detached only through Dispose().
        /// </summary>
        ~ItemsControlDragDropHelper()
        {
            Dispose (false);
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets or sets whether the helper should respond to drop events on its associated ItemsControl.
        /// </summary>
        public bool IsMonitoringDrop
        {
            get
            {
                return _monitoringDrop;
            }
            set
            {
                // Detaches with the current preview flag before changing state, so handlers are
                // never added twice. Removing a routed event handler that was never added has no
                // effect, so this is harmless when nothing was attached.
                if (value != _monitoringDrop)
                {
                    DettachDragEvents (_usingPreviewDragEvents);
                    _monitoringDrop = value;
                    if (_monitoringDrop)
                    {
                        AttachDragEvents (_usingPreviewDragEvents);
                        // AllowDrop follows monitoring, because without it WPF does not deliver
                        // drag events to the control at all.
                        _itemsControl.AllowDrop = true;
                    } else
                    {
                        _itemsControl.AllowDrop = false;
                    }

                    // Passes the cached static PropertyChangedEventArgs instead of allocating new
                    // args on each change.
                    RaisePropertyChanged (IsMonitoringDropProperty);
                }
            }
        }

        /// <summary>
        /// Get or set whether to post drag events through PreviewDrag*-events instead of Drag*-events
        /// </summary>
        public bool UsingPreviewDragEvents
        {
            get
            {
                return _usingPreviewDragEvents;
            }
            set
            {
                // Swaps event families. It unhooks the old family using the old flag value, then
                // hooks the new family only if drop monitoring is active. Toggling while idle just
                // records the choice for when monitoring starts.
                if (value != _usingPreviewDragEvents)
                {
                    DettachDragEvents (_usingPreviewDragEvents);
                    _usingPreviewDragEvents = value;
                    if (_monitoringDrop)
                        AttachDragEvents (_usingPreviewDragEvents);

                    RaisePropertyChanged (UsingPreviewDragEventsProperty);
                }
            }
        }
        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        #region Public Methods
        /// <summary>
        /// Gets the index at which the last drop from this ItemsControl onto itself was inserted.
        /// </summary>
        public int? SelfDropIndex
        {
            // Set only in OnDrop, and only when all three hold: this control's own
            // DragSourceHelper was dragging, a Drop handler marked the drop handled, and the
            // computed insert index was non-negative. Nothing resets it, so it keeps the last such
            // value.
            get { return _selfDropIndex; }
        }
        
        #endregion

        #region Private Methods

        /// <summary>
        /// Makes the hosting window accept drags but refuse everything by default. Returns the
        /// window's previous AllowDrop together with the window, so DettachContainingWindowHandlers
        /// can restore it. When the control is not inside a window it returns (false, null).
        /// </summary>
        private (bool, UIElement) AttachContainingWindowHandlers()
        {
            var allowDrop = false;
            var parentWindow = Window.GetWindow(_itemsControl);
            if (parentWindow != null)
            {
                allowDrop = parentWindow.AllowDrop;
                parentWindow.AllowDrop = true;
                parentWindow.DragEnter += TopLevelElementDragHandler;
                parentWindow.DragOver += TopLevelElementDragHandler;
                parentWindow.DragLeave += TopLevelElementDragHandler;
            }
            else
                allowDrop = false;

            return (allowDrop, parentWindow);
        }

        /// <summary>
        /// Reverses AttachContainingWindowHandlers using the tuple it returned. A null window means
        /// nothing was attached, so nothing is restored.
        /// </summary>
        private void DettachContainingWindowHandlers((bool, UIElement) state)
        {
            var (allowDrop, window) = state;
            if (window != null)
            {
                window.DragEnter -= TopLevelElementDragHandler;
                window.DragOver -= TopLevelElementDragHandler;
                window.DragLeave -= TopLevelElementDragHandler;
                // Restores the AllowDrop value the window had before attaching.
                window.AllowDrop = allowDrop;
            }
        }

        /// <summary>
        /// Assigning null goes through the InsertionAdorner setter, which removes any visible
        /// adorner from its layer.
        /// </summary>
        private void CleanDragState()
        {
            InsertionAdorner = null;
        }

        /// <summary>
        /// All adorner replacement goes through this setter. It removes the old adorner before
        /// storing the new one and bumps the generation counter. The bump invalidates any deferred
        /// removal that PostRemoveInsertionAdorner queued earlier.
        /// </summary>
        private DragDropInsertionAdorner InsertionAdorner
        {
            get
            {
                return _insertionAdorner;
            }
            set
            {
                if (value != _insertionAdorner)
                {
                    if (_insertionAdorner != null)
                        _insertionAdorner.Remove();

                    _insertionAdorner = value;
                    _insertionAdornerGeneration++;
                }
            }
        }

        /// <summary>
        /// Hooks exactly one family, preview or bubbling, according to usePreview. The same flag
        /// must later be passed to DettachDragEvents, or the handlers stay attached.
        /// </summary>
        private void AttachDragEvents(bool usePreview)
        {
            if (usePreview)
            {
                _itemsControl.PreviewDragEnter += OnDragEnter;
                _itemsControl.PreviewDragLeave += OnDragLeave;
                _itemsControl.PreviewDragOver += OnDragOver;
                _itemsControl.PreviewDrop += OnDrop;
                return;
            }

            _itemsControl.DragEnter += OnDragEnter;
            _itemsControl.DragLeave += OnDragLeave;
            _itemsControl.DragOver += OnDragOver;
            _itemsControl.Drop += OnDrop;
        }

        /// <summary>
        /// Removes the handlers of the family chosen by usePreview, in reverse order of attachment.
        /// </summary>
        private void DettachDragEvents(bool usePreview)
        {
            if (usePreview)
            {
                _itemsControl.PreviewDrop -= OnDrop;
                _itemsControl.PreviewDragOver -= OnDragOver;
                _itemsControl.PreviewDragLeave -= OnDragLeave;
                _itemsControl.PreviewDragEnter -= OnDragEnter;
                return;
            }

            _itemsControl.Drop -= OnDrop;
            _itemsControl.DragOver -= OnDragOver;
            _itemsControl.DragLeave -= OnDragLeave;
            _itemsControl.DragEnter -= OnDragEnter;
        }

        private void OnDragEnter(object sender, DragEventArgs e)
        {
            DoDragEnterOrOver(sender, e, DragEventType.Enter);
        }

        private void OnDragOver(object sender, DragEventArgs e)
        {
            DoDragEnterOrOver(sender, e, DragEventType.Over);
        }

        /// <summary>
        /// Shared path for enter and over; events already handled elsewhere are left alone.
        /// Otherwise it records the mouse button driving the drag, resolves the insertion location,
        /// and asks DropCheck handlers for effects. The adorner uses only effects the source also
        /// allows: DropCheck returning Copy while the source allows only Move gives None, so no
        /// adorner is drawn. The event is then marked handled so outer elements do not override its
        /// Effects.
        /// </summary>
        private void DoDragEnterOrOver(object sender, DragEventArgs e, DragEventType eventType)
        {
            // The stopwatch starts on the first enter or over and keeps running between drags.
            // DoAutoScroll restarts it after each scroll step, so it measures time since the last
            // step.
            if (!_stopwatch.IsRunning)
            {
                _stopwatch.Start();
            }

            if (!e.Handled)
            {
                _dragMouseButton = GetMouseButtonFromDragDropKeyStates(e.KeyStates);
                var locationInfo = GetDropTargetInfo(e, eventType);
                Pen pen = null;
                var checkResult = CheckDrop(e, locationInfo, out pen);
                UpdateInsertionAdorner(checkResult & e.AllowedEffects, e, locationInfo, pen);
                if (GetIsAutoScroll(_itemsControl))
                {
                    DoAutoScroll(e);
                }

                e.Effects = checkResult;
                e.Handled = true;
            }
        }

        /// <summary>
        /// Scrolls by AutoScrollStep when the pointer is within 20 device-independent pixels of the
        /// viewer's bottom or top edge and more than AutoScrollInterval milliseconds have passed
        /// since the last step. With the defaults of 250 and 1, holding the pointer 10 px above the
        /// bottom edge adds 1 to the vertical offset about four times a second.
        /// </summary>
        private void DoAutoScroll(DragEventArgs e)
        {
            // Looked up lazily because the template may not be applied when the helper is created.
            // If no ScrollViewer is found, the search repeats on every drag event.
            if (_scrollViewer == null)
            {
                _scrollViewer = _itemsControl.FindVisualChild<ScrollViewer>();
            }

            if (_scrollViewer != null)
            {
                if (e.GetPosition(_scrollViewer).Y > _scrollViewer.ActualHeight - 20 && _stopwatch.ElapsedMilliseconds > GetAutoScrollInterval(_itemsControl))
                {
                    _scrollViewer.ScrollToVerticalOffset(_scrollViewer.VerticalOffset + GetAutoScrollStep(_itemsControl));
                    // Forces the new offset to take effect at once, so the next hit test and
                    // adorner placement use the scrolled layout.
                    _scrollViewer.UpdateLayout();
                    _stopwatch.Restart();
                }
                else if (e.GetPosition(_scrollViewer).Y < 20 && _stopwatch.ElapsedMilliseconds > GetAutoScrollInterval(_itemsControl))
                {
                    _scrollViewer.ScrollToVerticalOffset(_scrollViewer.VerticalOffset - GetAutoScrollStep(_itemsControl));
                    _scrollViewer.UpdateLayout();
                    _stopwatch.Restart();
                }
            }
        }

        /// <summary>
        /// Still raises DropLocation with EventType Leave, so location handlers hear about the
        /// leave. Adorner removal is queued rather than done at once, because DragLeave also fires
        /// when the pointer crosses between child elements. An enter or over that follows before
        /// the queued call runs keeps the adorner.
        /// </summary>
        private void OnDragLeave(object sender, DragEventArgs e)
        {
            var locationInfo = GetDropTargetInfo(e, DragEventType.Leave);
            PostRemoveInsertionAdorner();
            e.Handled = true;
        }

        private void OnDrop(object sender, DragEventArgs e)
        {
            // we have to use try...finally here to make sure insertionAdorner is freed in case of exception
            try
            {
                if (!e.Handled)
                {
                    // SelfDrop tells Drop handlers that the data came from a drag started on this
                    // same control.
                    var selfDrop = IsCurrentlyDragging(_itemsControl);
                    var insertionLocationInfo = GetDropTargetInfo(e, DragEventType.Drop);
                    var args = new DropTargetDropEventArgs(DropEvent, _itemsControl, e, selfDrop, insertionLocationInfo, _dragMouseButton);
                    _itemsControl.RaiseEvent(args);
                    // Handled and Effects are copied back only from the routed Drop event. If no
                    // handler marks it handled, the WPF drop stays unhandled and its Effects are
                    // left untouched.
                    e.Handled = args.Handled;
                    if (e.Handled)
                    {
                        e.Effects = args.Effects;
                        if (selfDrop && insertionLocationInfo.InsertIndex >= 0)
                            _selfDropIndex = insertionLocationInfo.InsertIndex;
                    }
                }
            }
            finally
            {
                // Removed synchronously, not through the dispatcher, because no further drag
                // events follow a drop.
                InsertionAdorner = null;
            }
        }

        /// <summary>
        /// Queues removal on the dispatcher, capturing the current adorner and generation. The
        /// delegate is cached in a field so repeated leaves reuse one instance. Returns whether
        /// anything was queued; with no adorner it does nothing and returns false.
        /// </summary>
        private bool PostRemoveInsertionAdorner()
        {
            if (_insertionAdorner != null)
            {
                if (_removeInsertionAdornerDelegate == null)
                    _removeInsertionAdornerDelegate = RemoveInsertionAdorner;

                Dispatcher.BeginInvoke(_removeInsertionAdornerDelegate,
                                       _insertionAdorner, _insertionAdornerGeneration);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Runs later on the dispatcher and clears the adorner only if neither the instance nor its
        /// generation changed since queuing. For example, a leave queues generation 5, then a
        /// DragOver reuses the adorner and bumps it to 6. This call then finds 5 ≠ 6 and leaves the
        /// adorner in place.
        /// </summary>
        private void RemoveInsertionAdorner(DragDropInsertionAdorner insertionAdorner, int insertionAdornerGeneration)
        {
            if (insertionAdornerGeneration == _insertionAdornerGeneration &&
                insertionAdorner == _insertionAdorner)
            {
                InsertionAdorner = null;
            }
        }

        /// <summary>
        /// Catch-all for window-level drag events that nothing else handled. It reports None, so
        /// the cursor shows no-drop over parts of the window outside the monitored control.
        /// </summary>
        private void TopLevelElementDragHandler(object sender, DragEventArgs e)
        {
            if (!e.Handled)
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
            }
        }

        /// <summary>
        /// Raises DropCheck with the resolved location, and only a handler that sets Handled can
        /// allow a drop. Its Effects and optional AdornerPen are returned; unhandled means None and
        /// a null pen. Effects starts as the incoming event's Effects, so a handler that sets
        /// Handled without setting Effects passes those through.
        /// </summary>
        private DragDropEffects CheckDrop(DragEventArgs e, DropTargetInfo insertionLocationInfo,
                                                                  out Pen adornerPen)
        {
            adornerPen = null;
            var selfDrop = IsCurrentlyDragging(_itemsControl);
            var args = new DropTargetDropEventArgs(DropCheckEvent, _itemsControl, e, selfDrop, insertionLocationInfo, _dragMouseButton);
            _itemsControl.RaiseEvent(args);

            if (args.Handled)
            {
                adornerPen = args.AdornerPen;
                return args.Effects;
            }

            return DragDropEffects.None;
        }

        /// <summary>
        /// Clears the adorner when the drop is refused, the insert index is negative, there is no
        /// target element, or the control has no adorner layer. Otherwise it either updates the
        /// existing adorner in place, when IsSameAdorner matches the target and layer, or replaces
        /// it through the setter, which removes the old one.
        /// </summary>
        private void UpdateInsertionAdorner(DragDropEffects effects, DragEventArgs e, DropTargetInfo locationInfo, Pen adornerPen)
        {
            if (effects == DragDropEffects.None || locationInfo.InsertIndex < 0 ||
                locationInfo.TargetElement == null)
            {
                InsertionAdorner = null;
                return;
            }

            var adornerLayer = AdornerLayer.GetAdornerLayer(_itemsControl);
            if (adornerLayer == null)
            {
                InsertionAdorner = null;
                return;
            }

            // Reuse the existing adorner if it targets the same element, otherwise replace it with a new one
            if (InsertionAdorner != null && InsertionAdorner.IsSameAdorner(locationInfo.TargetElement, adornerLayer))
            {
                InsertionAdorner.Orientation = locationInfo.Orientation;
                InsertionAdorner.InsertAfter = locationInfo.InsertAfterTarget;
                InsertionAdorner.InsertOffset = locationInfo.Offset;
                InsertionAdorner.Pen = adornerPen ?? DefaultAdornerPen;
                // Bumped by hand because this path does not call the setter, yet a removal queued
                // by an earlier DragLeave must still be cancelled.
                _insertionAdornerGeneration++;
            } else
            {
                InsertionAdorner = new DragDropInsertionAdorner(locationInfo.TargetElement, 
                                    adornerLayer, locationInfo.Orientation, 
                                    locationInfo.InsertAfterTarget, adornerPen) 
                                { 
                                    InsertOffset = locationInfo.Offset,
                                    IsClipEnabled = true 
                                };
            }
        }

        /// <summary>
        /// Gives DropLocation handlers first say. A handled event with a non-negative InsertIndex
        /// and a TargetElement yields that location; a handled event lacking either yields
        /// InvalidDropTarget. Any unhandled Leave is also invalid, so built-in hit testing runs
        /// only for unhandled enter, over and drop.
        /// </summary>
        [return: HandlesNull]
        private DropTargetInfo GetDropTargetInfo(DragEventArgs e, DragEventType eventType)
        {
            var selfDrop = IsCurrentlyDragging(_itemsControl);
            var args = new DropTargetLocationEventArgs(DropLocationEvent, _itemsControl, e, selfDrop, _dragMouseButton, eventType);
            _itemsControl.RaiseEvent(args);
            if (args.Handled)
            {
                if (args.InsertIndex >= 0)
                {
                    var targetElement = args.TargetElement;
                    if (targetElement != null)
                    {
                        // Both overrides are nullable so a handler can fix either one. Null means
                        // compute it from the element type and the pointer position.
                        var orientation = args.OrientationOverride ?? GetInsertOrientation(targetElement);
                        var insertAfter = args.InsertAfterTarget ?? GetInsertPosition(e, orientation, targetElement);
                        return MakeDropTargetInfo(orientation, targetElement, args.InsertIndex, null, insertAfter, args.Offset);
                    }
                }
            }
            else if(eventType != DragEventType.Leave)
            {
                return GetDropTargetInfoInternal(e);
            }

            return InvalidDropTarget;
        }

        /// <summary>
        /// Built-in hit testing in two stages. First it looks for the item container under the
        /// pointer; failing that, it finds the nearest edge of any child of the items host panel.
        /// If the panel contains the pointer but has no FrameworkElement children, the result is
        /// insert index 0 with the panel as target. If the pointer is outside the panel, or no
        /// panel exists, the result is InvalidDropTarget.
        /// </summary>
        [return: HandlesNull]
        private DropTargetInfo GetDropTargetInfoInternal(DragEventArgs e)
        {
            if (_itemsControl.Items.Count > 0)
            {
                // Check for drop on an actual container
                if (_itemsControl.ContainerFromElement(e.OriginalSource as DependencyObject) is FrameworkElement container)
                {
                    var orientation = GetInsertOrientation(container);
                    var insertAfter = GetInsertPosition(e, orientation, container);
                    var offset = CalculateOffset(container, insertAfter, orientation);
                    return MakeDropTargetInfo(orientation, container, containerIndex: null, insertBelow: insertAfter, offset: offset);
                }
            }

            var panel = TryGetContainerPanel(_itemsControl);
            if (panel != null)
            {
                var panelPosition = e.GetPosition(panel);
                if (panel.ContainsPoint(panelPosition))
                {
                    var orientation = GetInsertOrientation(panel);
                    var edge = FindNearestEdge(panel, panelPosition, orientation);
                    if (edge == null)
                    {
                        return MakeDropTargetInfo(orientation, panel, containerIndex: 0);
                    } else
                    {
                        var offset = CalculateOffset(edge.Item1, edge.Item2, orientation);
                        return MakeDropTargetInfo(orientation, edge.Item1, insertBelow: edge.Item2, offset: offset);
                    }
                }
            }
            return InvalidDropTarget;
        }

        /// <summary>
        /// Returns the signed distance from the container's edge to the middle of the gap next to
        /// it on the insertion side, so the adorner line sits centred in the gap. It is 0 for
        /// unknown containers, for inserting before the first or after the last item, and when no
        /// neighbour is found. Example, vertical: item 2 ends at Y=100 and item 3 starts at Y=110.
        /// Inserting after item 2 gives (110−100)/2 = 5; inserting before item 3 gives −5.
        /// </summary>
        private double CalculateOffset(FrameworkElement item, bool insertAfter, Orientation orientation)
        {
            var generator = _itemsControl.ItemContainerGenerator;
            int index = generator.IndexFromContainer(item);
            if ((index == -1) || (insertAfter && (index == _itemsControl.Items.Count - 1)) ||
                (!insertAfter && index == 0))
            {
                return 0;
            }

            // allow others to handle this event to provide more specific adjacent container info 
            // e.g. if two or more containers share a row or column.
            FrameworkElement adjacentContainer = null;
            // CalculateAdjacentItems handlers may name the neighbours for layouts where index ±1
            // is not the visually adjacent element. The index passed is the container's own index.
            var args = new CalculateAdjacentItemsEventArgs(CalculateAdjacentItemsEvent,
                                                            _itemsControl, item, index);
            _itemsControl.RaiseEvent(args);
            if (args.Handled)
            {
                adjacentContainer = insertAfter ? args.FollowingElement : args.PrecedingElement;
            }
            else
            {
                // The default neighbour is simply the container one index later or earlier.
                // ContainerFromIndex yields null when that item has no generated container, which
                // makes the offset 0.
                var personIndex = insertAfter ? index + 1 : index - 1;
                adjacentContainer = generator.ContainerFromIndex(personIndex) as FrameworkElement;
            }
            // Check if there is an adjacent container
            if (adjacentContainer == null)
            {
                return 0;
            }

            // Check which index comes first
            var firstContainer = insertAfter ? item : adjacentContainer;
            var secondContainer = insertAfter ? adjacentContainer : item;

            if (orientation == Orientation.Horizontal)
            {
                // Measures from the right edge of the earlier container to the left edge of the
                // later one, both in ItemsControl coordinates. Overlapping items give a negative
                // gap and so an offset of the opposite sign.
                var firstCornerPoint = firstContainer.TranslatePoint(new Point(firstContainer.ActualWidth, 0), _itemsControl);
                var secondCornerPoint = secondContainer.TranslatePoint(new Point(0, 0), _itemsControl);
                var middle = (secondCornerPoint.X - firstCornerPoint.X) / 2;
                if (!insertAfter)
                    return -middle;
                else
                    return middle;
            }
            else
            {
                var firstCornerPoint = firstContainer.TranslatePoint(new Point(0, firstContainer.ActualHeight), _itemsControl);
                var secondCornerPoint = secondContainer.TranslatePoint(new Point(0, 0), _itemsControl);

                var middle = (secondCornerPoint.Y - firstCornerPoint.Y) / 2;
                if (!insertAfter)
                    return -middle;
                else
                    return middle;
            }
        }

        /// <summary>
        /// Treats each FrameworkElement child as two edges, leading (Item2 false) and trailing
        /// (Item2 true), and picks the edge closest to the pointer along the orientation axis.
        /// Example, vertical children spanning 0–30 and 40–70 with the pointer at Y=36: the
        /// distances are 36, 6, 4 and 34. The winner is the leading edge of the second child,
        /// meaning insert before it. Returns null when there are no children.
        /// </summary>
        private Tuple<FrameworkElement, bool> FindNearestEdge(FrameworkElement container, Point position, Orientation orientation)
        {
            var numberOfChildren = VisualTreeHelper.GetChildrenCount(container);
            var children = Enumerable.Range(0, numberOfChildren).Select(i => VisualTreeHelper.GetChild(container, i)).OfType<FrameworkElement>().ToList();
            if (children.Count == 0)
                return null;

            var edges = children.Select(child => Tuple.Create(child, true)).Concat(children.Select(child => Tuple.Create(child, false)));
            if (orientation == Orientation.Horizontal)
            {
                return edges.MinBy(edge => { 
                    var width = edge.Item2 ? edge.Item1.ActualWidth : 0;
                    return Math.Abs(position.X - edge.Item1.TranslatePoint(new Point(width, 0), container).X);
                });
            }
            else
            {
                return edges.MinBy(edge => {
                    var height = edge.Item2 ? edge.Item1.ActualHeight : 0;
                    return Math.Abs(position.Y - edge.Item1.TranslatePoint(new Point(0, height), container).Y);
                });
            }
        }

        /// <summary>
        /// StackPanel and WrapPanel report their own Orientation. The ItemsControl itself and every
        /// other element, including item containers, use the DefaultDropOrientation attached value,
        /// which is Vertical unless set.
        /// </summary>
        private Orientation GetInsertOrientation(FrameworkElement adornedElement)
        {
            if (adornedElement == _itemsControl)
            {
                return ItemsControlDragDropHelper.GetDefaultDropOrientation(_itemsControl);
            }
            else if(adornedElement is StackPanel stack)
            {
                return stack.Orientation;
            }
            else if (adornedElement is WrapPanel wrap)
            {
                return wrap.Orientation;
            }

            return ItemsControlDragDropHelper.GetDefaultDropOrientation(_itemsControl);
        }

        /// <summary>
        /// True when the point, given relative to the target element, lies in its second half along
        /// the orientation axis; the exact midpoint counts as after. For a 40 px tall vertical
        /// item, Y=20 gives after and Y=19.9 gives before.
        /// </summary>
        public static bool GetInsertAfter(Point pos, Orientation orientation, FrameworkElement targetElement)
        {
            if (orientation == Orientation.Vertical)
            {
                return pos.Y >= targetElement.ActualHeight / 2;
            }

            return pos.X >= targetElement.ActualWidth / 2;
        }

        /// <summary>
        /// Converts the drag position into the target's own coordinates before the half test.
        /// </summary>
        private static bool GetInsertPosition(DragEventArgs e, Orientation orientation, FrameworkElement targetElement)
        {
            var pos = e.GetPosition(targetElement);
            return GetInsertAfter(pos, orientation, targetElement);
        }

        /// <summary>
        /// The same half test for code that holds DropTargetArgs, for example a DropLocation
        /// handler choosing InsertAfterTarget.
        /// </summary>
        public static bool GetInsertAfter(DropTargetArgs e, Orientation orientation, FrameworkElement targetElement)
        {
            var pos = e.GetPosition(targetElement);
            return GetInsertAfter(pos, orientation, targetElement);
        }

        /// <summary>
        /// Finds the descendant Panel flagged IsItemsHost, the panel that lays out the item
        /// containers. Returns null when none has been generated yet.
        /// </summary>
        private static FrameworkElement TryGetContainerPanel(ItemsControl itemsControl)
        {
            return itemsControl.FindVisualChild<Panel>(panel => panel.IsItemsHost);
        }

        /// <summary>
        /// Normalises partial location data. A missing target is looked up from a valid
        /// containerIndex. If it is still missing, the items panel or the control becomes the
        /// target, with container index −1 and the insert index as given (−1 if none). With a
        /// target, the container index defaults to its generator index. A missing insert index
        /// becomes that index, or index+1 when inserting after, so container 3 with insertBelow
        /// true gives 4.
        /// </summary>
        [HandlesNull]
        private DropTargetInfo MakeDropTargetInfo(Orientation orientation, FrameworkElement targetElement = null, int? insertIndex = null, int? containerIndex = null, bool? insertBelow = null, double offset = 0)
        {
            var insertIndex_ = insertIndex ?? -1;
            var containerIndex_ = containerIndex ?? -1;
            var insertBelow_ = insertBelow ?? false;
            if (targetElement == null && containerIndex.HasValue && containerIndex_ >= 0 && containerIndex_ < _itemsControl.Items.Count)
            {
                targetElement = _itemsControl.ItemContainerGenerator.ContainerFromIndex(containerIndex_) as FrameworkElement;
            }

            if (targetElement == null)
            {
                targetElement = TryGetContainerPanel(_itemsControl) ?? (FrameworkElement)_itemsControl;
                containerIndex_ = -1;
            }
            else
            {
                containerIndex_ = containerIndex ?? _itemsControl.ItemContainerGenerator.IndexFromContainer(targetElement);
                if (insertIndex_ < 0)
                {
                    insertIndex_ = insertBelow_ ? containerIndex_ + 1 : containerIndex_;
                }
                else if(!insertBelow.HasValue && containerIndex_ >= 0)
                {
                    // A given insert index without an explicit side counts as after when it is
                    // past the target container. Insert index 5 on container 4 gives after; insert
                    // index 4 gives before.
                    insertBelow_ = insertIndex_ > containerIndex_;
                }
            }

            return new DropTargetInfo(insertIndex_, targetElement, containerIndex_, orientation, insertBelow_, offset);
        }

        /// <summary>
        /// Reports whether an event sender is the ItemsControl this helper watches.
        /// </summary>
        private bool AssertSenderMatchesItemsControl(object sender)
        {
            if (_itemsControl == sender)
                return true;
            return false;
        }

        /// <summary>
        /// Middle takes precedence over right, and left is returned when neither flag is set.
        /// </summary>
        private static MouseButton GetMouseButtonFromDragDropKeyStates(DragDropKeyStates states)
        {
            if ((states & DragDropKeyStates.MiddleMouseButton)!=0)
                return MouseButton.Middle;
            if ((states & DragDropKeyStates.RightMouseButton) != 0)
                return MouseButton.Right;
            return MouseButton.Left;
        }

        /// <summary>
        /// Reads the delegate into a local once, so a handler removed between the null check and
        /// the call cannot cause a null invocation.
        /// </summary>
        private void RaisePropertyChanged(PropertyChangedEventArgs args)
        {
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, args);
        }

        /// <summary>
        /// Raises one PropertyChanged per entry, in order, reading the handler once for the whole
        /// batch. A null sequence or no subscribers raises nothing.
        /// </summary>
        private void RaisePropertiesChanged(IEnumerable<PropertyChangedEventArgs> args)
        {
            if (args != null)
            {
                var handler = PropertyChanged;
                if (handler != null)
                {
                    foreach (var arg in args)
                    {
                        handler.Invoke(this, arg);
                    }
                }
            }
        }
        #endregion        

        #region IDispoable Pattern
        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Only the managed path does work. Turning monitoring off detaches the drag handlers and
        /// clears AllowDrop, and clearing the drag state removes any adorner.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                IsMonitoringDrop = false;
                CleanDragState();
            }
        }
        #endregion

        #region Public Static Methods
        #region Attached Properties
        /// <summary>
        /// Shared with DragSourceHelper through AddOwner, so setting these through this class sets
        /// the same property DragSourceHelper reads.
        /// </summary>
        public static readonly DependencyProperty IsDragSourceProperty = DragSourceHelper.IsDragSourceProperty.AddOwner(typeof(ItemsControlDragDropHelper));
        public static readonly DependencyProperty AllowRightClickDragProperty = DragSourceHelper.AllowRightClickDragProperty.AddOwner(typeof(ItemsControlDragDropHelper));
        /// <summary>
        /// A DependencyProperty that specifies whether to use preview mouse events to detect and initiate dragging.
        /// Use before the drag container is realized
        /// </summary>
        public static readonly DependencyProperty UsePreviewMouseEventsProperty = DragSourceHelper.UsePreviewMouseEventsProperty.AddOwner(typeof(ItemsControlDragDropHelper));
        /// <summary>
        /// If set on a source element capable of arbitrary containing other elements (e.g. StackPanel), prevents that element 
        /// or any subelement of being detected as a drag source.
        /// </summary>
        public static readonly DependencyProperty ExcludeFromDragDetectionProperty = DragSourceHelper.ExcludeFromDragDetectionProperty.AddOwner(typeof(ItemsControlDragDropHelper));

        /// <summary>
        /// Read-only key for the per-control helper. Only code holding the key can set or clear the
        /// value, so outside callers cannot replace the stored helper.
        /// </summary>
        private static readonly DependencyPropertyKey DragDropHelperInstancePropertyKey = DependencyProperty.RegisterAttachedReadOnly("DragDropHelperInstance", typeof(ItemsControlDragDropHelper), typeof(ItemsControlDragDropHelper), new PropertyMetadata(null));

        public static readonly DependencyProperty DragDropHelperInstanceProperty;

        /// <summary>
        /// A DependencyProperty that specifies whether to support drag and drop in an associated ItemsControl instance.
        /// </summary>
        public static readonly DependencyProperty IsDropTargetProperty;

        /// <summary>
        /// Orientation used when the target is neither a StackPanel nor a WrapPanel; defaults to
        /// Vertical.
        /// </summary>
        public static readonly DependencyProperty DefaultDropOrientationProperty;
        /// <summary>
        /// A DependencyProperty that gets or sets whether to use PreviewDrag* or Drag* events for tracking drag interactions.
        /// </summary>
        public static readonly DependencyProperty UsePreviewDragEventsProperty;

        /// <summary>
        /// A DependencyProperty that gets or sets whether the associated ItemsControl scrolls automatically while dragging near its top or bottom edge.
        /// </summary>
        public static readonly DependencyProperty IsAutoScrollProperty;

        /// <summary>
        /// Minimum milliseconds between auto-scroll steps, stored as a long that defaults to 250.
        /// The getter casts to long, so values must be set as long.
        /// </summary>
        public static readonly DependencyProperty AutoScrollIntervalProperty;

        /// <summary>
        /// Amount added to or subtracted from the vertical offset per auto-scroll step; defaults to
        /// 1.
        /// </summary>
        public static readonly DependencyProperty AutoScrollStepProperty;
        #endregion
        
        /// <summary>
        /// A RoutedEvent raised when the mouse moves over the an ItemsControl with AllowDrop=true.
        /// </summary>
        public static readonly RoutedEvent DropLocationEvent;

        /// <summary>
        /// A RoutedEvent raised to identify two containers with which to determine item margin
        /// </summary>
        public static readonly RoutedEvent CalculateAdjacentItemsEvent;

        /// <summary>
        /// A RoutedEvent raised when determining whether to allow a drag target action - if unhandled, None will be returned.
        /// </summary>
        public static readonly RoutedEvent DropCheckEvent;

        /// <summary>
        /// A RoutedEvent raised when a drag-and-drop action has started to complete the drop.
        /// </summary>
        public static readonly RoutedEvent DropEvent;

        /// <summary>
        /// Pen used when an existing adorner is reused and DropCheck supplied no pen.
        /// </summary>
        internal static readonly Pen DefaultAdornerPen = Theme.ActiveElement.GetPen(2, 0.75);
        #endregion

        #region Private Fields
        /// <summary>
        /// Sentinel for "no valid location": insert and container index −1 and no target.
        /// UpdateInsertionAdorner treats the negative insert index as a reason to remove the
        /// adorner.
        /// </summary>
        private static readonly DropTargetInfo InvalidDropTarget = new DropTargetInfo(-1, null, -1, Orientation.Vertical, false, 0);

        private bool _monitoringDrop;

        private bool _usingPreviewDragEvents;

        /// <summary>
        /// Shared by enter, over and auto-scroll; the time elapsed since the last scroll step gates
        /// the next one.
        /// </summary>
        private Stopwatch _stopwatch = new Stopwatch();

        private readonly ItemsControl _itemsControl;

        private ScrollViewer _scrollViewer;

        private int? _selfDropIndex;

        /// <summary>
        /// Recorded on each unhandled enter or over and passed to every event args built
        /// afterwards, including Drop, so Drop handlers see the button that drove the drag.
        /// </summary>
        private MouseButton _dragMouseButton;

        /// <summary>
        /// Holds onto insertion adorner between drag enter and drag leave.
        /// </summary>
        private DragDropInsertionAdorner _insertionAdorner;

        /// <summary>
        /// Generation of current <see cref="_insertionAdorner"/>
        /// </summary>
        private int _insertionAdornerGeneration;

        /// <summary>
        /// Cached so BeginInvoke receives the same delegate instance each time.
        /// </summary>
        private Action<DragDropInsertionAdorner, int> _removeInsertionAdornerDelegate;

        private const string OnlyWorksWithItemsControls = "ItemsControlDragDropHelper can only operate with ItemsControl descendants.";
        #endregion

        #region Property Changed Event Args
        public static readonly PropertyChangedEventArgs IsMonitoringDropProperty = new PropertyChangedEventArgs(nameof(IsMonitoringDrop));
        public static readonly PropertyChangedEventArgs UsingPreviewDragEventsProperty = new PropertyChangedEventArgs(nameof(UsingPreviewDragEvents));
        #endregion

        /// <summary>
        /// Registers the attached properties with their defaults and change callbacks, then the
        /// four routed events. The events use Direct routing, so handlers must be attached to the
        /// ItemsControl itself, which is where the helper raises them; ancestors never see them.
        /// </summary>
        static ItemsControlDragDropHelper()
        {
            var ownerType = typeof(ItemsControlDragDropHelper);
            new PropertyHelper<ItemsControlDragDropHelper>()
               .RegisterAttached(ref IsDropTargetProperty, "IsDropTarget", false, FrameworkPropertyMetadataOptions.None, OnIsDropTargetPropertyChanged)
               .RegisterAttached(ref UsePreviewDragEventsProperty, "UsePreviewDragEvents", false, FrameworkPropertyMetadataOptions.None, OnUsePreviewDragEventsPropertyChanged)
               .RegisterAttached(ref IsAutoScrollProperty, "IsAutoScroll", false, FrameworkPropertyMetadataOptions.None)
               .RegisterAttached(ref AutoScrollIntervalProperty, "AutoScrollInterval", 250L, FrameworkPropertyMetadataOptions.None)
               .RegisterAttached(ref AutoScrollStepProperty, "AutoScrollStep", 1d, FrameworkPropertyMetadataOptions.None)
               .RegisterAttached(ref DefaultDropOrientationProperty, "DefaultDropOrientation", Orientation.Vertical, FrameworkPropertyMetadataOptions.None);
   
            DragDropHelperInstanceProperty = DragDropHelperInstancePropertyKey.DependencyProperty;
            DropLocationEvent = EventManager.RegisterRoutedEvent("DropLocation", RoutingStrategy.Direct, typeof(DropTargetLocationEventHandler), ownerType);
            CalculateAdjacentItemsEvent = EventManager.RegisterRoutedEvent("CalculateAdjacentItems", RoutingStrategy.Direct, typeof(CalculateAdjacentItemsEventHandler), ownerType);
            DropCheckEvent = EventManager.RegisterRoutedEvent("DropCheck", RoutingStrategy.Direct, typeof(DropTargetDropEventHandler), ownerType);
            DropEvent = EventManager.RegisterRoutedEvent("Drop", RoutingStrategy.Direct, typeof(DropTargetDropEventHandler), ownerType);
        }

        public static void SetIsDragSource(UIElement element, bool value)
        {
            element.SetValue(IsDragSourceProperty, value);
        }

        public static bool GetIsDragSource(UIElement element)
        {
            return (bool)element.GetValue(IsDragSourceProperty);
        }

        public static void SetUsePreviewMouseEvents(ItemsControl itemsControl, bool value)
        {
            itemsControl.SetValue(UsePreviewMouseEventsProperty, value);
        }

        public static bool GetUsePreviewMouseEvents(UIElement source)
        {
            return (bool)source.GetValue(UsePreviewMouseEventsProperty);
        }

        public static void SetAllowRightClickDrag(UIElement source, bool value)
        {
            source.SetValue(AllowRightClickDragProperty, value);
        }

        public static bool GetAllowRightClickDrag(UIElement source)
        {
            return (bool)source.GetValue(AllowRightClickDragProperty);
        }

        public static bool GetExcludeFromDragDetection(DependencyObject obj)
        {
            return (bool)obj.GetValue(ExcludeFromDragDetectionProperty);
        }

        public static void SetExcludeFromDragDetection(DependencyObject obj, bool value)
        {
            obj.SetValue(ExcludeFromDragDetectionProperty, value);
        }

        public static void SetIsAutoScroll(ItemsControl itemsControl, bool value)
        {
            itemsControl.SetValue(IsAutoScrollProperty, value);
        }

        public static bool GetIsAutoScroll(ItemsControl itemsControl)
        {
            return (bool)itemsControl.GetValue(IsAutoScrollProperty);
        }

        public static void SetAutoScrollInterval(ItemsControl itemsControl, long value)
        {
            itemsControl.SetValue(AutoScrollIntervalProperty, value);
        }

        public static long GetAutoScrollInterval(ItemsControl itemsControl)
        {
            return (long)itemsControl.GetValue(AutoScrollIntervalProperty);
        }

        public static void SetAutoScrollStep(ItemsControl itemsControl, double value)
        {
            itemsControl.SetValue(AutoScrollStepProperty, value);
        }

        public static double GetAutoScrollStep(ItemsControl itemsControl)
        {
            return (double)itemsControl.GetValue(AutoScrollStepProperty);
        }

        /// <summary>
        /// Returns null when no helper has been stored on the control.
        /// </summary>
        public static ItemsControlDragDropHelper GetDragDropHelperInstance(ItemsControl itemsControl)
        {
            return itemsControl.GetValue(DragDropHelperInstanceProperty) as ItemsControlDragDropHelper;
        }

        public static void SetIsDropTarget(ItemsControl itemsControl, bool value)
        {
            itemsControl.SetValue(IsDropTargetProperty, value);
        }

        public static bool GetIsDropTarget(ItemsControl itemsControl)
        {
            return (bool)itemsControl.GetValue(IsDropTargetProperty);
        }

        public static void SetUsePreviewDragEvents(ItemsControl itemsControl, bool value)
        {
            itemsControl.SetValue(UsePreviewDragEventsProperty, value);
        }

        public static bool GetUsePreviewDragEvents(ItemsControl itemsControl)
        {
            return (bool)itemsControl.GetValue(UsePreviewDragEventsProperty);
        }

        public static void SetDefaultDropOrientation(ItemsControl itemsControl, Orientation value)
        {
            itemsControl.SetValue(DefaultDropOrientationProperty, value);
        }

        public static Orientation GetDefaultDropOrientation(ItemsControl itemsControl)
        {
            return (Orientation)itemsControl.GetValue(DefaultDropOrientationProperty);
        }

        /// <summary>
        /// Objects that are not UIElements are ignored without error, as in the other add and
        /// remove helpers below.
        /// </summary>
        public static void AddDropCheckHandler(DependencyObject obj, DropTargetDropEventHandler handler)
        {
            if (obj is UIElement elt)
                elt.AddHandler(DropCheckEvent, handler);
        }

        public static void RemoveDropCheckHandler(DependencyObject obj, DropTargetDropEventHandler handler)
        {
            if (obj is UIElement elt)
                elt.RemoveHandler(DropCheckEvent, handler);
        }

        public static void AddDropLocationHandler(DependencyObject obj, DropTargetLocationEventHandler handler)
        {
            if (obj is UIElement elt)
                elt.AddHandler(DropLocationEvent, handler);
        }

        public static void RemoveDropLocationHandler(DependencyObject obj, DropTargetLocationEventHandler handler)
        {
            if (obj is UIElement elt)
                elt.RemoveHandler(DropLocationEvent, handler);
        }

        public static void AddDropHandler(DependencyObject obj, DropTargetDropEventHandler handler)
        {
            if (obj is UIElement elt)
                elt.AddHandler(DropEvent, handler);
        }

        public static void RemoveDropHandler(DependencyObject obj, DropTargetDropEventHandler handler)
        {
            if (obj is UIElement elt)
                elt.RemoveHandler(DropEvent, handler);
        }

        /// <summary>
        /// Returns the stored helper, creating and storing one only when createNewIfNone is true.
        /// Otherwise it may return null.
        /// </summary>
        [return: HandlesNull]
        private static ItemsControlDragDropHelper GetHelperShim(ItemsControl itemsControl, bool createNewIfNone)
        {
            var helper = GetDragDropHelperInstance(itemsControl);
            if (helper == null && createNewIfNone)
            {
                helper = new ItemsControlDragDropHelper(itemsControl);
                itemsControl.SetValue(DragDropHelperInstancePropertyKey, helper);
            }
            return helper;
        }

        /// <summary>
        /// Clears the stored reference before disposing, so the control never holds a disposed
        /// helper.
        /// </summary>
        private static void RemoveHelperShim(ItemsControl itemsControl)
        {
            var helper = GetDragDropHelperInstance(itemsControl);
            if (helper != null)
            {
                itemsControl.ClearValue(DragDropHelperInstancePropertyKey);
                helper.Dispose();
            }
        }

        /// <summary>
        /// A drop counts as coming from this control only when the control has its own
        /// DragSourceHelper instance and that instance reports CurrentlyDragging. Controls without
        /// a drag source helper never produce self drops.
        /// </summary>
        private bool IsCurrentlyDragging(ItemsControl itemsControl)
        {
            if (!(itemsControl.GetValue(DragSourceHelper.DragSourceHelperInstanceProperty) is DragSourceHelper dragHelper))
                return false;
            return dragHelper.CurrentlyDragging;
        }

        /// <summary>
        /// Setting true creates the helper if needed and starts monitoring. Setting false stops
        /// monitoring on an existing helper but keeps it stored, and creates none if absent.
        /// Targets that are not ItemsControls throw InvalidOperationException from
        /// CheckItemsControl.
        /// </summary>
        private static void OnIsDropTargetPropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            var itemsControl = CheckItemsControl(obj);
            var isDropTarget = (bool)e.NewValue;
            var helper = GetHelperShim(itemsControl, isDropTarget);
            if (isDropTarget)
                helper.IsMonitoringDrop = true;
            else if (helper != null)
                helper.IsMonitoringDrop = false;
        }

        /// <summary>
        /// Only forwards the change to an existing helper. A helper created later reads the
        /// attached value in its constructor instead.
        /// </summary>
        private static void OnUsePreviewDragEventsPropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            var itemsControl = CheckItemsControl(obj);
            var usePreview = (bool)e.NewValue;
            var helper = GetHelperShim(itemsControl, false);
            if (helper != null)
                helper.UsingPreviewDragEvents = usePreview;
        }

        private static ItemsControl CheckItemsControl(DependencyObject obj)
        {
            var itemsControl = obj as ItemsControl;
            if (itemsControl == null)
                throw new InvalidOperationException(OnlyWorksWithItemsControls);

            return itemsControl;
        }

        public enum DragEventType
        {
            Enter,
            Over,
            Leave,
            Drop
        }

        /// <summary>
        /// Enter and Over are the event types that can still lead to a drop; DoDragEnterOrOver
        /// passes one of these two.
        /// </summary>
        public static bool IsEnterOrOver(DragEventType eventType)
        {
            return eventType == DragEventType.Enter || eventType == DragEventType.Over;
        }

        public static bool IsLeaveOrDrop(DragEventType eventType)
        {
            return eventType == DragEventType.Leave || eventType == DragEventType.Drop;
        }

        /// <summary>
        /// Carries the dragged payload and allowed effects for drag events; every property is fixed
        /// at construction.
        /// </summary>
        public class DragDropArgs : RoutedEventArgs
        {
            [Telemetric(false)]
            public object Data { get; private set; }
            [Telemetric(false)]
            public System.Windows.DataObject DataObject { get; private set; }
            [Telemetric(false)]
            public FrameworkElement ContainerElement { get; private set; }
            public DragDropEffects AllowedEffects { get; private set; }

            public DragDropArgs(RoutedEvent routedEvent, object source, object data, System.Windows.DataObject dataObject, FrameworkElement containerElement, DragDropEffects allowedEffects)
                : base(routedEvent, source)
            {
                Data = data;
                DataObject = dataObject;
                AllowedEffects = allowedEffects;
                ContainerElement = containerElement;
            }
        }

        /// <summary>
        /// Base for the events this helper raises. It keeps the WPF drag args so Data, KeyStates,
        /// AllowedEffects and GetPosition read through to them. Effects starts as the drag event's
        /// current Effects and is where handlers write their answer.
        /// </summary>
        public class DropTargetArgs : RoutedEventArgs
        {
            protected readonly DragEventArgs DragArgs;

            internal DropTargetArgs(RoutedEvent routedEvent, object source, DragEventArgs dragArgs, bool selfDrop, MouseButton mouseButton)
                : base(routedEvent, dragArgs.OriginalSource)
            {
                DragArgs = dragArgs;
                Source = source;
                Effects = dragArgs.Effects;
                SelfDrop = selfDrop;
                MouseButton = mouseButton;
            }

            [Telemetric(false)]
            public IDataObject Data => DragArgs.Data;
            public DragDropKeyStates KeyStates => DragArgs.KeyStates;
            public DragDropEffects AllowedEffects => DragArgs.AllowedEffects;

            public bool SelfDrop { get; private set; }
            public MouseButton MouseButton { get; private set; }
            public DragDropEffects Effects { get; set; }

            public Point GetPosition(IInputElement relativeTo)
            {
                return DragArgs.GetPosition(relativeTo);
            }
        }

        /// <summary>
        /// Used for both DropCheck and Drop. It exposes the resolved location and lets DropCheck
        /// handlers choose the adorner pen. Handled is mapped explicitly onto
        /// RoutedEventArgs.Handled for IDropTargetArgs.
        /// </summary>
        public class DropTargetDropEventArgs : DropTargetArgs, IDropTargetArgs
        {
            private readonly DropTargetInfo _dropInfo;
            
            internal DropTargetDropEventArgs(RoutedEvent routedEvent, object source, DragEventArgs dragArgs, bool selfDrop, DropTargetInfo dropInfo, MouseButton mouseButton)
                : base(routedEvent, source, dragArgs, selfDrop, mouseButton)
            {
                _dropInfo = dropInfo;
            }

            public int InsertIndex => _dropInfo.InsertIndex;
            public int TargetContainerIndex => _dropInfo.TargetElementIndex;
            [Telemetric(false)]
            public FrameworkElement TargetElement => _dropInfo.TargetElement;
            public Pen AdornerPen { get; set; }
            bool IDropTargetArgs.Handled { get => Handled; set => Handled = value; }
        }

        /// <summary>
        /// A handler that sets Handled must also set a non-negative InsertIndex and a
        /// TargetElement, or the location becomes invalid. InsertIndex and Offset start at 0.
        /// </summary>
        public class DropTargetLocationEventArgs : DropTargetArgs
        {
            internal DropTargetLocationEventArgs(RoutedEvent routedEvent, object source, DragEventArgs dragArgs, bool selfDrop, MouseButton mouseButton, DragEventType eventType)
                : base(routedEvent, source, dragArgs, selfDrop, mouseButton)
            {
                EventType = eventType;
                InsertAfterTarget = null;
                OrientationOverride = null;
            }

            public DragEventType EventType { get; private set; }
            public int InsertIndex { get; set; }
            public FrameworkElement TargetElement { get; set; }
            public bool? InsertAfterTarget { get; set; }
            public double Offset { get; set; }
            public Orientation? OrientationOverride { get; set; }
            /// <summary>
            /// Lets a DropLocation handler run the built-in hit testing and then adjust the result.
            /// On failure it returns false with default(DropTargetInfo), whose InsertIndex is 0
            /// rather than −1, so callers should rely on the return value.
            /// </summary>
            public bool GetDefaultLocation(out DropTargetInfo result)
            {
                if (Source is ItemsControl itemsControl)
                {
                    var helper = GetDragDropHelperInstance(itemsControl);
                    if (helper != null)
                    {
                        result = helper.GetDropTargetInfoInternal(DragArgs);
                        return result.InsertIndex >= 0;
                    }
                }
                result = default(DropTargetInfo);
                return false;
            }
        }

        public delegate void DropTargetLocationEventHandler(object sender, DropTargetLocationEventArgs e);

        /// <summary>
        /// InsertIndex here holds the target container's own index, as passed by CalculateOffset. A
        /// null target throws ArgumentNullException. Handlers fill PrecedingElement or
        /// FollowingElement and set Handled.
        /// </summary>
        public class CalculateAdjacentItemsEventArgs : RoutedEventArgs
        {
            private readonly FrameworkElement _targetElement;
            private readonly int _insertIndex;
            internal CalculateAdjacentItemsEventArgs(RoutedEvent routedEvent, object source, FrameworkElement targetElement, int insertIndex)
                : base(routedEvent, source) 
            {
                if (targetElement == null)
                    throw new ArgumentNullException(nameof(targetElement));

                _targetElement = targetElement;
                _insertIndex = insertIndex;
            }

            public FrameworkElement TargetElement => _targetElement;
            public int InsertIndex => _insertIndex;
            public FrameworkElement PrecedingElement { get; set; }
            public FrameworkElement FollowingElement { get; set; }
        }

        public delegate void CalculateAdjacentItemsEventHandler(object sender, CalculateAdjacentItemsEventArgs e);

        public delegate void DropTargetDropEventHandler(object sender, DropTargetDropEventArgs e);

        /// <summary>
        /// Immutable outcome summary. Empty means no effect, no self-drop index, the left button
        /// and not canceled.
        /// </summary>
        public class DragDropResult
        {
            public DragDropEffects Effect { get; private set; }

            public int? SelfDropIndex { get; private set; }

            public MouseButton MouseButton { get; private set; }

            public bool Canceled { get; private set; }

            internal DragDropResult(DragDropEffects effect, int? selfDropIndex, MouseButton mouseButton, bool canceled)
            {
                Effect = effect;
                MouseButton = mouseButton;
                SelfDropIndex = selfDropIndex;
                Canceled = canceled;
            }

            public static readonly DragDropResult Empty = new DragDropResult(DragDropEffects.None, null, MouseButton.Left, false);
        }
        /// <summary>
        /// Immutable location record. InsertIndex is where a drop would insert, −1 when invalid.
        /// TargetElementIndex is the container index of the element the adorner attaches to, −1
        /// when that is the panel or the control. Offset shifts the adorner toward the middle of
        /// the gap.
        /// </summary>
        public struct DropTargetInfo
        {
            public readonly int InsertIndex;
            public readonly FrameworkElement TargetElement;
            public readonly int TargetElementIndex;
            public readonly Orientation Orientation;
            public readonly bool InsertAfterTarget;
            public readonly double Offset;

            internal DropTargetInfo(int insertIndex, FrameworkElement targetElement, int targetElementIndex, Orientation orientation, bool insertBelow, double offset) 
            { 
                InsertIndex = insertIndex;
                TargetElement = targetElement;
                TargetElementIndex = targetElementIndex;
                Orientation = orientation;
                InsertAfterTarget = insertBelow;
                Offset = offset;
            }
        }

        // class to send DragEventArgs encapsulated in a IDropTargetArgs implementation
        public class DragEventArgsWrapper : IDropTargetArgs
        {
            private readonly DragEventArgs _args;

            public DragEventArgsWrapper(DragEventArgs args)
            {
                _args = args;
            }

            public DragDropEffects AllowedEffects => _args.AllowedEffects;

            public IDataObject Data => _args.Data;

            public DragDropKeyStates KeyStates => _args.KeyStates;

            public Point GetPosition(IInputElement relativeTo)
            {
                return _args.GetPosition(relativeTo);
            }

            /// <summary>
            /// Always 0 for a wrapped raw drag event.
            /// </summary>
            public int InsertIndex => 0;

            /// <summary>
            /// Effects and Handled read and write straight through to the wrapped drag event.
            /// </summary>
            public DragDropEffects Effects
            {
                get
                {
                    return _args.Effects;
                }
                set
                {
                    _args.Effects = value;
                }
            }

            public bool Handled
            {
                get
                {
                    return _args.Handled;
                }
                set
                {
                    _args.Handled = value;
                }
            }
        }

        /// <summary>
        /// Common surface over DropTargetDropEventArgs and DragEventArgsWrapper, letting the same
        /// code handle either a routed helper event or a raw drag event.
        /// </summary>
        public interface IDropTargetArgs
        {
            DragDropEffects AllowedEffects { get; }
            IDataObject Data { get; }
            DragDropEffects Effects { get; set; }
            DragDropKeyStates KeyStates { get; }
            int InsertIndex { get; }
            bool Handled { get; set; }
            Point GetPosition(IInputElement relativeTo);
        }
    }
}
