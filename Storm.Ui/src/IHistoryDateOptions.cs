using Storm.Layout;

namespace Storm.Ui
{
    /// <summary>
    /// The date options of the history window that are remembered.
    /// </summary>
    internal interface IHistoryDateOptions
    {
        DailyLastMode DailyLastMode { get; set; }

        void CopyFrom(IDateOptions dateOptions);

        void CopyTo(DateOptions dateOptions);
    }
}
