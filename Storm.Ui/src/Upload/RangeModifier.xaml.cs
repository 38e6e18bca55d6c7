/*
 * A dialog grows or shrinks an Excel range one row or column at a time, or takes a new one picked
 * through Excel's input box, within configurable minimum and maximum row and column counts. Arrow
 * keys run four routed commands. Their can-execute handlers check the bounds, and their executed
 * handlers call AddRows or AddColumns. Each new SelectedRange value is selected in Excel by the
 * change callback, and the active window scrolls so the range's last row or column stays in view.
 * Return or OK sets a true dialog result; Escape or Cancel only closes.
 */
using System;
using System.Windows;
using System.Windows.Input;
using Microsoft.Office.Interop.Excel;
using Ellevo.Presentation;
using Window = Microsoft.Office.Interop.Excel.Window;

namespace Storm.Ui.Upload
{
	public partial class RangeModifier
	{
		/// <summary>
		/// OnKeyDown maps the arrow keys to these commands; the CanResize handlers below hold their
		/// bound checks and actions.
		/// </summary>
		public static RoutedCommand ResizeLeftCommand { get; } = new RoutedCommand("Resize Left", typeof(RangeModifier));
		public static RoutedCommand ResizeRightCommand { get; } = new RoutedCommand("Resize Right", typeof(RangeModifier));
		public static RoutedCommand ResizeUpCommand { get; } = new RoutedCommand("Resize Up", typeof(RangeModifier));
		public static RoutedCommand ResizeDownCommand { get; } = new RoutedCommand("Resize Down", typeof(RangeModifier));

		static RangeModifier()
		{
			// The minimums default to 1 and the maximums to int.MaxValue, so by default only
			// shrinking below one row or one column is refused.
			new PropertyHelper<RangeModifier>()
				.Register<Range>(ref SelectedRangeProperty, "SelectedRange", new FrameworkPropertyMetadata(OnSelectedRangeChanged))
				.Register(ref MinRowsCountProperty, "MinRowsCount", 1)
				.Register(ref MinColumnsCountProperty, "MinColumnsCount", 1)
				.Register(ref MaxRowsCountProperty, "MaxRowsCount", int.MaxValue)
				.Register(ref MaxColumnsCountProperty, "MaxColumnsCount", int.MaxValue);
		}

		public RangeModifier()
		{
			// OnLoaded removes itself, so its scroll adjustment happens only on the first load.
			Loaded += OnLoaded;

			InitializeComponent();
		}

		public static readonly DependencyProperty SelectedRangeProperty;
		public Range SelectedRange { get => (Range)GetValue(SelectedRangeProperty); set => SetValue(SelectedRangeProperty, value); }

		public static readonly DependencyProperty MinRowsCountProperty;
		public int MinRowsCount { get => (int)GetValue(MinRowsCountProperty); set => SetValue(MinRowsCountProperty, value); }

		public static readonly DependencyProperty MinColumnsCountProperty;
		public int MinColumnsCount { get => (int)GetValue(MinColumnsCountProperty); set => SetValue(MinColumnsCountProperty, value); }

		public static readonly DependencyProperty MaxRowsCountProperty;
		public int MaxRowsCount { get => (int)GetValue(MaxRowsCountProperty); set => SetValue(MaxRowsCountProperty, value); }

		public static readonly DependencyProperty MaxColumnsCountProperty;
		public int MaxColumnsCount { get => (int)GetValue(MaxColumnsCountProperty); set => SetValue(MaxColumnsCountProperty, value); }

		private static void ShowErrorIf(bool condition, string msg)
		{
			if (condition)
			{
				ShowError(msg);
			}
		}

		/// <summary>
		/// Every error here is shown as an OK-only message box with an error icon.
		/// </summary>
		private static void ShowError(string msg)
		{
			StormUi.Instance.ShowMessageBox(
				msg,
				"TorriRix ExcelTools",
				System.Windows.Forms.MessageBoxButtons.OK,
				System.Windows.Forms.MessageBoxIcon.Error);
		}

		private void OnLoaded(object sender, RoutedEventArgs e)
		{
			Loaded -= OnLoaded;
			// With no range there is nothing to scroll into view.
			if (SelectedRange == null)
			{
				return;
			}
			Window window = SelectedRange.Worksheet.Application.ActiveWindow;
			int selectedPosition = ((Range)SelectedRange.Rows[SelectedRange.Rows.Count]).Row;
			int visibleCount = window.VisibleRange.Rows.Count;
			// Scrolls down just far enough to show the last row. Example: last row 60, ScrollRow
			// 10 and 30 visible rows give 60-10-30=20, so ScrollRow becomes 30; zero or less
			// leaves the window alone.
			int visibilityRemaining = selectedPosition - window.ScrollRow - visibleCount;
			if (visibilityRemaining > 0) {
				window.ScrollRow += visibilityRemaining;
			}
		}

		protected override void OnKeyDown(KeyEventArgs e)
		{
			switch (e.Key)
			{
			case Key.Return:
				Confirm();
				break;
			case Key.Escape:
				Close();
				break;
			case Key.Up:
				CheckAndExecute(ResizeUpCommand);
				break;
			case Key.Down:
				CheckAndExecute(ResizeDownCommand);
				break;
			case Key.Left:
				CheckAndExecute(ResizeLeftCommand);
				break;
			case Key.Right:
				CheckAndExecute(ResizeRightCommand);
				break;
			default:
				base.OnKeyDown(e);
				break;
			}
		}

		private void CheckAndExecute(RoutedCommand command)
		{
			// Keys are ignored whenever the bounds handler disallows the step.
			if (command.CanExecute(null, this))
			{
				command.Execute(null, this);
			}
		}

		private void Confirm()
		{
			// Setting DialogResult before closing is what lets the ShowDialog caller see a
			// confirmed result.
			DialogResult = true;
			Close();
		}

		private void AddRows(int rows)
		{
			int rowsCount = SelectedRange.Rows.Count + rows;
			// Only the minimum is checked here; the maximum is enforced by CanResizeDown before
			// this runs.
			if (rowsCount >= MinRowsCount)
			{
				// Resize keeps the top-left cell and changes only the row count.
				SelectedRange = SelectedRange.Resize[rowsCount];
				Window window = SelectedRange.Worksheet.Application.ActiveWindow;
				// Places the last row at about 80% of the visible height, never above row 1.
				// Example: last row 50 with 30 visible rows gives 50-24=26.
				window.ScrollRow = Math.Max(((Range)SelectedRange.Rows[SelectedRange.Rows.Count]).Row - (int)(0.8 * window.VisibleRange.Rows.Count), 1);
			}
		}

		private void AddColumns(int columns)
		{
			int columnsCount = SelectedRange.Columns.Count + columns;
			if (columnsCount >= MinColumnsCount)
			{
				// Type.Missing keeps the row count and changes only the column count.
				SelectedRange = SelectedRange.Resize[Type.Missing, columnsCount];
				Window window = SelectedRange.Worksheet.Application.ActiveWindow;
				window.ScrollColumn = Math.Max(((Range)SelectedRange.Columns[SelectedRange.Columns.Count]).Column - (int)(0.8 * window.VisibleRange.Columns.Count), 1);
			}
		}

		/// <summary>
		/// A null SelectedRange makes the lifted comparison false, so no resize command can run
		/// without a range.
		/// </summary>
		private void CanResizeUp(object sender, CanExecuteRoutedEventArgs e)
			=> e.CanExecute = SelectedRange?.Rows.Count > MinRowsCount;

		private void CanResizeUpExecuted(object sender, ExecutedRoutedEventArgs e)
			=> AddRows(-1);

		private void CanResizeDown(object sender, CanExecuteRoutedEventArgs e)
			=> e.CanExecute = SelectedRange?.Rows.Count < MaxRowsCount;

		private void CanResizeDownExecuted(object sender, ExecutedRoutedEventArgs e)
			=> AddRows(1);

		private void CanResizeLeft(object sender, CanExecuteRoutedEventArgs e)
			=> e.CanExecute = SelectedRange?.Columns.Count > MinColumnsCount;

		private void OnOkClicked(object sender, RoutedEventArgs e)
			=> Confirm();

		private void OnManualSelectionClick(object sender, RoutedEventArgs e)
		{
			// The dialog is hidden so the user can select cells in Excel; the finally block shows
			// it again on every exit path.
			System.Windows.Window wnd = GetWindow(this);
			wnd.Hide();
			try
			{
				Range oldSelection = SelectedRange;
				SelectedRange?.Select();
				// Type 8 makes Excel's InputBox return a range reference; a cancelled box returns
				// a non-Range value, and the selection is kept.
				if (!(StormUi.Instance.Application.InputBox("Please select your table range",
					Type.Missing, Type.Missing, Type.Missing, Type.Missing,
					Type.Missing, Type.Missing, 8) is Range newRange)) return;

				if (oldSelection != null && oldSelection.Worksheet != newRange.Worksheet)
				{
					ShowError("You cannot pick range from a different sheet.");
					return;
				}

				int columns = newRange.Columns.Count;
				int rows = newRange.Rows.Count;
				// Both dimensions must lie within the inclusive min and max bounds.
				if (columns > MaxColumnsCount || columns < MinColumnsCount ||
				    rows > MaxRowsCount || rows < MinRowsCount)
				{
					ShowError("Range goes beyound the allowed scope.");
					return;
				}

				// The first cell must match the old one, so a manual pick may change the size but
				// not the anchor.
				if (oldSelection != null && ExcelUtilities.FirstCell(oldSelection)[true, true] != ExcelUtilities.FirstCell(newRange)[true, true])
				{
					ShowError("Range goes beyound the allowed scope.");
					return;
				}

				SelectedRange = newRange;
			}
			finally
			{
				wnd.ShowDialog();
			}
		}

		private void OnCancelClicked(object sender, RoutedEventArgs e)
			=> Close();

		private void CanResizeLeftExecuted(object sender, ExecutedRoutedEventArgs e)
			=> AddColumns(-1);

		private void CanResizeRight(object sender, CanExecuteRoutedEventArgs e)
			=> e.CanExecute = SelectedRange?.Columns.Count < MaxColumnsCount;

		private void CanResizeRightExecuted(object sender, ExecutedRoutedEventArgs e)
			=> AddColumns(1);

		private static void OnSelectedRangeChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
		{
			// The parent sheet is selected before the range because Excel cannot select a range on
			// an inactive sheet; a null value selects nothing.
			if (args.NewValue is Range range)
			{
				((Worksheet)range.Parent).Select();
				range.Select();
			}
		}
	}
}
