/*
 * A DataGrid that builds one text column per distinct key found across a collection of
 * SymbolProperties, each bound through the row item's string indexer. Assigning the collection,
 * directly or through a binding, and every CollectionChanged from it clears and rebuilds all
 * columns. The grid also shows its own one-item right-click menu, which raises a bubbling Refresh
 * routed event. It turns mouse-wheel input into horizontal scrolling and swallows mouse presses on
 * row headers except on their resize grippers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using QuadeRex.Collections;
using Ellevo.Presentation;

namespace Ellevo.Windows.Controls.Data
{
    public class PropertiesGrid : DataGrid
    {
        /// <summary>
        /// These fields are assigned once, by the static constructor, through ref parameters of
        /// PropertyHelper.Register.
        /// </summary>
        public static DependencyProperty SymbolPropertiesProperty;
        public static DependencyProperty OrientationProperty;
        public static DependencyProperty GridTypefaceProperty;
        public static DependencyProperty GridFontSizeProperty;


        /// <summary>
        /// Raised from the context menu item with this grid as source; it bubbles to ancestors, and
        /// RefreshRequested exposes it on the grid itself.
        /// </summary>
        public static readonly RoutedEvent RefreshEvent
            = EventManager.RegisterRoutedEvent("Refresh", RoutingStrategy.Bubble, typeof(RoutedEventHandler),
                                               typeof(PropertiesGrid));
        /// <summary>
        /// Holds the template's named scroll viewer; it stays null if the template has none, and
        /// then the wheel is not redirected.
        /// </summary>
        private ScrollViewer _dgScrollViewer;

        static PropertiesGrid()
        {
            // SymbolProperties gets a change callback and AffectsArrange; GridFontSize starts at
            // the default value of FrameworkElement's FontSize.
            new PropertyHelper<PropertiesGrid>()
               .Register<SelectFromCollection<SymbolProperties>>(ref SymbolPropertiesProperty, nameof(SymbolProperties), FrameworkPropertyMetadataOptions.AffectsArrange, OnSymbolPropertiesChanged)
               .Register<Orientation>(ref OrientationProperty, nameof(Orientation))
               .Register<System.Windows.Media.Typeface>(ref GridTypefaceProperty, nameof(GridTypeface), FrameworkPropertyMetadataOptions.AffectsMeasure)
               .Register<double>(ref GridFontSizeProperty, nameof(GridFontSize), (double)FontSizeProperty.DefaultMetadata.DefaultValue,FrameworkPropertyMetadataOptions.AffectsMeasure);

            // A class handler applies to every DataGridRowHeader of the application, not only to
            // headers inside this grid.
            EventManager.RegisterClassHandler(typeof(DataGridRowHeader), UIElement.PreviewMouseDownEvent, new RoutedEventHandler(OnDataGridRowHeaderClick));
        }

        private static void OnDataGridRowHeaderClick(object sender, RoutedEventArgs e)
        {
            // Presses whose source sits under a Thumb, such as a row-resize gripper, pass through
            // so resizing keeps working.
            var parent = VisualTreeUtils.FindVisualParent<Thumb>(e.OriginalSource);
            if (parent != null) return;

            // Marking the preview press handled keeps a header click from selecting or dragging
            // rows.
            e.Handled = true;
        }

        protected override void OnContextMenuOpening(ContextMenuEventArgs e)
        {
            // Handling the event suppresses the default menu; a fresh menu is built and assigned
            // on every opening.
            e.Handled = true;
            var context = new ContextMenu();
            var item = new MenuItem{Header = "Refresh symbol properties"};

            // When the menu closes, the click handler is detached from this opening's item.
            void OnClosing(object o, RoutedEventArgs args)
            {
                item.Click -= OnClick;
            }

            void OnClick(object source, RoutedEventArgs args)
            {
                e.Handled = true;   
                RaiseEvent(new RoutedEventArgs(RefreshEvent, this));
            }

            item.Click += OnClick;

            context.Items.Add(item);

            ContextMenu = context;
            // The menu must be opened explicitly because the default opening was cancelled above.
            ContextMenu.IsOpen = true;

            ContextMenu.Closed += OnClosing;   
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            _dgScrollViewer = this.FindVisualChild<ScrollViewer>("DG_ScrollViewer");

            if (_dgScrollViewer != null)
            {
                _dgScrollViewer.PreviewMouseWheel += OnScroll;
            }
        }

        public event RoutedEventHandler RefreshRequested
        {
            add => AddHandler(RefreshEvent, value);
            remove => RemoveHandler(RefreshEvent, value);
        }

        public SelectFromCollection<SymbolProperties> SymbolProperties
        {
            get => (SelectFromCollection<SymbolProperties>) GetValue(SymbolPropertiesProperty);
            set
            {
                // The handler is moved from the previous collection to the new one before the
                // columns are rebuilt.
                if (SymbolProperties != null)
                        SymbolProperties.CollectionChanged -= OnSymbolPropertiesCollectionChanged;
                SetValue(SymbolPropertiesProperty, value);
                if (SymbolProperties != null)
                        SymbolProperties.CollectionChanged += OnSymbolPropertiesCollectionChanged;
                Rebuild();
            }
        }

        private void OnSymbolPropertiesCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            Rebuild();
        }

        private void Rebuild()
        {
            Columns.Clear();
            // A null collection yields zero columns.
            var distinctProps = GetUniqueProperties(SymbolProperties ?? Enumerable.Empty<SymbolProperties>());
            // Example: rows with keys {Bid, Ask} and {Ask, Volume} produce three columns: Bid, Ask
            // and Volume.
            IEnumerable<DataGridTextColumn> dataGridTextColumns = distinctProps.Select(GenerateColumn);
            foreach (var dataGridTextColumn in dataGridTextColumns)
            {
                Columns.Add(dataGridTextColumn);
            }
        }

        private static void OnSymbolPropertiesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((PropertiesGrid) d).OnSymbolPropertiesChanged(e);
        }

        private void OnSymbolPropertiesChanged(DependencyPropertyChangedEventArgs e)
        {
            // Only the collection currently assigned should trigger rebuilds, so the old one is
            // unsubscribed before the new one is subscribed.
            if (e.OldValue is SelectFromCollection<SymbolProperties> oldValue)
                 oldValue.CollectionChanged -= OnSymbolPropertiesCollectionChanged;
            if (e.NewValue is SelectFromCollection<SymbolProperties> newValue)
                 newValue.CollectionChanged += OnSymbolPropertiesCollectionChanged;
            Rebuild();
        }

        private DataGridTextColumn GenerateColumn(string propertyName)
        {
            // The path "[Bid]" calls the row's string indexer; SymbolProperties returns null for a
            // key it lacks, so that cell is empty.
            var column = new DataGridTextColumn
            {
                Binding = new System.Windows.Data.Binding($"[{propertyName}]"),
                Header = propertyName
            };

            return column;
        }

        private HashSet<string> GetUniqueProperties(IEnumerable<SymbolProperties> props)
        {
            // A HashSet removes duplicate keys; its enumeration order is not specified, so column
            // order is not guaranteed.
            var distinctProps = new HashSet<string>();

            foreach (var symbolProperty in props)
            {
                symbolProperty.Keys.Iter(s => distinctProps.Add(s));
            }

            return distinctProps;
        }

        private void OnScroll(Object sender, MouseWheelEventArgs e)
        {
            if (_dgScrollViewer != null)
            {
                e.Handled = true;

                // Each wheel event moves exactly one line whatever its magnitude. A delta of -120
                // (wheel toward the user) steps right, and +120 steps left.
                if (e.Delta < 0)
                {
                    _dgScrollViewer.LineRight();
                }
                else
                {
                    _dgScrollViewer.LineLeft();
                }
            }
        }

        public Orientation Orientation
        {
            get => (Orientation)GetValue(OrientationProperty);
            set => SetValue(OrientationProperty, value);
        }

        public System.Windows.Media.Typeface GridTypeface
        {
            get => (System.Windows.Media.Typeface) GetValue(GridTypefaceProperty);
            set => SetValue(GridTypefaceProperty, value);
        }

        public double GridFontSize
        {
            get => (double)GetValue(GridFontSizeProperty);
            set => SetValue(GridFontSizeProperty, value);
        }
    }
}
