// Stand-in for the Excel object model: the in-memory cell and the A1 references that the stand-in reads and writes.
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Microsoft.Office.Interop.Excel
{
    internal sealed class CellData
    {
        public object Value;
        public string Formula;
        public string NumberFormat = "General";
        public bool Bold;
        public bool WrapText;
        public object HorizontalAlignment;
        public string Comment;

        public bool IsEmpty => Value == null && Formula == null && Comment == null && !Bold && !WrapText && HorizontalAlignment == null && NumberFormat == "General";

        public CellData Clone() => (CellData)MemberwiseClone();
    }

    /// <summary>A rectangle of cells, 1-based and inclusive.</summary>
    internal readonly record struct CellBlock(int Top, int Left, int Bottom, int Right)
    {
        public const int MaxRow = 1048576, MaxColumn = 16384;
        public int Rows => Bottom - Top + 1;
        public int Columns => Right - Left + 1;
        public bool Contains(int row, int column) => row >= Top && row <= Bottom && column >= Left && column <= Right;
        public bool Intersects(CellBlock o) => Top <= o.Bottom && o.Top <= Bottom && Left <= o.Right && o.Left <= Right;
        public CellBlock Intersect(CellBlock o) => new CellBlock(Math.Max(Top, o.Top), Math.Max(Left, o.Left), Math.Min(Bottom, o.Bottom), Math.Min(Right, o.Right));
    }

    internal static class CellRefs
    {
        private static readonly Regex Cell = new Regex(@"^\$?([A-Za-z]{1,3})\$?(\d+)$");
        private static readonly Regex External = new Regex(@"^(?:'(?:\[(?<book>[^\]]*)\])?(?<sheet>(?:[^']|'')*)'|(?:\[(?<book>[^\]]*)\])?(?<sheet>[^'!\[\]]+))!(?<ref>.+)$");

        public static string ColumnName(int column)
        {
            var name = "";
            for (; column > 0; column = (column - 1) / 26)
                name = (char)('A' + (column - 1) % 26) + name;
            return name;
        }

        public static int ColumnNumber(string name)
        {
            int column = 0;
            foreach (var c in name.ToUpperInvariant())
                column = column * 26 + c - 'A' + 1;
            return column;
        }

        /// <summary>Parses "A1", "$A$1:B2", "A:A" or "1:1" (no sheet part).</summary>
        public static bool TryParse(string text, out CellBlock rect)
        {
            rect = default;
            var parts = text.Trim().Split(':');
            if (parts.Length > 2)
                return false;
            if (parts.Length == 2 && TryWhole(parts[0], parts[1], out rect))
                return true;
            var m1 = Cell.Match(parts[0]);
            var m2 = Cell.Match(parts[parts.Length - 1]);
            if (!m1.Success || !m2.Success)
                return false;
            int r1 = int.Parse(m1.Groups[2].Value), c1 = ColumnNumber(m1.Groups[1].Value);
            int r2 = int.Parse(m2.Groups[2].Value), c2 = ColumnNumber(m2.Groups[1].Value);
            rect = new CellBlock(Math.Min(r1, r2), Math.Min(c1, c2), Math.Max(r1, r2), Math.Max(c1, c2));
            return r1 > 0 && r2 > 0 && c1 <= CellBlock.MaxColumn && c2 <= CellBlock.MaxColumn;
        }

        private static bool TryWhole(string a, string b, out CellBlock rect)
        {
            a = a.Replace("$", ""); b = b.Replace("$", "");
            rect = default;
            if (int.TryParse(a, out var r1) && int.TryParse(b, out var r2))
                rect = new CellBlock(Math.Min(r1, r2), 1, Math.Max(r1, r2), CellBlock.MaxColumn);
            else if (Regex.IsMatch(a + b, "^[A-Za-z]+$"))
                rect = new CellBlock(1, Math.Min(ColumnNumber(a), ColumnNumber(b)), CellBlock.MaxRow, Math.Max(ColumnNumber(a), ColumnNumber(b)));
            else
                return false;
            return true;
        }

        /// <summary>Splits "'[Book1]Sheet 1'!$A$1:$B$2" into book, sheet and reference; book and sheet are null when absent.</summary>
        public static void Split(string text, out string book, out string sheet, out string reference)
        {
            var m = External.Match(text.Trim());
            book = m.Success && m.Groups["book"].Success ? m.Groups["book"].Value : null;
            sheet = m.Success ? m.Groups["sheet"].Value.Replace("''", "'") : null;
            reference = m.Success ? m.Groups["ref"].Value : text.Trim();
        }

        public static string Format(CellBlock r, bool rowAbsolute, bool columnAbsolute)
        {
            string row = rowAbsolute ? "$" : "", col = columnAbsolute ? "$" : "";
            if (r.Left == 1 && r.Right == CellBlock.MaxColumn)
                return $"{row}{r.Top}:{row}{r.Bottom}";
            if (r.Top == 1 && r.Bottom == CellBlock.MaxRow)
                return $"{col}{ColumnName(r.Left)}:{col}{ColumnName(r.Right)}";
            var first = $"{col}{ColumnName(r.Left)}{row}{r.Top}";
            return r.Rows == 1 && r.Columns == 1 ? first : $"{first}:{col}{ColumnName(r.Right)}{row}{r.Bottom}";
        }

        public static string SheetPrefix(string book, string sheet)
        {
            var name = (book != null ? "[" + book + "]" : "") + sheet;
            return (book != null || !Regex.IsMatch(sheet, @"^[A-Za-z_]\w*$") ? "'" + name.Replace("'", "''") + "'" : name) + "!";
        }

        /// <summary>A cell's shown text: its value in its number format, as far as .NET formats can show it.</summary>
        public static string Text(object value, string format)
        {
            if (value is int error)
                return "#VALUE!";
            bool general = string.IsNullOrEmpty(format) || format == "General" || format == "@";
            if (value is DateTime date)
                return general ? date.ToString(CultureInfo.CurrentCulture) : date.ToString(DotNetDateFormat(format), CultureInfo.CurrentCulture);
            if (value is double number && !general)
            {
                try
                {
                    return Regex.IsMatch(format, "[dyh]|m{3,}", RegexOptions.IgnoreCase)
                        ? DateTime.FromOADate(number).ToString(DotNetDateFormat(format), CultureInfo.CurrentCulture)
                        : number.ToString(format.Replace("\"", ""), CultureInfo.CurrentCulture);
                }
                catch (Exception)
                {
                    return number.ToString(CultureInfo.CurrentCulture);
                }
            }
            return Convert.ToString(value, CultureInfo.CurrentCulture) ?? "";
        }

        private static string DotNetDateFormat(string format)
        {
            // Excel writes months as m and minutes as m after h or before s.
            format = Regex.Replace(format, @"(?<![hH][^a-zA-Z]*)m+(?![^a-zA-Z]*s)", m => m.Value.ToUpperInvariant());
            return format.Replace("AM/PM", "tt");
        }
    }
}
