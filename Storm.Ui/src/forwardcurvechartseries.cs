/*
 * Holds an Excel data range, its matching date range and a text label for one forward curve chart
 * series; all three are set at construction or initialization.
 */
namespace Storm.Ui
{
    public class ForwardCurveChartSeries
    {
        public Microsoft.Office.Interop.Excel.Range DataRange { get; init; }

        public Microsoft.Office.Interop.Excel.Range DateRange { get; init; }

        public string Description { get; init; }

        public ForwardCurveChartSeries( Microsoft.Office.Interop.Excel.Range dataRange, Microsoft.Office.Interop.Excel.Range dateRange, string description )
        {
            DataRange = dataRange;
            DateRange = dateRange;
            Description = description;
        }
    }
}
