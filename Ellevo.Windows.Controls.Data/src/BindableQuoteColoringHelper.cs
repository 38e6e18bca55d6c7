/*
 * Exposes an attached flag for DataGridCell. When the flag is set to true, the helper finds the
 * cell's enclosing grid and row and gives each row one RowChangeTracker, held in a private
 * attached property. The first cell to be flagged creates the tracker, and later cells in the same
 * row are added to it. Replacing a row's tracker disposes the old one.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using QuadeRex;
using Ellevo.Presentation;

namespace Ellevo.Windows.Controls.Data
{
	public static class BindableQuoteColoringHelper
	{
		public static readonly DependencyProperty CellChangeColoringActiveProperty =
			DependencyProperty.RegisterAttached(
				"CellChangeColoringActive",
				typeof(bool),
				typeof(BindableQuoteColoringHelper),
				new PropertyMetadata(OnCellChangeColoringActiveSet));

		[SuppressMessage("ReSharper", "UnusedMember.Local", Justification = "Reachable via CellChangeColoringHelper.IsTrackingEnabled")]
		private static readonly DependencyProperty RowChangeTrackerProperty =
			DependencyProperty.RegisterAttached(
				"RowChangeTracker",
				typeof(RowChangeTracker),
				typeof(BindableQuoteColoringHelper),

				// ReSharper disable once PossibleNullReferenceException
				new FrameworkPropertyMetadata(OnRowChangeTrackerChanged));

		private static void OnCellChangeColoringActiveSet(
			DependencyObject target, DependencyPropertyChangedEventArgs e)
		{
			// The cell type is checked before the value, so setting the flag on anything but a
			// DataGridCell throws even when the value is false.
			var cell = VerifyDataGridCell(target);
			// Setting false does nothing: an existing tracker and any colors it applied stay in
			// place.
			if (!(bool)e.NewValue)
			{
				return;
			}

			var grid = cell.FindVisualParent<DataGrid>();
			if (grid == null)
			{
				return;
			}

			var row = cell.FindVisualParent<DataGridRow>(Int32.MaxValue, grid);
			if (row == null)
			{
				return;
			}

			// One tracker per row: the first flagged cell creates it and later cells only register
			// with it.
			var tracker = row.GetValue(RowChangeTrackerProperty) as RowChangeTracker;
			if (tracker == null)
			{
				tracker = new RowChangeTracker(grid, row, cell);
				row.SetValue(RowChangeTrackerProperty, tracker);
			}
			else
			{
				tracker.TrackCell(cell);
			}
		}

		/// <summary>
		/// Runs when the row's tracker is replaced or cleared; disposing the old one releases its
		/// row, grid and quote subscriptions.
		/// </summary>
		private static void OnRowChangeTrackerChanged(
			DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			if (e.OldValue is RowChangeTracker oldTracker)
			{
				oldTracker.Dispose();
			}
		}

		private static DataGridCell VerifyDataGridCell(DependencyObject target)
		{
			if (target is DataGridCell cell)
			{
				return cell;
			}

			throw new ArgumentException("BindableQuoteColoringHelper." +
				CellChangeColoringActiveProperty.Name +
				" can be set only on a DataGridCell");
		}
	}
}
