/*
 * Colors the cells of one DataGrid row according to the tick direction of the row's
 * BindableQuoteProxy. Cells are registered under the quote property their column binds to. When
 * the quote reports a change to a property that has a tick direction, the matching cell gets an up
 * or down brush on its background or foreground, depending on the quote's coloring mode. Every
 * registered cell is recolored when the row's data context changes or the grid's foreground
 * changes, because the foreground's lightness picks the brush set. Dispose releases the row, grid
 * and quote subscriptions and is called when the row's tracker is replaced.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using QuadeRex;
using Ellevo.Presentation;
using Ellevo.Theming;

namespace Ellevo.Windows.Controls.Data
{
	internal class RowChangeTracker : IDisposable
	{
		// Dark themes
		private static readonly Brush UpTickBackground = Theme.PriceGrid.UpTickBackground.GetBrush();
		private static readonly Brush UpTickForeground = Theme.PriceGrid.UpTickForeground.GetBrush();

		// Light themes
		private static readonly Brush LightUpTickBackground = Theme.PriceGrid.Light.UpTickBackground.GetBrush();
		private static readonly Brush LightUpTickForeground = Theme.PriceGrid.Light.UpTickForeground.GetBrush();

		// Dark themes
		private static readonly Brush DownTickBackground = Theme.PriceGrid.DownTickBackground.GetBrush();
		private static readonly Brush DownTickForeground = Theme.PriceGrid.DownTickForeground.GetBrush();

		// Light themes
		private static readonly Brush LightDownTickBackground = Theme.PriceGrid.Light.DownTickBackground.GetBrush();
		private static readonly Brush LightDownTickForeground = Theme.PriceGrid.Light.DownTickForeground.GetBrush();

		private readonly DataGrid _dataGrid;

		private readonly DataGridRow _trackedRow;

		private readonly ActiveProperty<DataGrid, Brush> _foregroundProperty;

		/// <summary>
		/// Keyed by binding property name, so a later cell in the same column replaces the earlier
		/// one; a column with no binding property gives a null key, which the dictionary indexer
		/// rejects.
		/// </summary>
		private readonly Dictionary<string, DataGridCell> _trackedCells = new Dictionary<string, DataGridCell>();

		/// <summary>
		/// The proxy whose events are subscribed; it can be null while Quote, read live from the
		/// row, is not, e.g. after the proxy is disposed.
		/// </summary>
		private BindableQuoteProxy _trackedQuote;

		public RowChangeTracker(DataGrid dataGrid, DataGridRow row, DataGridCell cell)
		{
			_dataGrid = dataGrid;
			// The grid's Foreground is watched because TrySetCellChangeColor derives light or dark
			// brushes from it.
			_foregroundProperty = Control.ForegroundProperty.ToActiveProperty<DataGrid, Brush>(_dataGrid);
			_foregroundProperty.ValueChanged += OnGridForegroundChanged;
			_trackedRow = row;
			_trackedRow.DataContextChanged += OnTrackedRowDataContextChanged;
			TryAddingPropertyNotificationHandler();

			TrackCell(cell);
		}

		private BindableQuoteProxy Quote => _trackedRow?.DataContext as BindableQuoteProxy;

		private bool IsCellChangeColoringModeActive
		{
			get
			{
				var quote = Quote;
				// A missing quote counts as active, so only an explicit None mode turns coloring
				// off.
				return (quote == null) || (quote.CellChangeColoringMode != CellChangeColoringMode.None);
			}
		}

		public void TrackCell(DataGridCell cell)
		{
			string bindingProperty = BindableQuoteUtils.GetColumnBindingProperty(cell.Column);

			_trackedCells[bindingProperty] = cell;

			if (IsCellChangeColoringModeActive &&
				Quote != null)
			{
				UpdateCell(bindingProperty, cell, Quote.CellChangeColoringMode);
			}
		}

		private void TryAddingPropertyNotificationHandler()
		{
			var quote = _trackedRow.DataContext as BindableQuoteProxy;
			// Subscriptions move only when the row holds a different proxy; a proxy that is
			// already disposed is stored but not subscribed to.
			if ((quote != null) && (_trackedQuote != quote))
			{
				if (_trackedQuote != null)
				{
					_trackedQuote.Disposed -= OnQuoteDisposed;
					_trackedQuote.PropertyChanged -= OnQuotePropertyChanged;
				}

				_trackedQuote = quote;

				if ((_trackedQuote != null) && (!_trackedQuote.IsDisposed))
				{
					_trackedQuote.PropertyChanged += OnQuotePropertyChanged;
					_trackedQuote.Disposed += OnQuoteDisposed;
				}
			}
		}

		/// <summary>
		/// Drops both handlers and forgets the quote, so later updates take the no-quote path;
		/// Dispose reuses it.
		/// </summary>
		private void OnQuoteDisposed(BindableQuoteProxy sender)
		{
			_trackedQuote.PropertyChanged -= OnQuotePropertyChanged;
			_trackedQuote.Disposed -= OnQuoteDisposed;
			_trackedQuote = null;
		}

		private void OnTrackedRowDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			TryAddingPropertyNotificationHandler();
			UpdateAllCells();
		}

		private void OnGridForegroundChanged(DataGrid sender, Brush oldValue, Brush newValue)
		{
			UpdateAllCells();
		}

		private void OnQuotePropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			// When the mode is None, every tracked cell loses its explicit colors and no new color
			// is applied.
			if (!IsCellChangeColoringModeActive)
			{
				ClearAllCells();
				return;
			}

			if (e.IsAllPropertiesArgs())
			{
				UpdateAllCells();
				return;
			}

			if (Quote == null)
			{
				return;
			}

			// The changed property name is used directly as the key into the tracked cells, so
			// only cells whose binding path equals the quote member are recolored.
			if (TryGetTickDirection(e.PropertyName, out var fieldInfo))
			{
				var coloringMode = Quote.CellChangeColoringMode;
				if (_trackedCells.TryGetValue(fieldInfo.bindingPropertyName, out var cell))
				{
					TrySetCellChangeColor(coloringMode, fieldInfo.tickDirection, cell);
				}
			}
		}

		/// <summary>
		/// Tries to get the tick direction of the quote member <paramref name="propertyName"/>,
		/// returned together with the binding property name in <paramref name="fieldInfo"/>.
		/// </summary>
		private bool TryGetTickDirection(
			string propertyName, out(string bindingPropertyName, TickDirection tickDirection) fieldInfo)
		{
			// Preset so that callers still get the property name, paired with None, when the
			// lookup fails.
			fieldInfo = (propertyName, TickDirection.None);

			if (_trackedQuote == null)
			{
				return false;
			}

			if (_trackedQuote.TryGetCellTickDirectionMember(propertyName, out var tickDirection))
			{
				fieldInfo = (propertyName, tickDirection);
				return true;
			}

			return false;
		}

		private void UpdateAllCells()
		{
			if (Quote != null)
			{
				var coloringMode = Quote.CellChangeColoringMode;
				foreach (var pair in _trackedCells)
				{
					UpdateCell(pair.Key, pair.Value, coloringMode);
				}
			}
		}

		private void ClearAllCells()
		{
			if (Quote != null)
			{
				foreach (var cell in _trackedCells.Values)
				{
					cell.ClearValue(Control.ForegroundProperty);
					cell.ClearValue(Control.BackgroundProperty);
				}
			}
		}

		private void UpdateCell(string propertyName, DataGridCell cell, CellChangeColoringMode coloringMode)
		{
			// Without a subscribed quote, the cell gets direction None, which only clears colors
			// according to the mode.
			if (_trackedQuote == null)
			{
				TrySetCellChangeColor(coloringMode, TickDirection.None, cell);
				return;
			}

			if (_trackedQuote.TryGetCellTickDirectionMember(propertyName, out var tickDirection))
			{
				TrySetCellChangeColor(coloringMode, tickDirection, cell);
			}
		}

		private DataGridCell GetCell(int idxColumn)
		{
			var presenter = _trackedRow.FindVisualChild<DataGridCellsPresenter>();
			if (presenter == null)
			{
				return null;
			}

			var dataGridCell = (DataGridCell)
				(presenter.ItemContainerGenerator.ContainerFromIndex(idxColumn));

			return dataGridCell;
		}

		private void TrySetCellChangeColor(
			CellChangeColoringMode coloringMode, TickDirection tickDirection, DataGridCell cell)
		{
			// Nothing changes unless the grid's Foreground is a SolidColorBrush, since its color
			// decides the brush set.
			if (!(_dataGrid.Foreground is SolidColorBrush gridForegroundBrush))
			{
				return;
			}

			// A light foreground picks the unprefixed brushes and a dark one the Light brushes;
			// e.g. Background mode, Up, white text clears Foreground and sets UpTickBackground.
			bool isLightTheme = gridForegroundBrush.Color.IsLightColor();
			if (coloringMode != CellChangeColoringMode.Text)
			{
				cell.ClearValue(Control.ForegroundProperty);
			}

			if (coloringMode != CellChangeColoringMode.Background)
			{
				cell.ClearValue(Control.BackgroundProperty);
			}

			// With direction None in Background mode the previous background stays, because it was
			// not cleared above.
			if (coloringMode == CellChangeColoringMode.Background)
			{
				if (tickDirection == TickDirection.Up)
				{
					cell.Background = isLightTheme
						? UpTickBackground
						: LightUpTickBackground;
				}
				else if (tickDirection == TickDirection.Down)
				{
					cell.Background = isLightTheme
						? DownTickBackground
						: LightDownTickBackground;
				}
			}
			else if (coloringMode == CellChangeColoringMode.Text)
			{
				cell.ClearValue(Control.BackgroundProperty);
				if (tickDirection == TickDirection.Up)
				{
					cell.Foreground = isLightTheme
						? UpTickForeground
						: LightUpTickForeground;
				}
				else if (tickDirection == TickDirection.Down)
				{
					cell.Foreground = isLightTheme
						? DownTickForeground
						: LightDownTickForeground;
				}
			}
		}

		private void OnSharedSettingsPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (BindableQuoteSharedSettings
				.CellChangeColoringModePropertyArgs.MatchesWith(e))
			{
				TryRemoveExplicitlySetColors();
			}
		}

		private void TryRemoveExplicitlySetColors()
		{
			var coloringMode = Quote.CellChangeColoringMode;
			foreach (var pair in _trackedCells)
			{
				if (coloringMode != CellChangeColoringMode.Background)
				{
					pair.Value.ClearValue(Control.BackgroundProperty);
				}

				if (coloringMode != CellChangeColoringMode.Text)
				{
					pair.Value.ClearValue(Control.ForegroundProperty);
				}
			}
		}

		/// <summary>
		/// Releases the quote handlers first, then the row and grid handlers, and disposes the
		/// foreground watcher; colors already set on cells stay.
		/// </summary>
		public void Dispose()
		{
			if (_trackedQuote != null)
			{
				OnQuoteDisposed(_trackedQuote);
			}

			_trackedRow.DataContextChanged -= OnTrackedRowDataContextChanged;
			_foregroundProperty.ValueChanged -= OnGridForegroundChanged;
			_foregroundProperty.Dispose();
		}
	}

}
