// Stand-in for the Excel object model: the stand-in's own workbook file, a JSON text of sheets, cells and custom properties (charts are not kept).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.Excel
{
    internal static class WorkbookFile
    {
        private sealed class BookDto
        {
            public List<PropertyDto> Properties { get; set; } = new List<PropertyDto>();
            public List<SheetDto> Sheets { get; set; } = new List<SheetDto>();
        }

        private sealed class SheetDto
        {
            public string Name { get; set; }
            public bool Hidden { get; set; }
            public List<PropertyDto> Properties { get; set; } = new List<PropertyDto>();
            public List<CellDto> Cells { get; set; } = new List<CellDto>();
        }

        private sealed class PropertyDto
        {
            public string Name { get; set; }
            public int Type { get; set; }
            public ValueDto Value { get; set; }
        }

        private sealed class CellDto
        {
            public string Address { get; set; }
            public ValueDto Value { get; set; }
            public string Formula { get; set; }
            public string NumberFormat { get; set; }
            public bool Bold { get; set; }
            public string Comment { get; set; }
        }

        /// <summary>A value with its kind: n(umber), i(nteger; in a cell, an error code), s(tring), b(oolean), d(ate).</summary>
        private sealed class ValueDto
        {
            public string Kind { get; set; }
            public string Text { get; set; }
        }

        private static ValueDto ToDto(object value) => value switch
        {
            null => null,
            bool b => new ValueDto { Kind = "b", Text = b ? "1" : "0" },
            DateTime d => new ValueDto { Kind = "d", Text = d.ToString("o", CultureInfo.InvariantCulture) },
            int i => new ValueDto { Kind = "i", Text = i.ToString(CultureInfo.InvariantCulture) },
            string s => new ValueDto { Kind = "s", Text = s },
            _ => new ValueDto { Kind = "n", Text = Convert.ToDouble(value).ToString("R", CultureInfo.InvariantCulture) },
        };

        private static object FromDto(ValueDto dto) => dto?.Kind switch
        {
            null => null,
            "b" => dto.Text == "1",
            "d" => DateTime.Parse(dto.Text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
            "i" => int.Parse(dto.Text, CultureInfo.InvariantCulture),
            "s" => dto.Text,
            _ => double.Parse(dto.Text, CultureInfo.InvariantCulture),
        };

        public static void Write(WorkbookClass book, string path)
        {
            var dto = new BookDto
            {
                Properties = book.Properties.List.Select(p => new PropertyDto { Name = p.Name, Type = (int)p.Type, Value = ToDto((object)p.Value) }).ToList(),
                Sheets = book.SheetList.Select(s => new SheetDto
                {
                    Name = s.Name,
                    Hidden = s.Visible != XlSheetVisibility.xlSheetVisible,
                    Properties = s.Properties.List.Select(p => new PropertyDto { Name = p.Name, Value = ToDto((object)p.Value) }).ToList(),
                    Cells = s.Data.Where(c => !c.Value.IsEmpty).OrderBy(c => c.Key.Row).ThenBy(c => c.Key.Column).Select(c => new CellDto
                    {
                        Address = CellRefs.Format(new CellBlock(c.Key.Row, c.Key.Column, c.Key.Row, c.Key.Column), false, false),
                        Value = ToDto(c.Value.Value),
                        Formula = c.Value.Formula,
                        NumberFormat = c.Value.NumberFormat == "General" ? null : c.Value.NumberFormat,
                        Bold = c.Value.Bold,
                        Comment = c.Value.Comment,
                    }).ToList(),
                }).ToList(),
            };
            File.WriteAllText(path, JsonSerializer.Serialize(dto, new JsonSerializerOptions { WriteIndented = true }));
        }

        public static void Read(WorkbookClass book, string path)
        {
            var dto = JsonSerializer.Deserialize<BookDto>(File.ReadAllText(path));
            foreach (var p in dto.Properties)
                book.Properties.Add(p.Name, false, (MsoDocProperties)p.Type, FromDto(p.Value));
            foreach (var s in dto.Sheets)
            {
                var sheet = new WorksheetClass(book, s.Name) { Visible = s.Hidden ? XlSheetVisibility.xlSheetHidden : XlSheetVisibility.xlSheetVisible };
                foreach (var p in s.Properties)
                    sheet.Properties.Add(p.Name, FromDto(p.Value));
                foreach (var c in s.Cells)
                {
                    CellRefs.TryParse(c.Address, out var at);
                    sheet.Data[(at.Top, at.Left)] = new CellData { Value = FromDto(c.Value), Formula = c.Formula, NumberFormat = c.NumberFormat ?? "General", Bold = c.Bold, Comment = c.Comment };
                }
                book.SheetList.Add(sheet);
            }
            book.Active = book.SheetList.FirstOrDefault();
        }
    }
}
