using System.IO;
using Microsoft.Office.Interop.Excel;
using Storm.Ui;
using Storm.Ui.Export;
using Xunit;

namespace Storm.Tests.StormUi
{
    public class WorkbookCloningMachineTests
    {
        [Fact]
        public void ExportsValuesFormatsAndChartsToANewWorkbook()
        {
            var app = new ApplicationClass();
            var book = app.Workbooks.Add();
            var sheet = (Worksheet)book.Worksheets[1];
            sheet.Name = "Data";
            sheet.Cells[1, 1].Value2 = 2.5;
            sheet.Cells[1, 1].NumberFormat = "0.00";
            sheet.Cells[1, 1].Font.Bold = true;
            sheet.Cells[2, 1].Formula = "=A1";
            sheet.ChartObjects().Add(100, 10, 200, 100).Chart.SeriesCollection().Add(sheet.Range["A1:A2"]);
            var path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".xlsx");
            try
            {
                WorkbookCloningMachine.Clone(book, new ExportSettings { SavePath = path, BreakLinks = true, OpenAfterExport = true });

                Assert.True(File.Exists(path));
                var copy = (Worksheet)app.ActiveWorkbook.Worksheets["Data"];
                Assert.NotSame(book, app.ActiveWorkbook);
                Assert.Equal(2.5, (double)copy.Cells[1, 1].Value2);
                Assert.Equal("0.00", (string)copy.Cells[1, 1].NumberFormat);
                Assert.True((bool)copy.Cells[1, 1].Font.Bold);
                Assert.False((bool)copy.Cells[2, 1].HasFormula);
                Assert.Single(copy.GetChartObjects());
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void ExportsAWorkbookThatIsNotTheActiveOne()
        {
            var app = new ApplicationClass();
            var book = app.Workbooks.Add();
            var sheet = (Worksheet)book.Worksheets[1];
            sheet.Name = "Data";
            sheet.Cells[1, 1].Value2 = 2.5;
            var other = app.Workbooks.Add();
            var path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".xlsx");
            try
            {
                WorkbookCloningMachine.Clone(book, new ExportSettings { SavePath = path, BreakLinks = true, OpenAfterExport = true });

                Assert.True(File.Exists(path));
                var copy = (Worksheet)app.ActiveWorkbook.Worksheets["Data"];
                Assert.NotSame(other, app.ActiveWorkbook);
                Assert.Equal(2.5, (double)copy.Cells[1, 1].Value2);
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
