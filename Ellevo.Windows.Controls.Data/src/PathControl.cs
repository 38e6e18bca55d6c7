/*
 * WPF control that looks up where the selected symbol sits in the symbol tree. When SelectedItem
 * changes, it resets any earlier lookup, takes a symbol from the item, and asks the DataSource
 * connection's symbol search facet for the tree path. It then exposes the result as Status and
 * Paths through INotifyPropertyChanged. It shows the PART_PathsButton template part once the
 * result is stable or in error. It listens to the result's own change events until the result
 * becomes Stable. DataSource must be set before SelectedItem, because a selection made with no
 * connection runs no query and is not repeated later.
 */
using QuadeRex;
using Ellevo.Data;
using Ellevo.Presentation;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace Ellevo.Windows.Controls.Data
{
    public class PathControl : Control, INotifyPropertyChanged
    {
        #region INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;
        #endregion
        #region Fields
        /// <summary>
        /// Copy of DataSource, kept up to date by the property-changed callback.
        /// </summary>
        private MarketConnection _connection = null;
        /// <summary>
        /// Current lookup result; null when no query is running, in which case Status reads Idle
        /// and Paths reads null.
        /// </summary>
        private SymbolTreePathQueryResult _path = null;
        public static readonly DependencyProperty DataSourceProperty;
        public static readonly DependencyProperty SelectedItemProperty;
        /// <summary>
        /// Null until the template is applied, or when the template lacks the part.
        /// </summary>
        private PathsButton _pathsButton = null;
        #endregion

        #region Initializers
        //Static:
        static PathControl()
        {
            // Registers both dependency properties; each change callback forwards to an instance
            // handler.
            new PropertyHelper<PathControl>()
                .Register<MarketConnection>(ref DataSourceProperty, "DataSource", FrameworkPropertyMetadataOptions.None, OnDataSourceChanged)
                .Register<object>(ref SelectedItemProperty, "SelectedItem", FrameworkPropertyMetadataOptions.None, OnSelectedItemChanged);
        }
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // A missing part returns null, and PathsButtonVisibility then ignores changes.
            _pathsButton = (PathsButton)this.GetTemplateChild("PART_PathsButton");
        }
        #endregion        
        #region PropertyHandlers
        private static void OnSelectedItemChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            var instance = (PathControl)obj;
            instance.OnSelectedItemChanged(args.NewValue);
        }
        private static void OnDataSourceChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            ((PathControl)obj).OnDataSourceChanged(args.OldValue as MarketConnection, args.NewValue as MarketConnection);
        }
        /// <summary>
        /// Reset runs first so the earlier result's handler is detached even when this selection
        /// starts no new query. Only MarketSymbol and UserDefinedFormulaSymbolTreeLeaf items give a
        /// symbol; any other item leaves the control idle.
        /// </summary>
        private void OnSelectedItemChanged(object newValue)
        {
            Reset();
            if (Visibility == Visibility.Visible)
            {
                string symbol = string.Empty;
                MarketSymbol entity = newValue as MarketSymbol;
                if (entity != null) symbol = entity.Symbol;
                Ellevo.Data.UserDefinedFormulaSymbolTreeLeaf udsym = newValue as Ellevo.Data.UserDefinedFormulaSymbolTreeLeaf;
                if (udsym != null) symbol = udsym.Symbol;
                if (!(string.IsNullOrEmpty(symbol) || _connection == null))
                {
                    _path = (_connection.AsFacet<SymbolSearchFacet>().GetSymbolTreePath(symbol));
                    RaisePropertyChanged("Status");
                    // A result that is already stable or in error may raise no more events, so the
                    // button and Paths are updated at once here.
                    if (_path.IsStableOrError())
                    {
                        PathsButtonVisibility = Visibility.Visible;
                        RaisePropertyChanged("Paths");
                    }
                    _path.PropertyChanged += OnPathPropertyChanged;
                }
            }
        }

        /// <summary>
        /// Write-only, and a no-op before the template is applied. Hidden keeps the button's layout
        /// space, unlike Collapsed.
        /// </summary>
        private Visibility PathsButtonVisibility
        {
            set
            {
                if (_pathsButton != null)
                {
                    _pathsButton.Visibility = value;
                }
            }
        }
        /// <summary>
        /// Detaching before nulling stops late events from an old result reaching this control.
        /// Both notifications let bindings read Idle and null.
        /// </summary>
        private void Reset()
        {
            if (_path != null)
                _path.PropertyChanged -= OnPathPropertyChanged;
            _path = null;
            PathsButtonVisibility = Visibility.Hidden;
            RaisePropertyChanged("Status");
            RaisePropertyChanged("Paths");
        }
        /// <summary>
        /// A change to Status or Paths shows the button. Once Stable, it stops listening and raises
        /// Paths, because the Paths getter returns null before that.
        /// </summary>
        private void OnPathPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (_path != null)
            {
                var isStatus = e.MatchesWith(WithSynchronizationStatusHelpers.StatusPropertyArgs);
                if (isStatus || e.MatchesWith("Paths"))
                {
                    PathsButtonVisibility = Visibility.Visible;
                    if (isStatus)
                        RaisePropertyChanged("Status");
                    if (_path.Status == SynchronizationStatus.Stable)
                    {
                        _path.PropertyChanged -= OnPathPropertyChanged;
                        RaisePropertyChanged("Paths");
                    }
                }
            }
        }
        /// <summary>
        /// Only stores the connection; the current selection is not queried again until
        /// SelectedItem changes.
        /// </summary>
        private void OnDataSourceChanged(MarketConnection oldValue, MarketConnection newValue)
        {
            _connection = newValue;
        }        
        #endregion        
        #region Other Methods        
        private void RaisePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion
        #region Properties

        public MarketConnection DataSource
        {
            get { return (MarketConnection)GetValue(DataSourceProperty); }
            set { SetValue(DataSourceProperty, value); }
        }
        public object SelectedItem
        {
            get { return GetValue(SelectedItemProperty); }
            set { SetValue(SelectedItemProperty, value); }
        }
        /// <summary>
        /// Null for every status except Stable, including error.
        /// </summary>
        public IEnumerable<Ellevo.Data.SymbolTreeFolder> Paths
        {
            get
            {
                if (_path != null && _path.Status == SynchronizationStatus.Stable)
                {
                    return _path.Paths;
                }
                return null;
            }

        }
        public SynchronizationStatus Status
        {
            get { return _path != null ? _path.Status : SynchronizationStatus.Idle; }
        }
        #endregion
    }
}
