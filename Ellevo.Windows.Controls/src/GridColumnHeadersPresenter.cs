/*
 * Turns drag-and-drop on a DataGrid's column headers into bubbling routed events that the grid can
 * handle. When a header drag starts, the presenter puts a DataGridColumnPositionSpec in the drag
 * data, stamped with this instance's Guid. As the drag helper then reports drop location, drop
 * check, drop and adjacent-item calculation, static handlers pass each one to an instance method.
 * That method wraps the helper arguments and raises the matching header event, except that
 * location, check and drop events are raised only for drags started by this same presenter.
 * Handled and Effects values then flow back to the helper. A HeaderDropped event follows a drop
 * that the grid accepted.
 */
#nullable enable

namespace Ellevo.Windows.Controls
{
    using System;
    using System.ComponentModel.Design;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using QuadeRex.Functional;
    using Ellevo.Presentation;
    using Ellevo.Presentation.Telemetry;
    using Ellevo.Theming;

    public class GridColumnHeadersPresenter : DataGridColumnHeadersPresenter
    {
        /// <summary>
        /// Made once per instance; drop handling compares it with the payload's SourceId to
        /// recognise headers dragged out of this presenter.
        /// </summary>
        public Guid Id { get; }

        public GridColumnHeadersPresenter()
        {
            Id = Guid.NewGuid();

            // Drag initiation uses the default handler mode, but the four drop-side handlers pass
            // true so they still run after an earlier handler has marked the event handled.
            AddHandler(DragSourceHelper.DragInitiatedEvent, new DragSourceHelper.DragInitiatedEventHandler(OnDragInitiated));
            AddHandler(ItemsControlDragDropHelper.DropLocationEvent, new ItemsControlDragDropHelper.DropTargetLocationEventHandler(OnDropLocation), true);
            AddHandler(ItemsControlDragDropHelper.DropCheckEvent, new ItemsControlDragDropHelper.DropTargetDropEventHandler(OnDropCheck), true);
            AddHandler(ItemsControlDragDropHelper.DropEvent, new ItemsControlDragDropHelper.DropTargetDropEventHandler(OnDrop), true);
            AddHandler(ItemsControlDragDropHelper.CalculateAdjacentItemsEvent, new ItemsControlDragDropHelper.CalculateAdjacentItemsEventHandler(OnCalculateAdjacentItems), true);
        }

        public abstract class ColumnDragEventArgs<TArgs> : RoutedEventArgs
            where TArgs : ItemsControlDragDropHelper.DropTargetArgs
        {
            protected ColumnDragEventArgs(TArgs args, RoutedEvent routedEvent, object source) : base(routedEvent, source)
            {
                // DropColumn is null when the drag carries no data; callers compare
                // DropColumn?.SourceId with Id, so a null DropColumn never matches.
                Args = args ?? throw new ArgumentNullException(nameof(args));
                DropColumn = args.Data?.TryGetData<DataGridColumnPositionSpec>();
            }

            protected TArgs Args { get; }

            public DataGridColumnPositionSpec? DropColumn { get; }

            /// <summary>
            /// Writes go straight to the wrapped helper arguments, so a grid handler that sets
            /// Effects changes the cursor effect the drag helper uses.
            /// </summary>
            public DragDropEffects Effects { get => Args.Effects; set => Args.Effects = value; }
        }

        /// <summary>
        /// A delegate which wraps the routed event arguments and can manage interaction with the targeted column.
        /// </summary>
        public class HeaderDropLocationEventArgs : ColumnDragEventArgs<ItemsControlDragDropHelper.DropTargetLocationEventArgs>
        {
            internal HeaderDropLocationEventArgs(ItemsControlDragDropHelper.DropTargetLocationEventArgs dropLocationArgs)
                : base(dropLocationArgs, HeaderDropLocationEvent, dropLocationArgs.OriginalSource)
            { }

            public ItemsControlDragDropHelper.DragEventType EventType => Args.EventType;

            /// <summary>
            /// The setters on this wrapper write through to the helper arguments, letting a grid
            /// handler move the insertion point, target element, side or offset.
            /// </summary>
            public int InsertIndex { get => Args.InsertIndex; set => Args.InsertIndex = value; }

            public FrameworkElement? TargetElement { get => Args.TargetElement; set => Args.TargetElement = value; }

            public bool? InsertAfterTarget { get => Args.InsertAfterTarget; set => Args.InsertAfterTarget = value; }

            public double Offset { get => Args.Offset; set => Args.Offset = value; }
        }

        /// <summary>
        /// A delegate which wraps the routed check drop event arguments and can manage interaction with the targeted column.
        /// </summary>
        public class HeaderCheckDropEventArgs : ColumnDragEventArgs<ItemsControlDragDropHelper.DropTargetDropEventArgs>
        {
            internal HeaderCheckDropEventArgs(ItemsControlDragDropHelper.DropTargetDropEventArgs dropArgs)
                : base(dropArgs, HeaderCheckDropEvent, dropArgs.OriginalSource)
            { }

            /// <summary>
            /// Read-only: a check handler can answer only through Handled, and here Handled means
            /// the drop is refused.
            /// </summary>
            public int InsertIndex => Args.InsertIndex;
        }

        /// <summary>
        /// A delegate which wraps the routed drop event arguments and can manage interaction with the targeted column.
        /// </summary>
        public class HeaderDropEventArgs : ColumnDragEventArgs<ItemsControlDragDropHelper.DropTargetDropEventArgs>
        {
            internal HeaderDropEventArgs(ItemsControlDragDropHelper.DropTargetDropEventArgs dropArgs)
                : base(dropArgs, HeaderDropEvent, dropArgs.OriginalSource)
            { }

            /// <summary>
            /// Exposed alongside InsertIndex so the grid can work out the column's new position.
            /// </summary>
            public int TargetContainerIndex => Args.TargetContainerIndex;

            public int InsertIndex => Args.InsertIndex;
        }

        public class HeaderDroppedEventArgs : RoutedEventArgs
        {
            /// <summary>
            /// The same spec that travelled with the drag, raised only after the grid accepted the
            /// drop.
            /// </summary>
            public DataGridColumnPositionSpec DropColumn { get; }

            internal HeaderDroppedEventArgs(DataGridColumnPositionSpec spec) : base(HeaderDroppedEvent) => DropColumn = spec;
        }

        public class CalculateAdjacentHeadersEventArgs : RoutedEventArgs
        {
            /// <summary>
            /// Kept rather than copied, so changes to PrecedingElement and FollowingElement reach
            /// the drag helper directly.
            /// </summary>
            private readonly ItemsControlDragDropHelper.CalculateAdjacentItemsEventArgs _calculateArgs;

            internal CalculateAdjacentHeadersEventArgs(ItemsControlDragDropHelper.CalculateAdjacentItemsEventArgs calcArgs)
                : base(CalculateAdjacentHeadersEvent) => _calculateArgs = calcArgs;

            public int InsertIndex => _calculateArgs.InsertIndex;

            [Telemetric(false)]
            public FrameworkElement? TargetElement => _calculateArgs.TargetElement;

            [Telemetric(false)]
            public FrameworkElement? PrecedingElement
            {
                get => _calculateArgs.PrecedingElement;
                set => _calculateArgs.PrecedingElement = value;
            }

            [Telemetric(false)]
            public FrameworkElement? FollowingElement
            {
                get => _calculateArgs.FollowingElement;
                set => _calculateArgs.FollowingElement = value;
            }
        }

        public delegate void HeaderDropLocationEventHandler(object sender, HeaderDropLocationEventArgs args);
        public delegate void HeaderCheckDropEventHandler(object sender, HeaderCheckDropEventArgs args);
        public delegate void HeaderDropEventHandler(object sender, HeaderDropEventArgs args);
        public delegate void HeaderDroppedEventHandler(object sender, HeaderDroppedEventArgs args);
        public delegate void CalculateAdjacentHeadersEventHandler(object sender, CalculateAdjacentHeadersEventArgs args);

        /// <summary>
        /// All five events bubble from this presenter. Only HeaderDropLocation and HeaderDrop have
        /// CLR event wrappers; the others must be subscribed with AddHandler.
        /// </summary>
        public static readonly RoutedEvent HeaderDropLocationEvent = EventManager.RegisterRoutedEvent(
            "HeaderDropLocation", RoutingStrategy.Bubble, typeof(HeaderDropLocationEventHandler), typeof(GridColumnHeadersPresenter));

        public static readonly RoutedEvent HeaderCheckDropEvent = EventManager.RegisterRoutedEvent(
            "HeaderCheckDrop", RoutingStrategy.Bubble, typeof(HeaderCheckDropEventHandler), typeof(GridColumnHeadersPresenter));

        public static readonly RoutedEvent HeaderDropEvent = EventManager.RegisterRoutedEvent(
            "HeaderDrop", RoutingStrategy.Bubble, typeof(HeaderDropEventHandler), typeof(GridColumnHeadersPresenter));

        public static readonly RoutedEvent HeaderDroppedEvent = EventManager.RegisterRoutedEvent(
            "HeaderDropped", RoutingStrategy.Bubble, typeof(HeaderDroppedEventHandler), typeof(GridColumnHeadersPresenter));

        public static readonly RoutedEvent CalculateAdjacentHeadersEvent = EventManager.RegisterRoutedEvent(
            "CalculateAdjacentHeaders", RoutingStrategy.Bubble, typeof(CalculateAdjacentHeadersEventHandler), typeof(GridColumnHeadersPresenter));

        public event HeaderDropLocationEventHandler HeaderDropLocation
        {
            add => AddHandler(HeaderDropLocationEvent, value);
            remove => RemoveHandler(HeaderDropLocationEvent, value);
        }

        public event HeaderDropEventHandler HeaderDrop
        {
            add => AddHandler(HeaderDropEvent, value);
            remove => RemoveHandler(HeaderDropEvent, value);
        }

        // Grok any drag-initiated events for column headers.
        private void OnDragInitiated(object? sender, DragSourceHelper.DragInitiatedEventArgs e)
        {
            // Only headers bound to a column start a header drag; any other drag stays unhandled
            // for other listeners.
            if (e.ContainerElement is DataGridColumnHeader columnHeader && columnHeader.Column != null)
            {
                e.Handled = true;

                var column = columnHeader.Column;
                // The display index starts at -1. The column is identified by the name
                // Serialization.GetName gives, and the source by this presenter's Id.
                var dragSpec = new DataGridColumnPositionSpec(Id, Serialization.GetName(column), -1);
                var data = new DataObject(typeof(DataGridColumnPositionSpec), dragSpec);

                // The feedback label uses the header content's text, falling back to the header
                // element's Name when Header is null.
                e.DoDragDrop(data, DragDropEffects.All, GetDragFeedbackData(column.Header?.ToString() ?? columnHeader.Name));
            }
        }

        private DragFeedbackData? GetDragFeedbackData(string columnName)
        {
            // An anonymous object supplies Text and Color to the feedback template by property
            // name.
            var dragText = new { Text = columnName, Color = Theme.ActiveElement };

            var dataTemplate = this.TryFindResource<DataTemplate>("DragFeedbackTextDataTemplate", false, null);
            if (dataTemplate == null)
            {
                // When the template resource is not found, the drag starts with null feedback
                // data.
                return null;
            }

            var dragFeedbackData = new DragFeedbackData(
                data: dragText,
                template: dataTemplate,
                useDefaultCursors: true,
                offset: default);

            return dragFeedbackData;
        }

        /// <summary>
        /// Each static handler passes the sender and a lambda to PatternMatching.AsIf; the lambda
        /// calls the matching Handle method on the presenter.
        /// </summary>
        private static void OnDropLocation(object? sender, ItemsControlDragDropHelper.DropTargetLocationEventArgs args) => PatternMatching.AsIf<GridColumnHeadersPresenter>(sender, p => p.HandleDropLocation(args));

        private static void OnDropCheck(object? sender, ItemsControlDragDropHelper.DropTargetDropEventArgs args) => PatternMatching.AsIf<GridColumnHeadersPresenter>(sender, p => p.HandleDropCheck(args));

        private static void OnDrop(object? sender, ItemsControlDragDropHelper.DropTargetDropEventArgs args) => PatternMatching.AsIf<GridColumnHeadersPresenter>(sender, p => p.HandleDrop(args));

        private static void OnCalculateAdjacentItems(object? sender, ItemsControlDragDropHelper.CalculateAdjacentItemsEventArgs args) => PatternMatching.AsIf<GridColumnHeadersPresenter>(sender, p => p.HandleCalculateAdjacentItems(args));

        internal void HandleDropLocation(ItemsControlDragDropHelper.DropTargetLocationEventArgs args)
        {
            // Tell the grid what to do when the drag occurs over its column headers.
            var e = new HeaderDropLocationEventArgs(args);

            // A drag from another presenter, or one with no spec, gets Effects None and raises
            // nothing, so it cannot be dropped here.
            if (e.DropColumn?.SourceId == Id)
            {
                RaiseEvent(e);
                // The grid's Handled result is copied back so the helper knows the location was
                // decided.
                args.Handled = e.Handled;
            }
            else
            {
                args.Effects = DragDropEffects.None;
            }
        }

        // Ask the grid if it wants to allow a header to move from one source DataGrid to another.
        internal void HandleDropCheck(ItemsControlDragDropHelper.DropTargetDropEventArgs args)
        {
            var e = new HeaderCheckDropEventArgs(args);

            // For example, a header dragged from this presenter raises HeaderCheckDrop. If no
            // handler sets Handled, the drop is allowed as Move. If a handler sets Handled, the
            // helper's Effects and Handled stay as they were.
            if (e.DropColumn?.SourceId == Id)
            {
                // Raise the event only if the column is coming from a DataGrid.
                RaiseEvent(e);

                // Grid can set Handled flag to indicate whether it allows drop.
                if (!e.Handled)
                {
                    args.Effects = DragDropEffects.Move;
                    args.Handled = true;
                }
            }
        }

        internal void HandleDrop(ItemsControlDragDropHelper.DropTargetDropEventArgs args)
        {
            // Do nothing if no drag-drop or event handled.
            if (!args.Handled && args.Effects != DragDropEffects.None)
            {
                // By default we deny drop.
                args.Effects = DragDropEffects.None;
                // Deny is set first, so a drag from elsewhere, or one the grid ignores, ends with
                // Effects None and Handled true.
                args.Handled = true;

                var e = new HeaderDropEventArgs(args);

                if (e.DropColumn?.SourceId == Id)
                {
                    // Raise the event only if the column is coming from a DataGrid.
                    RaiseEvent(e);
                    // Here, unlike in HandleDropCheck, a handled HeaderDrop means the grid
                    // accepted the drop and performed it.
                    args.Handled = e.Handled;

                    if (args.Handled)
                    {
                        // Grid accepted the drop so allow it.
                        args.Effects = DragDropEffects.Move;
                        // HeaderDropped is raised only after Effects becomes Move, so its handlers
                        // see a completed move.
                        RaiseEvent(new HeaderDroppedEventArgs(e.DropColumn));
                    }
                }
            }
        }

        internal void HandleCalculateAdjacentItems(ItemsControlDragDropHelper.CalculateAdjacentItemsEventArgs args)
        {
            // No source check is made here, so the grid is asked about adjacent headers for every
            // drag over this presenter.
            var calcArgs = new CalculateAdjacentHeadersEventArgs(args);

            RaiseEvent(calcArgs);

            // Handled comes back from the grid; preceding and following elements were already
            // written through the wrapper.
            args.Handled = calcArgs.Handled;
        }
    }

    /// <summary>
    /// The drag payload. SourceId and ColumnId are fixed at creation; DisplayIndex is a writable
    /// field and holds -1 when the drag starts.
    /// </summary>
    public class DataGridColumnPositionSpec
    {
        public readonly Guid SourceId;
        public readonly string ColumnId;
        public int DisplayIndex;

        public DataGridColumnPositionSpec(Guid sourceId, string columnId, int displayIndex)
        {
            SourceId = sourceId;
            ColumnId = columnId;
            DisplayIndex = displayIndex;
        }
    }
}
