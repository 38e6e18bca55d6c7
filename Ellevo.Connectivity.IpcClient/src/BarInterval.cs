namespace Ellevo.Connectivity.IpcClient
{
    /// <summary>
    /// Bar length of a history request (<c>gv.barinterval</c>).
    /// </summary>
    public enum BarInterval
    {
        Unknown = -1,
        Tick = 0,
        Daily = 1,
        Weekly = 2,
        Monthly = 3,
        Quarterly = 4,
        Yearly = 5,
        TwoWeeks = 6,
        eSecond = 7,
        NotApplicable = 8,

        Day = Daily,
        OneDay = Daily,
        Week = Weekly,
        Month = Monthly,
        Quarter = Quarterly,
        Year = Yearly
    }
}
