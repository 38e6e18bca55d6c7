using System;
using Extensibility;
using Microsoft.Office.Interop.Excel;
using QuadeRex;
using Storm.Layout;
using Storm.Ui;
using Xunit;

namespace Storm.Tests.StormUi
{
    [Collection("StormUi.Instance")] // connects an add-in (StormUi.Instance), as StartTests does
    public class DateOptionsTests
    {
        [Fact]
        public void CellRangeDatesAreReadFromTheirCells()
        {
            var app = new ApplicationClass();
            var sheet = (Worksheet)app.Workbooks.Add().Worksheets[1];
            sheet.Cells[1, 1].Value = new DateTime(2024, 3, 1).ToOADate();
            sheet.Cells[2, 1].Value = new DateTime(2024, 3, 28).ToOADate();
            sheet.Cells[3, 1].Value = "no date";
            var addIn = new global::Storm.Ui.StormUi();
            Array custom = Array.Empty<object>();
            addIn.OnConnection(app, ext_ConnectMode.ext_cm_Startup, null, ref custom);
            try
            {
                var options = new DateOptions { SelectedSpecType = HistoryRequestSpecType.ExtendedRange, StartDateRange = "'" + sheet.Name + "'!$A$1", EndDateRange = "$A$2" };

                var (resolved, success) = options.ResolveDynamicRanges(date => date.EndOfDay());

                Assert.True(success);
                Assert.Equal(new DateTime(2024, 3, 1), resolved.StartDate);
                Assert.Equal(new DateTime(2024, 3, 28, 23, 59, 59), resolved.EndDate);
                options.EndDateRange = "$A$3";
                Assert.False(options.ResolveDynamicRanges().Success);
            }
            finally
            {
                addIn.OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref custom);
            }
        }
    }
}
