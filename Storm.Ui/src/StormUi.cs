/*
 * Covers the add-in's session, refresh, ribbon-option and upload handling for Excel. Logout either
 * resets state in-process or marks workbooks saved and hands a restart to a helper process. Manual
 * refreshes set _manualRefreshStarted and invalidate ribbon controls, then pass a RefreshGroup
 * whose callback builds per-sheet reports and clears that state. Ribbon getters and setters store
 * options in the registry and keep legacy command-bar buttons and the sheet-change subscription in
 * step. The upload flow keeps one _uploadWindow at a time, and after successful uploads it
 * rewrites each table's star formula so its stored size matches the grown table.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Windows.Input;
using Microsoft.Win32;

using Excel = Microsoft.Office.Interop.Excel;
using Extensibility;
using Microsoft.Office.Core;

using QuadeRex;
using QuadeRex.Collections;
using QuadeRex.Diagnostics;
using QuadeRex.Functional;
using Ellevo.Data;
using Ellevo.Presentation;
using Ellevo.Windows.Controls;
using Ellevo.Windows.Controls.Data;

using Storm.DataSource;
using Storm.Layout;
using Storm.Rtd;
using Storm.Ui.Upload;

using WF = System.Windows.Forms;
using Value = System.Single;

namespace Storm.Ui
{
	[Guid("D7494F01-109E-4DB9-964D-C9CFF1A8F20F"), ComVisible(true)]
	public partial class StormUi : IDTExtensibility2, IRibbonExtensibility
	{
		/// <summary>
		/// Deletes stored credentials first when asked, whichever branch runs. The restart branch
		/// suppresses alerts, marks every workbook saved, logs out an SSO session, then starts the
		/// helper with the process id and two quoted paths. Without restart it falls through to the
		/// in-process logout overload.
		/// </summary>
		private async Task LogoutAsync(bool restart, bool clearCredentials)
		{
			var app = _application;

			if (clearCredentials)
			{
				SessionData.DeleteSessionDataFromUserFolder();
			}

			if (restart)
			{
				try
				{
					// Setting DisplayAlerts can throw, and the empty catch lets the restart go on
					// regardless.
					app.DisplayAlerts = false;
				}
				catch { }

				// Marking each workbook as saved means closing Excel for the restart raises no
				// save prompt.
				ExcelUtilities.GetWorkbooks(app).Iter(wb => wb.Saved = true);

				if (DataSourceManager.Instance.UseSSO)
				{
					await DataSourceManager.Instance.Logout(clearCache: true);
					Trace.TraceInformation("Logged out.");
				}

				// A null path interpolates as an empty string, so with credentials kept and
				// process 1234 the argument reads /RESTART 1234 "" "<workbook path>".
				var credentialsPath = clearCredentials ? SessionData.UserFilePath : null;
				var originalWbPath = app.ActiveWorkbook?.FullName;

				string helperArgument = $"/RESTART {Process.GetCurrentProcess().Id} \"{credentialsPath}\" \"{originalWbPath}\"";

				// A failed helper launch is only traced; the method still completes normally.
				bool helperRunOk = ETHelper.Start(helperArgument);

				if (helperRunOk)
					Trace.TraceInformation("Helper started successfully.");
				else
					Trace.TraceError("Failed to run helper with args = " + helperArgument);
			}
			else
			{
				await LogoutAsync();
			}
		}

		/// <summary>
		/// Logs out without restarting Excel: table formulas are ignored, caches are cleared, RTD
		/// and the data source log out, then OnConnectionCreated is subscribed so a later
		/// connection is noticed, and RTD is told the source changed.
		/// </summary>
		private async Task LogoutAsync()
		{
			ExcelMacros.IgnoreTableFormulas = true;
			_loggedOutWithoutRestart = true;

			InvalidateAppCaches();

			// Reads Instance only to evaluate its getter before RTD.Logout runs.
			_ = DataSourceManager.Instance;
			RTD.Logout();

			await DataSourceManager.Instance.Logout(clearCache: true);
			DataSourceManager.Instance.ConnectionCreated += OnConnectionCreated;
			RTD.OnDataSourceChanged();
		}

		/// <summary>
		/// The report dialog is modal, so _manualRefreshStarted stays true until the user closes
		/// it; the two invalidations make the ribbon re-query the in-progress and refresh controls.
		/// </summary>
		private void OnManualRefreshFinished(IEnumerable<SheetRefreshReports> sheetRefreshReports, DateTime timestamp)
		{
			if (GetShowRefreshMessage())
				Instance.GetAppOwnedWindow(new RefreshReportWindow(sheetRefreshReports, timestamp)).ShowDialog();

			_manualRefreshStarted = false;
			_ribbon.InvalidateControl(RibbonItemId.Button_RefreshInProgress);
			_ribbon.InvalidateControl(RibbonItemId.SplitButton_Refresh);
		}

		/// <summary>
		/// Counterpart of OnManualRefreshFinished: it sets the flag and invalidates the same two
		/// controls before a refresh is scheduled.
		/// </summary>
		private void ManualRefreshRequested()
		{
			_manualRefreshStarted = true;
			_ribbon.InvalidateControl(RibbonItemId.Button_RefreshInProgress);
			_ribbon.InvalidateControl(RibbonItemId.SplitButton_Refresh);
		}

		/// <summary>
		/// Passed as the completion callback of every RefreshGroup created in this class; it turns
		/// the group's table reports into ordered per-sheet reports.
		/// </summary>
		private void OnRefreshGroupFinished(RefreshGroup group)
		{
			IEnumerable<SheetRefreshReports> GetSheetRefreshReports(Excel.Application app, IEnumerable<TableRefreshReport> refreshInfos)
			{
				// Sheet names in workbook order, used below to order the per-sheet reports.
				var worksheets = ExcelUtilities.WorksheetsEx(app.ActiveWorkbook).Select(ws => ws.Name).ToList();
				var resultsBySheet = new Dictionary<string, List<TableRefreshReport>>();

				// Buckets reports by the name of the sheet holding each table cell.
				foreach (var tableRefreshInfo in refreshInfos)
				{
					var sheetName = tableRefreshInfo.TableCell.Worksheet.Name;

					if (!resultsBySheet.TryGetValue(sheetName, out var sheetResult))
					{
						sheetResult = new List<TableRefreshReport>();
						resultsBySheet.Add(sheetName, sheetResult);
					}

					sheetResult.Add(tableRefreshInfo);
				}

				foreach (var kvp in resultsBySheet)
				{
					// Within a sheet, reports are ordered by row and then by column, so tables at
					// B5, A5 and A2 end up as A2, A5, B5.
					kvp.Value.Sort(ReportComparison);
				}

				var sheetRefreshReportList = resultsBySheet.Select(r => new SheetRefreshReports(r.Key, r.Value)).ToList();
				sheetRefreshReportList.TrimExcess();

				// Sheets follow their position in the active workbook; a name not found there has
				// index -1 and sorts first.
				sheetRefreshReportList.Sort((m, b) => worksheets.IndexOf(m.Name).CompareTo((worksheets.IndexOf(b.Name))));
				return sheetRefreshReportList;
			}

			int ReportComparison(TableRefreshReport o, TableRefreshReport b)
			{
				var oTable = o.TableCell;
				var bTable = b.TableCell;

				var rowComp = oTable.Row.CompareTo(bTable.Row);
				if (rowComp != 0)
					return rowComp;

				return oTable.Column.CompareTo(bTable.Column);
			}

			// The active workbook is read when the group finishes, not when the refresh was
			// scheduled.
			var sheetReports = GetSheetRefreshReports(this._application, group.RefreshReports);
			OnManualRefreshFinished(sheetReports, group.StartTimeUtc);
		}

		/// <summary>
		/// Only the left Ctrl, Alt and Shift keys are checked. Ctrl+Alt force-refreshes the active
		/// cell's table and returns before ManualRefreshRequested, so no in-progress state is
		/// shown; Ctrl+Alt+Shift forces a full refresh; otherwise static data is refreshed.
		/// </summary>
		private void ScheduleWorkbookRefresh(ConnectionSet connectionSet)
		{
			Excel.Workbook wb = this._application.ActiveWorkbook;
			RefreshType refreshType = RefreshType.RefreshStaticData;

			RTD.RefreshCallTimestamp = DateTime.UtcNow.Ticks; // Pass this value to RTD to check if we should override the stored session id.

			var activeCell = this._application.ActiveCell;

			if (Keyboard.IsKeyDown(Key.LeftCtrl) && Keyboard.IsKeyDown(Key.LeftAlt))
			{
				if (!Keyboard.IsKeyDown(Key.LeftShift))
				{
					// Ctr && Alt pressed but not Shift: Force refresh single table.
					ExcelMacros.ScheduleForceRefreshTable(activeCell);
					return;
				}

				// Ctrl && Alt && Shift pressed: Complete workbook refresh.
				refreshType = RefreshType.ForceFullRefresh;
			}

			// The in-progress state is set before scheduling so the group's callback is what
			// clears it.
			ManualRefreshRequested();
			var refreshGroup = new RefreshGroup(OnRefreshGroupFinished);
			ExcelMacros.ScheduleRefreshWorkbook(this._application, wb.Name, refreshType, refreshGroup);
			ExcelMacros.RefreshRTD(wb);
		}
		
		/// <summary>
		/// Same pattern as the workbook refresh but limited to the active sheet, with no
		/// modifier-key handling; the refresh-message flag is passed on.
		/// </summary>
		private void ScheduleActiveWorksheetRefresh(ConnectionSet connectionSet)
		{
			ManualRefreshRequested();
			Excel.Workbook wb = this._application.ActiveWorkbook;
			RTD.RefreshCallTimestamp = DateTime.UtcNow.Ticks; // Pass this value to RTD to check if we should override the stored session id.
			
			var refreshGroup = new RefreshGroup(OnRefreshGroupFinished);
			
			Excel.Worksheet ws = wb.ActiveSheet;
			ExcelMacros.ScheduleStaticDataRefreshSheet(this._application, wb.Name, ws.Name, GetShowRefreshMessage(), refreshGroup);
			ExcelMacros.RefreshRTD(ws);
		}

		/// <summary>
		/// The active cell is added to the group before scheduling, so the group's reports cover
		/// that table.
		/// </summary>
		private void ScheduleActiveTableRefresh(ConnectionSet connectionSet)
		{
			var cell = this._application.ActiveCell;

			ManualRefreshRequested();
			var refreshGroup = new RefreshGroup(OnRefreshGroupFinished);
			refreshGroup.AddTableToRefresh(cell);
			
			ExcelMacros.ScheduleRefreshStaticTable(cell, GetShowRefreshMessage(), refreshGroup);
			ExcelMacros.RefreshRTD(cell);
		}
		
		/// <summary>
		/// Locks RTD.Instances for the whole loop; each instance refreshes inside its own
		/// CalculationDisabler scope, which is disposed before the next instance starts.
		/// </summary>
		private void RefreshCurveData()
		{
			lock (RTD.Instances)
			{
				foreach (RTD rtd in RTD.Instances)
				{
					using (new CalculationDisabler(_application, false, "RefreshCurveData"))
					{
						rtd.RefreshCurveData();
					}
				}
			}
		}
		
		/// <summary>
		/// A missing registry value means show, an int means show when nonzero, and any other type
		/// means hide; the button is also hidden whenever _examplesUrl is null.
		/// </summary>
		private bool GetShowExampleButton()
		{
			object raw = RegistryUtils.ReadRaw("ShowExampleButton");

			bool userWantsToShow = raw != null ?
				(raw is int ? (int)raw != 0 : false) :
				true;

			return userWantsToShow && _examplesUrl != null;
		}

		/// <summary>
		/// Invalidates the whole ribbon and also updates the legacy command-bar button when one
		/// exists.
		/// </summary>
		private void SetShowExampleButton(bool show)
		{
			RegistryUtils.WriteBool("ShowExampleButton", show);
			_ribbon?.Invalidate();
			if (this._examplesButton != null)
				this._examplesButton.Visible = show;
		}

		/// <summary>
		/// Auto-commit defaults to on when the registry value is absent.
		/// </summary>
		private bool IsAutoCommit()
		{
			return RegistryUtils.ReadBoolWithDefault("AutoCommit", defaultVal: true);
		}

		/// <summary>
		/// The sheet-change handler is attached only when auto-commit and editable quote options
		/// are both on; SetShowEditableQuoteOptions applies the same rule from the other side.
		/// </summary>
		private void SetAutoCommit(bool isAuto)
		{
			if (isAuto && GetShowEditableQuoteOptions())
			{
				this._events.SheetChangeEvent += _sheetChangeDelegate;
			}
			else
			{
				this._events.SheetChangeEvent -= _sheetChangeDelegate;
			}
			
			RegistryUtils.WriteBool("AutoCommit", isAuto);
			_ribbon?.Invalidate();

			if (_autoCommitButton != null)
				this._autoCommitButton.State = isAuto ? MsoButtonState.msoButtonDown : MsoButtonState.msoButtonUp;
		}

		/// <summary>
		/// Stores the warnings flag and mirrors it on the legacy toggle button's pressed state.
		/// </summary>
		private void SetShowWarnings(bool isWarning)
		{
			RegistryUtils.WriteBool("ShowWarnings", isWarning);
			_ribbon?.Invalidate();

			if (_showWarningsButton != null)
				this._showWarningsButton.State = isWarning ? MsoButtonState.msoButtonDown : MsoButtonState.msoButtonUp;
		}

		/// <summary>
		/// Reports not connected when there is no connection or its StatusFacet says AllOk is
		/// false; a missing facet compares null with false and so counts as connected.
		/// </summary>
		private bool GetShowNotConnected()
		{
			return !DataSourceManager.Instance.TryGetConnection(out var connection) || connection.AsFacet<StatusFacet>()?.AllOk == false;
		}
		
		/// <summary>
		/// A null service yields null, which is not true, so no update is shown.
		/// </summary>
		private bool GetShowUpdateAvailable()
		{
			return _productVersionsService?.TryGetLatestReleaseAfter(StormVersion, out var _) == true;
		}

		private string LoggedInName
		{
			get { return _loggedInName; }
			// username given to Application.UserName could be in Domain\user form
			// and we need to extract the 'user' from it
			set
			{
				// "ab/user@host" becomes "ab/user" and "user@host" becomes "user"; input with
				// three or more slash-separated parts leaves the stored name unchanged.
				var splits = value.Split('/');
				if (splits.Length == 1)
				{
					_loggedInName = splits[0].Split('@')[0];
				}
				else if (splits.Length == 2)
				{
					_loggedInName = splits[0].Split('@')[0] + "/" + splits[1].Split('@')[0];
				}
			}
		}

		private string ImpersonatedName { get; set; }
		private bool ImpersonationAllowed { get; set; }
		private bool Impersonated { get; set; }

		private bool QuoteUploadEnabled { get; set; }
		/// <summary>
		/// The upload-prices control follows the editable quote options setting.
		/// </summary>
		private bool GetShowUploadPrices()
		{
			return GetShowEditableQuoteOptions();
		}

		private bool GetShowMarketScriptBlock()
		{
			return RegistryUtils.ReadBoolWithDefault(ShowMarketScriptBlockKey, true);
		}

		private bool GetShowContactSupport()
		{
			// Shown only when the support URL parses as absolute; a null Proprietary or URL gives
			// false.
			return Uri.TryCreate(this.Proprietary?.ContactSupportUrl, UriKind.Absolute, out var _);
		}

		private void SetShowMarketScriptBlock(bool show)
		{
			RegistryUtils.WriteBool(ShowMarketScriptBlockKey, show);
			_ribbon?.Invalidate();
		}

		/// <summary>
		/// The show argument only reaches the legacy button; the ribbon re-queries its own getter
		/// after invalidation.
		/// </summary>
		private void SetShowNotConnectedButton(bool show)
		{
			_ribbon?.Invalidate();
			if (this._notConnectedButton != null)
				this._notConnectedButton.Visible = show;
		}
		
		private bool GetShowEditableQuoteOptions()
		{
			// Requires both the QuoteUploadEnabled property and the registry opt-in.
			return this.QuoteUploadEnabled && RegistryUtils.ReadBool("ShowEditableQuoteOptions");
		}

		/// <summary>
		/// Mirrors SetAutoCommit for the sheet-change subscription and toggles the visibility of
		/// the three legacy quote-editing buttons.
		/// </summary>
		private void SetShowEditableQuoteOptions(bool show)
		{
			if (show && this.IsAutoCommit())
				this._events.SheetChangeEvent += _sheetChangeDelegate;
			else
				this._events.SheetChangeEvent -= _sheetChangeDelegate;

			RegistryUtils.WriteBool("ShowEditableQuoteOptions", show);
			_ribbon?.Invalidate();

			if (_commitChangesButton != null)
				this._commitChangesButton.Visible = show;

			if (_autoCommitButton != null)
				this._autoCommitButton.Visible = show;

			if (_showWarningsButton != null)
				this._showWarningsButton.Visible = show;
		}

		/// <summary>
		/// Reads the machine-wide registry; only an int value of 1 counts, while a missing key,
		/// missing value or other type returns false.
		/// </summary>
		internal static bool IsAdminInstall()
		{
			using (var key = Registry.LocalMachine.OpenSubKey(@"Software\" + MvEnvironment.RegistryRootKey + @"\ExcelTools"))
				return key?.GetValue(@"AdminInstall") is int i ? i == 1 : false;
		}

		private bool GetShowRefreshMessage()
		{
			return RegistryUtils.ReadBool(@"ShowRefreshMessage");
		}

		private void SetShowRefreshMessage(bool show)
		{
			RegistryUtils.WriteBool(@"ShowRefreshMessage", show);
		}

		private bool GetShowNewReleaseNotification()
		{
			// Notifications count as on for any behaviour other than Disabled.
			return UpgradeUtil.LoadLocalSettings().NotificationBehaviour != UpgradeNotificationBehaviour.Disabled;
		}

		/// <summary>
		/// Settings are saved and telemetry traced only on a real transition; enabling from
		/// Disabled picks RemindMeLater. The clone taken first gives the telemetry event its before
		/// state.
		/// </summary>
		private void SetShowNewReleaseNotification(DateTime windowOpenedUtc, bool showReleaseNotifications)
		{
			UpgradeSettings settings = UpgradeUtil.LoadLocalSettings();
			var previousSettings = settings.Clone();

			if (showReleaseNotifications)
			{
				if (settings.NotificationBehaviour == UpgradeNotificationBehaviour.Disabled)
				{
					settings.NotificationBehaviour = UpgradeNotificationBehaviour.RemindMeLater;
					UpgradeUtil.SaveLocally(settings);
					DataSourceManager.Instance.TelemetryLogger.Trace(UpgradeTelemetryEvent.UpgradePreferencesChanged(windowOpenedUtc, previousSettings, settings));
				}
			}
			else
			{
				if (settings.NotificationBehaviour != UpgradeNotificationBehaviour.Disabled)
				{
					settings.NotificationBehaviour = UpgradeNotificationBehaviour.Disabled;
					UpgradeUtil.SaveLocally(settings);
					DataSourceManager.Instance.TelemetryLogger.Trace(UpgradeTelemetryEvent.UpgradePreferencesChanged(windowOpenedUtc, previousSettings, settings));
				}
			}
		}

		private bool GetShowProductReleasesLink()
		{
			// A null service or release list makes the lifted comparison false.
			return this._productVersionsService?.Releases?.Count > 0;
		}

		private bool GetShowGdmConvertButton()
		{
			return RegistryUtils.ReadBool(__showGdmConvertButtonKeyName);
		}

		/// <summary>
		/// Only the convert button is invalidated, not the whole ribbon.
		/// </summary>
		private void SetShowGdmConvertButton(bool val)
		{
			RegistryUtils.WriteBool(__showGdmConvertButtonKeyName, val);
			this._ribbon.InvalidateControl(RibbonItemId.Button_ConvertVeldeliaWorkbook);
		}

		#region Upload support
		/// <summary>
		/// Reads uploads from one range and wraps them as a single sheet; a range that cannot be
		/// read shows the invalid-selection dialog instead.
		/// </summary>
		internal void UpdateTableSelectionNew(ConnectionSet connectionSet, Excel.Range range)
		{
			if (TableUploads.ReadFrom(range, out var tableUploads))
			{
				var sheetUploads = new SheetUploads(range.Worksheet.Name, tableUploads.AsEnumerable()).AsEnumerable();
				ShowUploadWindow(connectionSet, sheetUploads);
				return;
			}

			ShowInfoDialog(this._application, __invalidSelectionErrorMessage);
		}
		
		/// <summary>
		/// A null list returns silently. Ranges that fail to read are skipped, the error dialog
		/// appears only when none could be read, and readable tables are grouped by their star
		/// cell's sheet.
		/// </summary>
		internal void UpdateTablesNew(ConnectionSet connectionSet, IEnumerable<Excel.Range> tableRanges)
		{
			if (tableRanges == null)
				return;

			// The caller could have multiple overlapping selections, we don't want to process the same table multiple times.
			tableRanges = tableRanges.Distinct(new RangeComparer());

			var tableUploads = new List<TableUploads>();
			foreach (var tableRange in tableRanges)
			{
				if (TableUploads.ReadFrom(tableRange, out var result))
				{
					tableUploads.Add(result);
				}
			}

			if (tableUploads.Count == 0)
			{
				ShowInfoDialog(this._application, __invalidSelectionErrorMessage);
				return;
			}

			var sheetUploads = tableUploads.GroupBy(t => t.StarCell.Worksheet.Name).Select<IGrouping<string, TableUploads>, SheetUploads>(grp => new SheetUploads(grp.Key, grp));
			ShowUploadWindow(connectionSet, sheetUploads);
		}

		/// <summary>
		/// Forwards to the new single-range upload path.
		/// </summary>
		internal void UpdateTableSelection(ConnectionSet connection, Excel.Range range)
		{
			this.UpdateTableSelectionNew(connection, range);
			return;
		}

		/// <summary>
		/// Forwards to the new multi-range upload path.
		/// </summary>
		internal void UpdateTables(ConnectionSet connection, IEnumerable<Excel.Range> ranges)
		{
			this.UpdateTablesNew(connection, ranges);
			return;
		}

		/// <summary>
		/// A marker at the first cell with a one-cell selection updates the whole table, while a
		/// larger selection updates just that range; otherwise the surrounding table is used, and
		/// failing that a message is shown.
		/// </summary>
		internal void UpdateTableSelection(Excel.Range range)
		{
			if (TableFinder.TryGetMarker(ExcelUtilities.FirstCell(range), out var marker))
			{
				if (range.Cells.Count == 1)
				{
					UpdateTable(range, isExample: false);
				}
				else
				{
					UpdateRange(range, marker);
				}
			}
			else if (TryGetSurroundingTable(range, out var tableRange))
			{
				UpdateTable(tableRange, isExample: false);
			}
			else
			{
				this.ShowMessageBox("Your selection doesn't belong to a table, nothing to update", "Invalid selection", WF.MessageBoxButtons.OK, WF.MessageBoxIcon.Hand);
			}
		}
		
		private Upload.UploadWindow GetUploadWindow(ConnectionSet serverSet)
		{
			// The window is owned by the application window and calls OnUploadFinishedAfterHiding
			// when it is hidden or closed.
			return this.GetAppOwnedWindow(new Upload.UploadWindow(OnUploadFinishedAfterHiding));
		}

		/// <summary>
		/// This is after the window is hidden by clicking X.
		/// Also called after the closed by the add-in (ShowDialog() returns), e.g. FinishedUpload status.
		/// </summary>
		private void OnUploadFinishedAfterHiding(Upload.UploadWindow window)
		{
			// A hidden window not closed by X is shown again modally before the results are
			// processed.
			if (window.Visibility != Visibility.Visible && !(window.XClicked))
				window.ShowDialog();

			this.OnUploadsFinished(window.SheetUploads);
			// Clearing the field lets the next upload create a fresh window.
			_uploadWindow = null;
		}

		/// <summary>
		/// When an upload context exists it brings the window back and returns true, so the caller
		/// does not start new work.
		/// </summary>
		private bool UploadInProgress()
		{
			if (_uploadWindow != null)
			{
				this.ShowUploadWindowAndWait();
				return true;
			}

			return false;
		}

		private void OnUploadsFinished(IEnumerable<SheetUploads> sheetUploads)
		{
			foreach (var sheetUpload in sheetUploads)
				foreach (var tableUpload in sheetUpload.TableUploads)
				{
					// Tables with at least one successful upload are updated, and symbol-property
					// tables always are; each gets its star formula rewritten and a refresh
					// scheduled.
					if (tableUpload.Uploads?.Any(s => s.Status == UploadStatus.Success) == true || tableUpload.Type == UploadableTableType.SymbolProperties)
					{
						this.UpdateStarFormula(tableUpload);
						ExcelMacros.ScheduleAfterUpdateRefresh(tableUpload.StarCell);
					}
				}
		}

		/// <summary>
		/// Checks its arguments, then replaces any current _uploadWindow with a new window holding
		/// these uploads.
		/// </summary>
		private void ShowUploadWindow(ConnectionSet connectionSet, IEnumerable<SheetUploads> sheetUploads)
		{
			if (connectionSet == null)
				ExceptionHelpers.ThrowArgumentNull(nameof(connectionSet));

			if (sheetUploads.IsEmpty())
				ExceptionHelpers.ThrowArgument($@"Missing uploads.");

			_uploadWindow = this.GetUploadWindow(connectionSet);
			_uploadWindow.AddUpdates(sheetUploads);
			ShowUploadWindowAndWait();
		}
		
		/// <summary>
		/// Show the upload window. When the user clicks the upload button, the application will enter the "wait" state until the
		/// upload is completed. Even when the user hides the upload window, subsequent spreadsheet updates by the user are disabled.
		/// There should be ideally be 2 windows, one that is shown at all times until the user closes Excel, and another window to
		/// track the progress of the upload, and return application control to the user while the upload is in progress.
		/// </summary>
		private void ShowUploadWindowAndWait()
		{
			if (_uploadWindow.XClicked) // If the user already hid the upload window we want to clear the established upload context
			{
				_uploadWindow = null;
				return;
			}

			// Otherwise, wait while the upload is in progress
			_uploadWindow.ShowDialog();

			// Post-processing here happens only when the modal window returned with a finished
			// upload.
			if (_uploadWindow.Status == UploadWindowStatus.FinishedUpload)
				OnUploadsFinished(_uploadWindow.SheetUploads);

			// While uploading, the window reference is kept so UploadInProgress can show it again.
			if (_uploadWindow.Status != UploadWindowStatus.Uploading)
				_uploadWindow = null;
		}

		/// <summary>
		/// Returns how many rows and columns the table gained compared with its initial range; 12
		/// rows now against 10 at first gives dr = 2.
		/// </summary>
		private (int dr, int dc) UpdateStarFormula(TableUploads uploadedTable)
		{
			var cell = uploadedTable.StarCell;
			var dr = uploadedTable.TableRange.Rows.Count - uploadedTable.InitialTableRange.Rows.Count;
			var dc = uploadedTable.TableRange.Columns.Count - uploadedTable.InitialTableRange.Columns.Count;
			var edits = (dr, dc);

			GenericFormula formula = null;

			switch (uploadedTable.Type)
			{
				case UploadableTableType.Historic:
					bool isChart;
					TableInfo tableInfo;
					if (TableFinder.TryGetTableInfo(cell, out tableInfo))
						isChart = false;
					else if (TableFinder.TryGetChartInfo(cell, out tableInfo))
						isChart = true;
					else
					{
						TraceExt.TraceError("Upload", $"Unable to update formula at {cell.Address[false, false]} is not a history table.");
						return edits;
					}

					if (tableInfo.DateOptions.SelectedSpecType == HistoryRequestSpecType.NumOfPeriods)
					{
						// The period count grows along the quote direction: a vertical table with
						// 20 periods and 3 new rows goes to 23.
						var delta = tableInfo.Options.QuotesDirection == QuotesDirection.Vertical ? dr : dc;
						if (delta == 0)
							return edits;

						tableInfo.NumberOfPeriods += delta;
						tableInfo.DateOptions.NumOfPeriods += delta;
					}
					else if (tableInfo.DateOptions.SelectedSpecType == HistoryRequestSpecType.Dates)
					{
						// In date mode the upload's dates replace the stored range, with the time
						// part dropped and null kept as null.
						tableInfo.DateOptions.StartDate = uploadedTable.DateFrom?.Date;
						tableInfo.DateOptions.EndDate = uploadedTable.DateTo?.Date;
					}

					// Surrounding quotes are trimmed from the serialized text before it becomes
					// the formula's string argument.
					string serializedTableInfo = PropertyStore.Save(tableInfo).Trim('"');
					formula = new GenericFormula(isChart ? "GvChartInfo" : "GvTableInfo");
					formula.Add(new StringValue(serializedTableInfo));
					this.ReplaceFormula(cell, formula);
					break;

				case UploadableTableType.Table:
					if (dr == 0 && dc == 0)
						return edits;

					int c;
					int r;
					MarkerData tableMarker;

					// We can't just take the user-drawn range dimensions on the excel sheet, since the table range 
					// will be clipped at the end of the used range, or a blank column or row (see IdentifyTable).
					if (!TableFinder.TryGetMarker(cell, out tableMarker))
					{
						TraceExt.TraceError("Upload", $"Unable to update formula at {cell.Address[false, false]} since it is not a table.");
						return edits;
					}

					// The marker counts rows and columns in its own orientation, so a vertical
					// marker takes the sheet's row growth as extra columns.
					if (tableMarker.QuotesDirection != QuotesDirection.Vertical)
					{
						r = dr;
						c = dc;
					}
					else
					{
						c = dr;
						r = dc;
					}

					tableMarker.NumberOfRows += r;
					tableMarker.NumberOfColumns += c;
					string serializedTableMarker = PropertyStore.Save(tableMarker).Trim('"');
					formula = new GenericFormula("GvTableMarker");
					formula.Add(new StringValue(serializedTableMarker));
					this.ReplaceFormula(cell, formula);
					break;

				case UploadableTableType.SymbolProperties:
					if (dr == 0 && dc == 0)
						return edits;

					if (!TableFinder.TryGetSymbolPropertiesInfo(cell, out var idCol, out var valueCol, out var direction))
					{
						TraceExt.TraceError("Upload", $"Unable to update formula at {cell.Address[false, false]} since it is not a symbol properties table.");
						return edits;
					}

					// Only the value column index moves, by the delta along the table's direction;
					// the id column is kept.
					valueCol += direction == QuotesDirection.Vertical ? dr : dc;
					formula = new GenericFormula("GvSymbolProperties");
					formula.Add(PrimitiveValue.From(idCol));
					formula.Add(PrimitiveValue.From(valueCol));
					formula.Add(new StringValue(direction.ToString()));
					break;
			}

			if (formula != null)
				this.ReplaceFormula(cell, formula);

			return edits;
		}

		/// <summary>
		/// Writes "=" plus the formula text; a failure is traced rather than rethrown, so
		/// processing of other tables goes on.
		/// </summary>
		private void ReplaceFormula(Excel.Range cell, GenericFormula formula)
		{
			try
			{
				cell.Formula = "=" + formula.Value;
			}
			catch (Exception e)
			{
				TraceExt.TraceError("Upload", $"Failed to update formula at ${cell.Address[false, false, Excel.XlReferenceStyle.xlA1, true]}\nFormula={formula?.Value ?? "<null>"}\n{e}");
			}
		}

		private void UpdateSelection(ConnectionSet connections)
		{
			// The ShowNewUpload feature flag picks between the new connection-aware flow and the
			// older overload.
			if (this._featureFlags.ShowNewUpload)
				this.UpdateSelectionNew(connections);
			else
				this.UpdateSelection();
		}

		private void UpdateActiveWorksheet(ConnectionSet connections)
		{
			// Same feature-flag choice as UpdateSelection, here for the active worksheet.
			if (this._featureFlags.ShowNewUpload)
				this.UpdateActiveWorksheetNew(connections);
			else
				this.UpdateActiveWorksheet();
		}

		private void UpdateActiveWorkbook(ConnectionSet connections)
		{
			// Same feature-flag choice, here for the active workbook.
			if (this._featureFlags.ShowNewUpload)
				this.UpdateActiveWorkbookNew(connections);
			else
				this.UpdateActiveWorkbook();
		}
		#endregion
	}
}
