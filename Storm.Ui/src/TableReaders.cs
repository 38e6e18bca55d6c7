/*
 * Picks the TableReader that matches the kind of table formula TableFinder finds at a range's
 * first cell.
 */
using System;
using Microsoft.Office.Interop.Excel;
using QuadeRex.Diagnostics;

namespace Storm.Ui
{
	internal static class TableReaders
	{
		/// <summary>
		/// Returns false with formula Unknown when no formula is found or it is Unknown. Otherwise
		/// formula is set to the kind found, but the result is true only for kinds with a reader.
		/// ForwardCurve, Matrix, OptionChain, Moneyness and unlisted kinds return false with a null
		/// reader.
		/// </summary>
		public static bool TryGetReader(Range table, out GvTableFormula formula, out TableReader reader)
		{
			Range localTable = table.FirstCell();
			if (!TableFinder.TryGetFormula(localTable, out GvTableFormula currentFormula, out string info) ||
			    currentFormula == GvTableFormula.Unknown)
			{
				reader = null;
				formula = GvTableFormula.Unknown;
				return false;
			}

			reader = currentFormula switch
			{
				GvTableFormula.QuoteInfo => QuoteTableReader.From(localTable),
				GvTableFormula.TableInfo or GvTableFormula.ChartInfo => HistoricTableReader.From(localTable),
				GvTableFormula.ForwardCurveInfo => null,
				GvTableFormula.CurveSeriesInfo => CurveSeriesTableReader.From(localTable),
				GvTableFormula.MatrixInfo => null,
				GvTableFormula.OptionChainInfo => null,
				GvTableFormula.MoneynessInfo => null,
				GvTableFormula.TableMarker => CurveTableReader.From(localTable),
				GvTableFormula.CalendarInfo => CalendarsTableReader.From(localTable),
				GvTableFormula.SymbolProperties => SymbolPropertiesTableReader.From(localTable),
				_ => null
			};

			formula = currentFormula;
			return reader != null;
		}
	}
}
