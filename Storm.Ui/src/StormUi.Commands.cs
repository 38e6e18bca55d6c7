using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Microsoft.Win32;
using Ellevo.Windows.Controls;
using QuadeRex.Diagnostics;
using Storm.DataSource;
using Storm.Layout;
using Storm.Ui.VeldeliaConversion;
using Excel = Microsoft.Office.Interop.Excel;
using WF = System.Windows.Forms;

namespace Storm.Ui
{
	/// <summary>
	/// The commands of the ribbon, and the dialogs and programs they open.
	/// </summary>
	public partial class StormUi
	{
		private const string __notConnectedMessage = "Not connected to the server.";

		private void RunCommand(RibbonItemId id)
		{
			// The insert commands are lambdas: TableUi (its windows are WPF) loads when one runs, not when this method compiles.
			switch (id)
			{
				case RibbonItemId.Button_InsertHistory: Insert((c, l) => TableUi.InsertHistory(c, l)); break;
				case RibbonItemId.Button_InsertChart: Insert((c, l) => TableUi.InsertChart(c, l)); break;
				case RibbonItemId.Button_InsertQuote: Insert((c, l) => TableUi.InsertQuote(c, l)); break;
				case RibbonItemId.Button_InsertMatrix: Insert((c, l) => TableUi.InsertMatrix(c, l)); break;
				case RibbonItemId.Button_InsertMoneyness: Insert((c, l) => TableUi.InsertMoneyness(c, l)); break;
				case RibbonItemId.Button_InsertOptionChain: Insert((c, l) => TableUi.InsertOptions(c, l)); break;
				case RibbonItemId.Button_InsertForwardCurve: Insert((c, l) => TableUi.InsertForwardCurve(c, l)); break;
				case RibbonItemId.Button_InsertCurveSeries: Insert((c, l) => TableUi.InsertCurveSeries(c, l)); break;
				case RibbonItemId.Button_InsertTable: Insert((c, l) => TableUi.InsertTable(c, l)); break;
				case RibbonItemId.Button_InsertCalendars: Insert((c, l) => TableUi.InsertCalendars(c, l)); break;
				case RibbonItemId.Button_InsertSymbolProperties: Insert((c, l) => TableUi.InsertSymbolProperties(c, l)); break;

				case RibbonItemId.Button_RefreshWorkbook: WithConnection(ScheduleWorkbookRefresh); break;
				case RibbonItemId.Button_RefreshSheet: WithConnection(ScheduleActiveWorksheetRefresh); break;
				case RibbonItemId.Button_RefreshTable: WithConnection(ScheduleActiveTableRefresh); break;
				case RibbonItemId.Button_RefreshCurveData: RefreshCurveData(); break;

				case RibbonItemId.Button_UploadSelection: WithConnection(UpdateSelection); break;
				case RibbonItemId.Button_UploadSheet: WithConnection(UpdateActiveWorksheet); break;
				case RibbonItemId.Button_UploadWorkbook: WithConnection(UpdateActiveWorkbook); break;

				case RibbonItemId.Button_DataHubManager: WithConnection(LaunchDataHubManager); break;
				case RibbonItemId.Button_Examples: _ = ShowExamplesAsync(); break;
				case RibbonItemId.Button_ConvertVeldeliaWorkbook: WithConnection(ConvertVeldeliaWorkbook); break;
				case RibbonItemId.Button_DebugProbe: ShowDebugProbe(); break;

				case RibbonItemId.Button_NotConnected: ShowLogin(null); break;
				case RibbonItemId.Button_Logout: _ = LogoutAsync(restart: false, clearCredentials: true); break;
				case RibbonItemId.Button_UpdateAvailable: ShowProductVersions(highlightLatest: true); break;
				case RibbonItemId.Button_ProductVersions: ShowProductVersions(highlightLatest: false); break;
				case RibbonItemId.Button_ContactSupport: OpenUrl(Proprietary?.ContactSupportUrl); break;

				default:
					Trace.TraceInformation($"Ribbon: {id} has no command.");
					break;
			}
		}

		private void Insert(Func<ConnectionSet, Excel.Range, TableInsertionResult> insert)
		{
			WithConnection(connections =>
			{
				var result = insert(connections, _application.ActiveCell);
				if (result.Status == TableInsertionStatus.InvalidLocation)
					ShowInfoDialog(_application, result.Error ?? "A table can't be inserted here.");
				else if (result.Status == TableInsertionStatus.InsertionFailed && result.Error != null)
					ShowInfoDialog(_application, result.Error);
			});
		}

		private void WithConnection(Action<ConnectionSet> command)
		{
			if (!DataSourceManager.Instance.TryGetConnection(out var connections))
			{
				ShowInfoDialog(_application, __notConnectedMessage);
				return;
			}

			command(connections);
		}

		#region Dialogs

		private void ShowDebugProbe()
		{
			this.GetAppOwnedWindow(new DebugProbeWindow()).Show();
		}

		internal void TrySetAppWindowOwner(Window window, bool centerOwner)
		{
			try
			{
				new WindowInteropHelper(window).Owner = new IntPtr(_application.Hwnd);
				if (centerOwner)
					window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
			}
			catch (Exception ex)
			{
				Trace.TraceWarning("Failed to set the owner of a window: " + ex.Message);
			}
		}

		private static void ShowInfoDialog(Excel.Application application, string message)
		{
			WF.MessageBox.Show(new ExcelWindow(application), message, __productName, WF.MessageBoxButtons.OK, WF.MessageBoxIcon.Information);
		}

		internal WF.DialogResult ShowMessageBox(string text, string caption, WF.MessageBoxButtons buttons, WF.MessageBoxIcon icon)
		{
			return WF.MessageBox.Show(new ExcelWindow(_application), text, caption, buttons, icon);
		}

		private static void OpenUrl(string url)
		{
			if (Uri.TryCreate(url, UriKind.Absolute, out _))
				Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();
		}

		private sealed class ExcelWindow : WF.IWin32Window
		{
			public ExcelWindow(Excel.Application application)
			{
				Handle = new IntPtr(application.Hwnd);
			}

			public IntPtr Handle { get; }
		}

		#endregion

		#region Versions and update

		private void ShowProductVersions(bool highlightLatest)
		{
			var releases = _productVersionsService?.Releases;
			if (releases == null || releases.Count == 0)
				return;

			var window = this.GetAppOwnedWindow(new ProductVersionsWindow(releases, StormVersion, IsAdminInstall(), highlightLatest));
			if (window.ShowDialog() == true && window.MsiFilePath != null)
				StartUpdater(window.MsiFilePath);
		}

		/// <summary>
		/// Starts the updater (Storm.Updater.exe beside the add-in) with the uninstaller of the installed release, its
		/// arguments and the downloaded MSI; the updater closes Excel and installs.
		/// </summary>
		private static void StartUpdater(string msiFilePath)
		{
			var (uninstaller, uninstallerArgs) = FindUninstaller();
			var updater = Path.Combine(Path.GetDirectoryName(typeof(StormUi).Assembly.Location), "Storm.Updater.exe");
			var startInfo = new ProcessStartInfo(updater) { UseShellExecute = false };
			startInfo.ArgumentList.Add(uninstaller);
			startInfo.ArgumentList.Add(uninstallerArgs);
			startInfo.ArgumentList.Add(msiFilePath);
			Trace.TraceInformation($"Starting the updater: {updater} \"{uninstaller}\" \"{uninstallerArgs}\" \"{msiFilePath}\"");
			Process.Start(startInfo)?.Dispose();
		}

		/// <summary>The uninstall command that Windows keeps for the installed release (admin install first).</summary>
		private static (string Uninstaller, string Arguments) FindUninstaller()
		{
			const string uninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";
			foreach (var root in new[] { Registry.LocalMachine, Registry.CurrentUser })
			{
				using var key = root?.OpenSubKey(uninstallKey);
				if (key == null)
					continue;

				foreach (var name in key.GetSubKeyNames())
				{
					using var product = key.OpenSubKey(name);
					if (product?.GetValue("DisplayName") as string != __productName || !(product.GetValue("UninstallString") is string command))
						continue;

					command = command.Trim();
					int split = command.StartsWith("\"") ? command.IndexOf('"', 1) + 1 : command.IndexOf(' ');
					return split <= 0 || split >= command.Length
						? (command.Trim('"'), string.Empty)
						: (command.Substring(0, split).Trim('"'), command.Substring(split).Trim());
				}
			}

			return (string.Empty, string.Empty);
		}

		#endregion

		#region Examples, web pages, conversion

		private async Task ShowExamplesAsync()
		{
			if (_examplesUrl == null)
				return;

			var items = await ExamplesDownloader.GetExamplesList(_examplesUrl);
			var examples = items.SelectMany(i => i is ExampleGroup g ? g.Examples.Cast<ExampleTreeItem>() : new[] { i }).OfType<Example>().ToList();
			if (examples.Count == 0)
				return;

			try
			{
				var selected = ShowExamplesWindow(examples);
				if (selected != null)
					await OpenExampleAsync(selected);
			}
			catch (Exception ex)
			{
				_reporter?.QuickReport(ex, true);
			}
		}

		/// <summary>The list window (WPF): a method of its own, so that the list is read where WPF does not load.</summary>
		private Example ShowExamplesWindow(List<Example> examples)
		{
			var window = this.GetAppOwnedWindow(new ExamplesWindow(examples));
			return window.ShowDialog() == true ? window.SelectedExample : null;
		}

		/// <summary>Downloads an example workbook and opens it.</summary>
		private async Task OpenExampleAsync(Example example)
		{
			var path = await ExamplesDownloader.DownloadExample(example, CancellationToken.None);
			if (path != null)
				_application.Workbooks.Open(path);
		}

		private void LaunchDataHubManager(ConnectionSet connections)
		{
			var worker = new LaunchDataHubManagerServiceWorker(connections.MarketConnection);
			if (!SendTransactionWindow.Do(new IntPtr(_application.Hwnd), worker.Send, out CheckStatus status, "Data Hub Manager"))
				return;

			if (status != CheckStatus.OK || worker.IsDataHubEnabled != true)
			{
				ShowInfoDialog(_application, "The data hub is not available.");
				return;
			}

			OpenUrl(worker.AuthToken == null
				? worker.DataHubBaseUrl
				: worker.DataHubBaseUrl + "?authtoken=" + Uri.EscapeDataString(worker.AuthToken));
		}

		private void ConvertVeldeliaWorkbook(ConnectionSet connections)
		{
			GdmManager.Convert(connections, _application.ActiveWorkbook);
		}

		/// <summary>Lists the example workbooks; OK opens the one selected.</summary>
		private sealed class ExamplesWindow : Window
		{
			private readonly ListBox _list;

			public ExamplesWindow(IEnumerable<Example> examples)
			{
				Title = "Examples";
				Width = 400;
				Height = 400;
				_list = new ListBox { ItemsSource = examples.ToList(), DisplayMemberPath = nameof(Example.Description) };
				_list.MouseDoubleClick += (s, e) => Finish();
				var ok = new Button { Content = "Open", IsDefault = true, Width = 80, Margin = new Thickness(4) };
				ok.Click += (s, e) => Finish();
				var cancel = new Button { Content = "Cancel", IsCancel = true, Width = 80, Margin = new Thickness(4) };
				var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
				buttons.Children.Add(ok);
				buttons.Children.Add(cancel);
				var panel = new DockPanel();
				DockPanel.SetDock(buttons, Dock.Bottom);
				panel.Children.Add(buttons);
				panel.Children.Add(_list);
				Content = panel;
			}

			public Example SelectedExample => _list.SelectedItem as Example;

			private void Finish()
			{
				DialogResult = SelectedExample != null;
			}
		}

		#endregion

		#region Upload

		private void UpdateSelectionNew(ConnectionSet connections)
		{
			UpdateTableSelectionNew(connections, (Excel.Range)_application.Selection);
		}

		private void UpdateActiveWorksheetNew(ConnectionSet connections)
		{
			UpdateTablesNew(connections, FindTables((Excel.Worksheet)_application.ActiveSheet));
		}

		private void UpdateActiveWorkbookNew(ConnectionSet connections)
		{
			UpdateTablesNew(connections, ExcelUtilities.WorksheetsEx(_application.ActiveWorkbook).SelectMany(FindTables).ToList());
		}

		private void UpdateSelection()
		{
			UpdateTableSelection((Excel.Range)_application.Selection);
		}

		private void UpdateActiveWorksheet()
		{
			UpdateTables(FindTables((Excel.Worksheet)_application.ActiveSheet));
		}

		private void UpdateActiveWorkbook()
		{
			UpdateTables(ExcelUtilities.WorksheetsEx(_application.ActiveWorkbook).SelectMany(FindTables).ToList());
		}

		/// <summary>The first cells of the tables of a sheet (the cells of their marker formulas).</summary>
		private static List<Excel.Range> FindTables(Excel.Worksheet sheet)
		{
			return sheet.UsedRange.GetNonBlankCells()
				.Where(cell => TableFinder.TryGetFormula(cell, out GvTableFormula _, out string _))
				.ToList();
		}

		/// <summary>The old upload: the data tables among the cells, each uploaded whole.</summary>
		private void UpdateTables(IEnumerable<Excel.Range> tables)
		{
			var packs = tables.Where(cell => TableFinder.TryGetMarker(cell, out _))
				.Select(cell => ReadTableUpdates(cell, null))
				.ToList();

			ShowSymbolDataUpdates(packs);
		}

		private void UpdateTable(Excel.Range table, bool isExample)
		{
			var firstCell = ExcelUtilities.FirstCell(table);
			if (!TableFinder.TryGetMarker(firstCell, out _))
			{
				ShowInfoDialog(_application, __invalidSelectionErrorMessage);
				return;
			}

			ShowSymbolDataUpdates(new[] { ReadTableUpdates(firstCell, null) });
		}

		private void UpdateRange(Excel.Range range, MarkerData marker)
		{
			ShowSymbolDataUpdates(new[] { ReadTableUpdates(ExcelUtilities.FirstCell(range), range) });
		}

		/// <summary>
		/// Finds the data table around a selection: the nearest marker up and to the left whose table holds the selection.
		/// </summary>
		private bool TryGetSurroundingTable(Excel.Range range, out Excel.Range tableRange)
		{
			var rangeCells = (ExcelUtilities.FirstCell(range), ExcelUtilities.LastCell(range), 0);
			var sheet = range.Worksheet;
			for (int row = rangeCells.Item1.Row; row >= 1; row--)
			{
				for (int column = rangeCells.Item1.Column; column >= 1; column--)
				{
					Excel.Range cell = sheet.Cells[row, column];
					if (TryCellWithMarker(cell, ref rangeCells))
					{
						tableRange = cell;
						return true;
					}
				}
			}

			tableRange = null;
			return false;
		}

		/// <summary>
		/// Reads the typed-over values of a data table: a value cell that no longer holds its GvTableIndex formula is an
		/// edit of that column's symbol and field at that row's key. Only the cells of <paramref name="within"/> when given.
		/// </summary>
		private static TableUpdatePack ReadTableUpdates(Excel.Range markerCell, Excel.Range within)
		{
			TableFinder.TryGetMarker(markerCell, out var marker);
			bool vertical = marker.QuotesDirection == QuotesDirection.Vertical;
			Excel.Range At(int key, int column) => vertical ? markerCell.Offset[2 + key, 1 + column] : markerCell.Offset[1 + column, 2 + key];
			Excel.Range KeyAt(int key) => vertical ? markerCell.Offset[2 + key, 0] : markerCell.Offset[0, 2 + key];
			Excel.Range FieldAt(int column) => vertical ? markerCell.Offset[1, 1 + column] : markerCell.Offset[1 + column, 1];

			DateTime? onDate = DateTime.TryParseExact(marker.OnDate, "MM-dd-yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
				? date
				: (DateTime?)null;

			var updates = new List<SymbolDataUpdate>();
			for (int column = 0; column < marker.NumberOfColumns; column++)
			{
				string symbol = null;
				var entries = new List<SymbolDataEntry>();
				for (int key = 0; key < marker.NumberOfRows; key++)
				{
					var cell = At(key, column);
					if (cell.HasFormula)
					{
						symbol ??= ExcelUtilities.GetParamsFromFormula("GvTableIndex", cell.Formula)?.FirstOrDefault()?.Trim('"');
						continue;
					}

					if (within == null || cell.Application.Intersect(cell, within) != null)
						entries.Add(new SymbolDataEntry(Convert.ToString(KeyAt(key).Value2, CultureInfo.InvariantCulture), cell.Value2));
				}

				if (entries.Count == 0)
					continue;

				var update = symbol == null
					? new SymbolDataUpdate(Convert.ToString(FieldAt(column).Value2), onDate, UpdateStatus.Uneditable, "The column's symbol is not known: no formula is left in it.")
					: new SymbolDataUpdate(symbol, onDate, UpdateStatus.Ready);
				update.Data = entries;
				updates.Add(update);
			}

			return new TableUpdatePack(markerCell, updates);
		}

		private void ShowSymbolDataUpdates(IReadOnlyCollection<TableUpdatePack> packs)
		{
			if (packs.Count == 0)
			{
				ShowInfoDialog(_application, __invalidSelectionErrorMessage);
				return;
			}

			this.GetAppOwnedWindow(new SymbolDataUpdatesDisplay(packs)).ShowDialog();

			foreach (var pack in packs.Where(p => p.Updates.Any(u => u.Status == UpdateStatus.Success)))
				ExcelMacros.ScheduleAfterUpdateRefresh(pack.Table);
		}

		#endregion
	}
}
