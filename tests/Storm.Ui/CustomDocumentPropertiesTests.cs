using System.IO;
using Microsoft.Office.Interop.Excel;
using Storm.Ui;
using Xunit;

namespace Storm.Tests.StormUi
{
    public class CustomDocumentPropertiesTests
    {
        [Fact]
        public void WorkbookPropertySurvivesSaveAndReopen()
        {
            var app = new ApplicationClass();
            var book = app.Workbooks.Add();
            var path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".xlsx");
            try
            {
                book.SetCustomProperty("GvWorkbookVersion", 1);
                book.SetCustomProperty("GvWorkbookVersion", 3);
                book.SaveAs(path);
                book.Close();

                var reopened = app.Workbooks.Open(path);

                Assert.Equal(3, reopened.GetCustomProperty("GvWorkbookVersion"));
                Assert.Null(reopened.GetCustomProperty("Missing"));
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void SheetPropertyIsCreatedThenUpdated()
        {
            var sheet = (Worksheet)new ApplicationClass().Workbooks.Add().Worksheets[1];

            sheet.SetCustomProperty("GvHasIntradayRange", 1);
            sheet.SetCustomProperty("GvHasIntradayRange", 2);

            Assert.Equal(2, (int)sheet.GetCustomProperty("GvHasIntradayRange"));
            Assert.Single(sheet.GetCustomProperties());
            Assert.Null(sheet.GetCustomProperty("GvHasTableInfo"));
        }
    }
}
