using Microsoft.Office.Interop.Excel;
using Storm.Layout;
using Storm.Ui;
using Xunit;

namespace Storm.Tests.StormUi
{
    public class ExcelInserterTests
    {
        private static TwoDimensionalRange Layout()
        {
            var range = new TwoDimensionalRange(2, 2);
            range[0, 0] = Cell.From("Symbol");
            range[0, 1] = Cell.From("CL");
            range[1, 0] = Cell.FromDouble(new DoubleValue(1.5));
            range[1, 1] = new Cell(new GenericFormula("GvDescription"));
            range.Format.NumberFormat = "0.00";
            range.Format.Bold = true;
            return range;
        }

        [Fact]
        public void InsertWritesTheLayoutAtTheCell()
        {
            var sheet = (Worksheet)new ApplicationClass().Workbooks.Add().Worksheets[1];

            var result = new ExcelInserter(sheet.Range["B2"], new MockLayoutManager(Layout())).Insert(false);
            result.Execute();

            Assert.Equal((2, 2, 3, 3, 4), (result.Range.Top, result.Range.Left, result.Range.Bottom, result.Range.Right, result.NumberOfCells));
            Assert.Equal("Symbol", sheet.Range["B2"].Value);
            Assert.Equal("CL", sheet.Range["C2"].Value);
            Assert.Equal(1.5, sheet.Range["B3"].Value);
            Assert.Equal("=GvDescription()", sheet.Range["C3"].Formula);
            Assert.Equal("0.00", sheet.Range["B3"].NumberFormat);
            Assert.True(sheet.Range["C2"].Font.Bold);
        }

        [Fact]
        public void KeepFormattingAndReplaceDescriptionsOnlyLeaveTheRestAlone()
        {
            var sheet = (Worksheet)new ApplicationClass().Workbooks.Add().Worksheets[1];
            sheet.Range["B2"].Value = "edited";

            new ExcelInserter(sheet.Range["B2"], new MockLayoutManager(Layout()), replaceDescriptionsOnly: true).Insert(true).Execute();

            Assert.Equal("edited", sheet.Range["B2"].Value);
            Assert.Null(sheet.Range["B3"].Value);
            Assert.Equal("=GvDescription()", sheet.Range["C3"].Formula);
            Assert.Equal("General", sheet.Range["C3"].NumberFormat);
        }
    }
}
