using System.Linq;
using Microsoft.Office.Interop.Excel;
using Storm.Ui.Upload;
using Xunit;

namespace Storm.Tests.StormUi
{
    public class UploadTests
    {
        [Fact]
        public void SymbolPropertiesTableGivesOneUploadPerSymbolColumn()
        {
            var sheet = (Worksheet)new ApplicationClass().Workbooks.Add().Worksheets[1];
            Range marker = sheet.Cells[1, 1];
            marker.Formula = "=GvSymbolProperties(2,3,\"SymbolsInColumn\")";
            sheet.Cells[1, 2].Value2 = "CL";
            sheet.Cells[1, 3].Value2 = "NG";

            Assert.True(TableUploads.ReadFrom(marker, out var table));
            var sheetUploads = new SheetUploads(sheet.Name, new[] { table });

            Assert.Equal(UploadableTableType.SymbolProperties, table.Type);
            Assert.Equal(new[] { "CL", "NG" }, table.Uploads.Select(u => u.Symbol));
            Assert.Equal((4, 3), (table.TableRange.Rows.Count, table.TableRange.Columns.Count));
            Assert.Equal(2, sheetUploads.GetCount(UploadProperty.Waiting));
        }

        [Fact]
        public void IntegerCellsKeepTheirSign()
        {
            var sheet = (Worksheet)new ApplicationClass().Workbooks.Add().Worksheets[1];
            Range cell = sheet.Cells[1, 1];
            cell.Value2 = -5;

            Assert.Equal("-5", CellValueParsers.Int32Parser(cell));
        }
    }
}
