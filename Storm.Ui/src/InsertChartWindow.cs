using Storm.DataSource;
using Storm.Layout;

namespace Storm.Ui
{
    /// <summary>
    /// The history window that inserts a chart: the history table it draws from and the chart's type, name and title
    /// (the chart's state is saved with the table's).
    /// </summary>
    public class InsertChartWindow : InsertTimeSeriesWindow
    {
        internal InsertChartWindow(ConnectionSet connections, IHistoryDateOptions dateOptions, IConversionSettings conversionSettings)
            : base(connections, dateOptions, conversionSettings)
        {
            Title = "TorriRix ExcelTools - Insert Chart";
        }

        [Saveable]
        public ChartType ChartType { get; set; } = ChartType.Line;

        [Saveable]
        public string ChartName { get; set; }

        public string ChartTitle { get; private set; }

        /// <summary>
        /// True where the title is made from the symbols and period (and is made again when they change).
        /// </summary>
        public bool IsGeneratedTitle { get; private set; } = true;

        public void SetTitle(string title, bool isGeneratedTitle)
        {
            ChartTitle = title;
            IsGeneratedTitle = isGeneratedTitle;
        }
    }
}
