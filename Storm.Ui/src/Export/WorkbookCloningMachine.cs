/*
 * Exports an Excel workbook or a single worksheet to settings.SavePath through COM interop, in one
 * of two modes. With RemoveStormFormulasOnly, a copy of the workbook or sheet is saved, and every
 * copied cell whose formula calls a recognised Storm function is overwritten with the value the
 * source cell currently holds. Otherwise a fresh workbook is built, each sheet's values and
 * formats are pasted into it, its charts are recreated, and external links are broken. Both Clone
 * paths end in Finalize, which may break links and then either shows the result or closes it,
 * saving changes.
 */
using Microsoft.Office.Interop.Excel;
using QuadeRex.Collections;
using QuadeRex.Diagnostics;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.Office.Interop.Excel;

namespace Storm.Ui.Export
{
	public static class WorkbookCloningMachine
	{
		/// <summary>
		/// Exports the whole workbook; sheets in the saved copy are matched to the originals by
		/// position, so the copy's sheet order must match the source's.
		/// </summary>
		public static void Clone(Microsoft.Office.Interop.Excel.Workbook workbook, ExportSettings settings)
		{
			Microsoft.Office.Interop.Excel.Workbook workbook2;
			if (settings.RemoveStormFormulasOnly)
			{
				// SaveCopyAs writes to disk and leaves the caller's workbook open and unchanged;
				// the copy is reopened so its formulas can be edited.
				workbook.SaveCopyAs(settings.SavePath);
				workbook2 = workbook.Application.Workbooks.Open(settings.SavePath, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
				// Pairs sheet i of the source with sheet i of the copy (1-based, as Excel indexes
				// Sheets), so live source values can replace formulas in the copy.
				WorkbookCloningMachine.RemoveGvFormulas(from i in Enumerable.Range(1, workbook.Sheets.Count)
					select ValueTuple.Create(workbook.Sheets[i] as Microsoft.Office.Interop.Excel.Worksheet, workbook2.Sheets[i] as Microsoft.Office.Interop.Excel.Worksheet));
				workbook2.Save();
			}
			else
			{
				// Returns null when OpenAfterExport is false, because ExportValuesOnly has already
				// closed the workbook; Finalize then does nothing.
				workbook2 = WorkbookCloningMachine.ExportValuesOnly(workbook.WorksheetsEx(), settings);
			}
			WorkbookCloningMachine.Finalize(workbook2, settings);
		}

		/// <summary>
		/// Exports one worksheet, in the same two modes as the workbook overload.
		/// </summary>
		public static void Clone(Microsoft.Office.Interop.Excel.Worksheet worksheet, ExportSettings settings)
		{
			Microsoft.Office.Interop.Excel.Workbook workbook;
			if (settings.RemoveStormFormulasOnly)
			{
				Microsoft.Office.Interop.Excel.Application application = worksheet.Application;
				// Worksheet.Copy with neither Before nor After puts the copy in a new workbook
				// appended to Workbooks, so it is found at the old count plus one; with 3 open
				// workbooks it is Workbooks[4].
				int num = application.Workbooks.Count;
				worksheet.Copy(Type.Missing, Type.Missing);
				workbook = application.Workbooks[num + 1];
				WorkbookCloningMachine.RemoveGvFormulas(new (Microsoft.Office.Interop.Excel.Worksheet, Microsoft.Office.Interop.Excel.Worksheet)[]
				{
					(worksheet, workbook.Sheets[1] as Microsoft.Office.Interop.Excel.Worksheet)
				}.AsEnumerable<ValueTuple<Microsoft.Office.Interop.Excel.Worksheet, Microsoft.Office.Interop.Excel.Worksheet>>());
				workbook.SaveAs(settings.SavePath, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, XlSaveAsAccessMode.xlNoChange, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
			}
			else
			{
				workbook = WorkbookCloningMachine.ExportValuesOnly(new Microsoft.Office.Interop.Excel.Worksheet[]
				{
					worksheet
				}.AsEnumerable<Microsoft.Office.Interop.Excel.Worksheet>(), settings);
			}
			WorkbookCloningMachine.Finalize(workbook, settings);
		}

		/// <summary>
		/// Skips a null workbook, which means it was already saved and closed. Otherwise it breaks
		/// links if asked, then either activates the first sheet and leaves the workbook open, or
		/// closes it and saves changes (the true argument).
		/// </summary>
		private static void Finalize(Microsoft.Office.Interop.Excel.Workbook wb, ExportSettings settings)
		{
			if (wb == null)
			{
				return;
			}
			if (settings.BreakLinks)
			{
				WorkbookCloningMachine.BreakLinks(wb);
			}
			if (settings.OpenAfterExport)
			{
				((Microsoft.Office.Interop.Excel.Worksheet)wb.Worksheets[1]).ActivateEx();
				return;
			}
			wb.Close(true, Type.Missing, Type.Missing);
		}

		/// <summary>
		/// Each pair is (source sheet, copied sheet). Only cells inside the source's UsedRange are
		/// checked.
		/// </summary>
		private static void RemoveGvFormulas(IEnumerable<ValueTuple<Microsoft.Office.Interop.Excel.Worksheet, Microsoft.Office.Interop.Excel.Worksheet>> sheetPairs)
		{
			foreach (ValueTuple<Microsoft.Office.Interop.Excel.Worksheet, Microsoft.Office.Interop.Excel.Worksheet> valueTuple in sheetPairs)
			{
				Microsoft.Office.Interop.Excel.Worksheet item = valueTuple.Item1;
				Microsoft.Office.Interop.Excel.Worksheet item2 = valueTuple.Item2;
				Microsoft.Office.Interop.Excel.Range usedRange = item.UsedRange;
				for (int i = 1; i <= usedRange.Rows.Count; i++)
				{
					for (int j = 1; j <= usedRange.Columns.Count; j++)
					{
						// Cells[i, j] is relative to the used range, not to A1; if UsedRange is
						// B2:D5, Cells[1, 1] is B2. Its A1-style address ("$B$2") is then used to
						// find the same cell in the copy.
						Microsoft.Office.Interop.Excel.Range range = usedRange.Cells[i, j];
						Microsoft.Office.Interop.Excel.Range range2 = item2.Range[range.Address[Type.Missing, Type.Missing, Microsoft.Office.Interop.Excel.XlReferenceStyle.xlA1, Type.Missing, Type.Missing], Type.Missing];
						if (range2.HasFormula && WorkbookCloningMachine.IsStormFormula(range2.Formula))
						{
							// Writing Value2 into Formula stores the evaluated result as a
							// constant, so the copy no longer depends on the Storm functions.
							range2.Formula = range.Value2;
						}
					}
				}
			}
		}

		/// <summary>
		/// Collects the names of public instance methods on ExcelMacros that carry
		/// StormRtdFormulaAttribute. The set ignores case, just as Excel does with function names.
		/// </summary>
		private static HashSet<string> GetStormFormulas()
		{
			return new HashSet<string>(from m in typeof(ExcelMacros).GetMethods(BindingFlags.Instance | BindingFlags.Public)
				where m.GetCustomAttribute<StormRtdFormulaAttribute>() != null
				select m.Name, StringComparer.OrdinalIgnoreCase);
		}

		/// <summary>
		/// True only if the regex matches and its formula_name group is one of the names in
		/// _stormFormulaNames; a name that starts with Gv or Ellevo but is not in that set is left
		/// alone.
		/// </summary>
		private static bool IsStormFormula(string formula)
		{
			Match match = WorkbookCloningMachine.__formulaNameRegEx.Match(formula);
			return match.Success && WorkbookCloningMachine._stormFormulaNames.Contains(match.Groups["formula_name"].Value);
		}

		/// <summary>
		/// Copies each chart's area and pastes it at the destination cell that matches the chart's
		/// top-left cell. This relies on selection and the clipboard, so the destination is
		/// activated before each paste.
		/// </summary>
		private static void CloneCharts(Microsoft.Office.Interop.Excel.Worksheet source, Microsoft.Office.Interop.Excel.Worksheet destination)
		{
			foreach (ChartObject chartObject in source.GetChartObjects())
			{
				chartObject.Select(Type.Missing);
				chartObject.Chart.ChartArea.Copy();
				destination.ActivateEx();
				destination.Range[chartObject.TopLeftCell.Address[Type.Missing, Type.Missing, Microsoft.Office.Interop.Excel.XlReferenceStyle.xlA1, Type.Missing, Type.Missing], Type.Missing].Select();
				destination.Paste(Type.Missing, Type.Missing);
			}
			Microsoft.Office.Interop.Excel.Workbook workbook = (Microsoft.Office.Interop.Excel.Workbook)source.Parent;
			WorksheetFunction worksheetFunction = source.Application.WorksheetFunction;
			// Pasted series still point at the source through "[WorkbookName]" in their formulas.
			// Removing that prefix makes them point at the same-named sheets in the new workbook.
			string text = "[" + workbook.Name + "]";
			foreach (object obj in destination.ChartObjects(Type.Missing))
			{
				foreach (object obj2 in ((Microsoft.Office.Interop.Excel.Chart)((ChartObject)obj).Chart).SeriesCollection(Type.Missing))
				{
					Series series = (Series)obj2;
					series.Formula = worksheetFunction.Substitute(series.Formula, text, string.Empty, Type.Missing);
				}
			}
		}

		/// <summary>
		/// Copies the whole grid: values and number formats first, then formatting. Formulas are
		/// not pasted, so the destination holds only values.
		/// </summary>
		private static void CloneData(Microsoft.Office.Interop.Excel.Worksheet originalSheet, Microsoft.Office.Interop.Excel.Worksheet destinationSheet)
		{
			XlSheetVisibility visible = originalSheet.Visible;
			// A hidden sheet is made visible for the copy, and its original visibility is then
			// applied to both sheets.
			if (visible != XlSheetVisibility.xlSheetVisible)
			{
				originalSheet.Visible = XlSheetVisibility.xlSheetVisible;
			}
			double zoom;
			// Zoom is carried over only if it could be read from the source.
			bool flag = originalSheet.TryGetZoom(out zoom);
			originalSheet.Cells.Copy(Type.Missing);
			destinationSheet.Cells.PasteSpecial(XlPasteType.xlPasteValuesAndNumberFormats, XlPasteSpecialOperation.xlPasteSpecialOperationNone, Type.Missing, Type.Missing);
			destinationSheet.Cells.PasteSpecial(XlPasteType.xlPasteFormats, XlPasteSpecialOperation.xlPasteSpecialOperationNone, Type.Missing, Type.Missing);
			destinationSheet.Visible = visible;
			originalSheet.Visible = visible;
			if (flag)
			{
				destinationSheet.TrySetZoom(zoom);
			}
		}

		private static void BreakLinks(Microsoft.Office.Interop.Excel.Workbook workbook)
		{
			// LinkSources returns null when the workbook has no Excel links. Otherwise Excel
			// returns a 1-based array, so the loop runs from 1 to Length.
			Array array = (Array)workbook.LinkSources(XlLinkType.xlLinkTypeExcelLinks);
			if (array == null)
			{
				return;
			}
			for (int i = 1; i <= array.Length; i++)
			{
				workbook.BreakLink(array.GetValue(i).ToString(), XlLinkType.xlLinkTypeExcelLinks);
			}
		}

		/// <summary>
		/// Builds a new workbook from the given sheets and saves it. The caller's active sheet is
		/// restored afterwards. The new workbook is returned open, or null if it was closed because
		/// OpenAfterExport is false. The sequence must not be empty, since First() is called on it.
		/// </summary>
		private static Microsoft.Office.Interop.Excel.Workbook ExportValuesOnly(IEnumerable<Microsoft.Office.Interop.Excel.Worksheet> sheetsToCopy, ExportSettings settings)
		{
			string savePath = settings.SavePath;
			Microsoft.Office.Interop.Excel.Application application = sheetsToCopy.First<Microsoft.Office.Interop.Excel.Worksheet>().Application;
			Microsoft.Office.Interop.Excel.Workbook source = (Microsoft.Office.Interop.Excel.Workbook)sheetsToCopy.First<Microsoft.Office.Interop.Excel.Worksheet>().Parent;
			string name = source.ActiveSheet.Name;
			// The sheet left active in the export is the source's active sheet if it was copied,
			// and otherwise the first copied sheet.
			string copiedName = sheetsToCopy.Any(s => s.Name == name) ? name : sheetsToCopy.First<Microsoft.Office.Interop.Excel.Worksheet>().Name;
			Microsoft.Office.Interop.Excel.Workbook workbook = application.Application.Workbooks.Add(Type.Missing);
			// A "N"-format GUID has 32 hex characters; taking 31 fits Excel's sheet-name limit and
			// keeps the placeholder from clashing with copied names. It is deleted only after
			// copies exist, because a workbook needs at least one sheet.
			string text = Guid.NewGuid().ToString("N").Substring(0, 31);
			workbook.Sheets[1].Name = text;
			// The current cut/copy mode is saved here and restored after all sheets have been
			// copied.
			XlCutCopyMode cutCopyMode = application.Application.CutCopyMode;
			application.Application.CutCopyMode = XlCutCopyMode.xlCut;
			// Sheets.Add with no arguments inserts the new sheet before the active one and makes
			// it active. Adding the sheets in reverse therefore leaves them in their original
			// order.
			foreach (Microsoft.Office.Interop.Excel.Worksheet worksheet in sheetsToCopy.Reverse<Microsoft.Office.Interop.Excel.Worksheet>())
			{
				Microsoft.Office.Interop.Excel.Worksheet worksheet2 = (Microsoft.Office.Interop.Excel.Worksheet)workbook.Sheets.Add(Type.Missing, Type.Missing, Type.Missing, Type.Missing);
				worksheet2.Name = worksheet.Name;
				WorkbookCloningMachine.CloneData(worksheet, worksheet2);
				WorkbookCloningMachine.CloneCharts(worksheet, worksheet2);
				WorkbookCloningMachine.BreakLinks(workbook);
			}
			workbook.Sheets[text].Delete();
			workbook.Sheets[copiedName].Activate();
			workbook.Sheets[copiedName].Cells[1, 1].Select();
			application.Application.CutCopyMode = cutCopyMode;
			source.Sheets[name].Activate();
			try
			{
				// The extension check is case-sensitive. Only ".xlsm" passes an explicit file
				// format to SaveAs; other paths use Excel's default.
				if (Path.GetExtension(savePath) == ".xlsm")
				{
					workbook.SaveAs(savePath, 52, Type.Missing, Type.Missing, Type.Missing, Type.Missing, XlSaveAsAccessMode.xlNoChange, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
				}
				else
				{
					workbook.SaveAs(savePath, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, XlSaveAsAccessMode.xlNoChange, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
				}
			}
			catch (Exception ex)
			{
				// When the path is remote, a failed SaveAs is followed by a plain Save, and only
				// that second failure is rethrown. A failure on a local path is logged and
				// rethrown at once.
				if (FileUtilities.IsRemotePath(savePath))
				{
					try
					{
						workbook.Save();
						WorkbookCloningMachine.__trace.TraceInformation("Managed to save an already existing shared file.");
					}
					catch (Exception ex2)
					{
						WorkbookCloningMachine.__trace.TraceError(string.Format("Tried to save shared workbook since it already exists, but failed due to: {0}", ex2));
						throw;
					}
				}
				else
				{
					WorkbookCloningMachine.__trace.TraceError(string.Format("Export failed due to: {0}", ex));
					throw;
				}
			}
			if (!settings.OpenAfterExport)
			{
				workbook.Close(Type.Missing, Type.Missing, Type.Missing);
				return null;
			}
			else
			{
				((Microsoft.Office.Interop.Excel.Worksheet)workbook.Sheets[1]).ActivateEx();
			}
			return workbook;
		}

		/// <summary>
		/// Works like ExportValuesOnly but starts from a workbook. It copies every sheet, or only
		/// sheetToClone if that is given, and returns nothing. When sheetToClone is null, the
		/// active sheet name is the one reactivated in the new workbook.
		/// </summary>
		public static void CloneWorkbookContent(Microsoft.Office.Interop.Excel.Workbook originalWorkbook, ExportSettings settings, Microsoft.Office.Interop.Excel.Worksheet sheetToClone = null)
		{
			string savePath = settings.SavePath;
			Microsoft.Office.Interop.Excel.Workbook workbook = originalWorkbook.Application.Workbooks.Add(Type.Missing);
			string text = Guid.NewGuid().ToString("N").Substring(0, 31);
			workbook.Sheets[1].Name = text;
			XlCutCopyMode cutCopyMode = originalWorkbook.Application.CutCopyMode;
			originalWorkbook.Application.CutCopyMode = XlCutCopyMode.xlCut;
			string name = originalWorkbook.ActiveSheet.Name;
			string copiedName = sheetToClone?.Name ?? name;
			// The sheet list is reversed for the same reason as in ExportValuesOnly: each
			// Sheets.Add inserts before the last added sheet. The filtered list is materialised
			// before any sheets are added.
			foreach (Microsoft.Office.Interop.Excel.Worksheet worksheet in (from s in originalWorkbook.WorksheetsEx().ToList<Microsoft.Office.Interop.Excel.Worksheet>().Reverse<Microsoft.Office.Interop.Excel.Worksheet>()
				where sheetToClone == null || s == sheetToClone
				select s).ToList<Microsoft.Office.Interop.Excel.Worksheet>())
			{
				Microsoft.Office.Interop.Excel.Worksheet worksheet2 = (Microsoft.Office.Interop.Excel.Worksheet)workbook.Sheets.Add(Type.Missing, Type.Missing, Type.Missing, Type.Missing);
				worksheet2.Name = worksheet.Name;
				WorkbookCloningMachine.CloneData(worksheet, worksheet2);
				WorkbookCloningMachine.CloneCharts(worksheet, worksheet2);
				WorkbookCloningMachine.BreakLinks(workbook);
			}
			workbook.Sheets[text].Delete();
			workbook.Sheets[copiedName].Activate();
			workbook.Sheets[copiedName].Cells[1, 1].Select();
			originalWorkbook.Application.CutCopyMode = cutCopyMode;
			originalWorkbook.Sheets[name].Activate();
			try
			{
				if (Path.GetExtension(savePath) == ".xlsm")
				{
					workbook.SaveAs(savePath, 52, Type.Missing, Type.Missing, Type.Missing, Type.Missing, XlSaveAsAccessMode.xlNoChange, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
				}
				else
				{
					workbook.SaveAs(savePath, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, XlSaveAsAccessMode.xlNoChange, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
				}
			}
			catch (Exception ex)
			{
				if (FileUtilities.IsRemotePath(savePath))
				{
					try
					{
						workbook.Save();
						WorkbookCloningMachine.__trace.TraceInformation("Managed to save an already existing shared file.");
					}
					catch (Exception ex2)
					{
						WorkbookCloningMachine.__trace.TraceError(string.Format("Tried to save shared workbook since it already exists, but failed due to: {0}", ex2));
						throw;
					}
				}
				else
				{
					WorkbookCloningMachine.__trace.TraceError(string.Format("Export failed due to: {0}", ex));
					throw;
				}
			}
			if (!settings.OpenAfterExport)
			{
				workbook.Close(Type.Missing, Type.Missing, Type.Missing);
				return;
			}
			((Microsoft.Office.Interop.Excel.Worksheet)workbook.Sheets[1]).ActivateEx();
		}

		/// <summary>
		/// Activates a sheet and selects A1, only when the sheet is visible. Any exception is
		/// swallowed, so a failure here never stops the caller.
		/// </summary>
		private static void TrySelectFirstCell(Microsoft.Office.Interop.Excel.Worksheet sheet)
		{
			try
			{
				if (sheet.Visible == XlSheetVisibility.xlSheetVisible)
				{
					sheet.ActivateEx();
					sheet.Select(Type.Missing);
					sheet.get_Range(sheet.Cells[1, 1], Type.Missing).Select();
				}
			}
			catch
			{
			}
		}

		private static readonly TraceSource __trace = TraceSources.New("Workbook Cloning");

		/// <summary>
		/// Matches either a function call whose name starts with Gv or Ellevo (captured as
		/// formula_name) or an RTD call to the storm.rtd server. The match is case-insensitive.
		/// </summary>
		private static readonly Regex __formulaNameRegEx = new Regex("(?<formula_name>(Gv|Ellevo)([a-z]|[A-Z])+)\\(|RTD\\(\"storm.rtd\",\\s*,\\s*\"(?<type>[a-z]+)\",", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.IgnorePatternWhitespace);

		/// <summary>
		/// Built once, when the type is first used, from reflection over ExcelMacros.
		/// </summary>
		private static readonly HashSet<string> _stormFormulaNames = WorkbookCloningMachine.GetStormFormulas();
	}
}
