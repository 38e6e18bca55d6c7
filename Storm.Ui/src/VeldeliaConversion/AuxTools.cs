using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Ellevo.Data;
using Storm.Layout;

namespace Storm.Ui.VeldeliaConversion
{
    /// <summary>
    /// Helpers of the workbook conversion: cell names, the index cells of a converted block, the values under a model,
    /// and the look-up of a converted field name in a symbol's fields.
    /// </summary>
    internal static partial class AuxTools
    {
        /// <summary>The column's letters (1 is A, 27 is AA).</summary>
        internal static string GetExcelColumnName(int column)
        {
            string name = string.Empty;
            while (column > 0)
            {
                int modulo = (column - 1) % 26;
                name = (char)('A' + modulo) + name;
                column = (column - modulo) / 26;
            }
            return name;
        }

        /// <summary>
        /// The cell that a date fragment of a range formula refers to (the fragment is <c>"&amp;A1&amp;"</c> when the formula
        /// joins a cell into the range text), named with its sheet; null when the fragment is a written date.
        /// </summary>
        internal static string GetDateCellReferenced(string fragment, ICachedSheet cachedSheet)
        {
            if (string.IsNullOrEmpty(fragment) || fragment.IndexOf('&') < 0)
                return null;
            var reference = fragment.Split('&').Select(p => p.Trim().Trim('"').Trim()).FirstOrDefault(p => p.Length > 0);
            if (reference == null)
                return null;
            return reference.Contains("!") || cachedSheet == null ? reference : $"'{cachedSheet.SheetName}'!{reference}";
        }

        /// <summary>
        /// The cells that follow a block's range cell, down its column when quotes are vertical and along its row when
        /// horizontal, up to the first empty one.
        /// </summary>
        internal static IReadOnlyList<object> GetIndexes(CellPointer range, ICachedSheet cachedSheet, QuotesDirection direction)
        {
            var indexes = new List<object>();
            bool vertical = direction == QuotesDirection.Vertical;
            for (int i = 1; ; i++)
            {
                var value = vertical ? cachedSheet.GetValue(range.Row + i, range.Column) : cachedSheet.GetValue(range.Row, range.Column + i);
                if (value == null || value is string s && s.Length == 0)
                    break;
                indexes.Add(value);
            }
            return indexes;
        }

        internal static IReadOnlyList<DateTime> GetDateIndexes(CellPointer range, ICachedSheet cachedSheet, QuotesDirection direction)
            => GetDateIndexes(GetIndexes(range, cachedSheet, direction));

        /// <summary>The indexes as dates (a date, an Excel serial number or a date text); throws when one is none of them.</summary>
        internal static IReadOnlyList<DateTime> GetDateIndexes(IReadOnlyList<object> indexes)
            => indexes.Select(ToDate).ToList();

        private static DateTime ToDate(object value)
        {
            switch (value)
            {
                case DateTime date:
                    return date;
                case double serial:
                    return DateTime.FromOADate(serial);
                case string text when DateTime.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.None, out var date):
                    return date;
                default:
                    throw new ApplicationException($"'{value}' is not a date.");
            }
        }

        internal static IReadOnlyList<string> GetStringIndexes(CellPointer range, ICachedSheet cachedSheet, QuotesDirection direction)
            => GetIndexes(range, cachedSheet, direction).Select(i => Convert.ToString(i, CultureInfo.InvariantCulture)).ToList();

        /// <summary>The <paramref name="count"/> values under a model cell (to its right when quotes are horizontal), as text.</summary>
        internal static IReadOnlyList<string> GetStringValues(int column, int row, ICachedSheet cachedSheet, QuotesDirection direction, int count)
        {
            bool vertical = direction == QuotesDirection.Vertical;
            return Enumerable.Range(1, count)
                .Select(i => vertical ? cachedSheet.GetValue(row + i, column) : cachedSheet.GetValue(row, column + i))
                .Select(v => Convert.ToString(v, CultureInfo.InvariantCulture))
                .ToList();
        }

        /// <summary>The precision that shows every number among the values: the most decimals any of them has.</summary>
        internal static SymbolPrecision GetMaxPrecision(IEnumerable<string> values)
        {
            int decimals = 0;
            foreach (var value in values)
            {
                if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
                    continue;
                var text = value.Split('E', 'e')[0];
                int dot = text.IndexOf('.');
                if (dot >= 0)
                    decimals = Math.Max(decimals, text.Length - dot - 1);
            }
            return decimals switch
            {
                0 => SymbolPrecision.Ones,
                1 => SymbolPrecision.Tenths,
                2 => SymbolPrecision.Hundredths,
                3 => SymbolPrecision.Thousandths,
                4 => SymbolPrecision.TenThousandths,
                5 => SymbolPrecision.HundredThousandths,
                _ => SymbolPrecision.Millionths,
            };
        }

        /// <summary>
        /// A block's direction as the curve tables take it: the conversion names a block by where its indexes run, a curve
        /// table by where its symbols run, so the two are swapped.
        /// </summary>
        internal static QuotesDirection CorrectError(QuotesDirection direction)
            => direction switch
            {
                QuotesDirection.Vertical => QuotesDirection.Horizontal,
                QuotesDirection.Horizontal => QuotesDirection.Vertical,
                _ => direction
            };

        /// <summary>The fields of a symbol, loaded once per conversion (the cache is emptied by <c>InvalidateCaches</c>).</summary>
        internal static Task<IFieldCollection<TField>> ResolveMvFieldCollectionAsync<TField>(string symbol,
            Dictionary<string, Task<IFieldCollection<TField>>> cache, Func<Task<IFieldCollection<TField>>> load)
            where TField : struct
        {
            lock (cache)
            {
                if (!cache.TryGetValue(symbol, out var fields))
                    cache.Add(symbol, fields = load());
                return fields;
            }
        }

        /// <summary>
        /// The field of a symbol that a converted name stands for: <see cref="ResultNameConversion.NoExistsInMv"/> when the
        /// symbol has no such field, <see cref="ResultNameConversion.NoExistsInVeldelia"/> when the name maps to no field.
        /// </summary>
        internal static async Task<(ResultNameConversion, TField)> ResolveMvFieldAsync<TField>(string fieldName, string symbol,
            Dictionary<string, Task<IFieldCollection<TField>>> cache, Func<Task<IFieldCollection<TField>>> load, Func<TField, bool> isField)
            where TField : struct
        {
            var fields = await ResolveMvFieldCollectionAsync(symbol, cache, load);
            if (!fields.TryGet(fieldName, out var field))
                return (ResultNameConversion.NoExistsInMv, default);
            return isField(field) ? (ResultNameConversion.Converted, field) : (ResultNameConversion.NoExistsInVeldelia, default);
        }
    }
}
