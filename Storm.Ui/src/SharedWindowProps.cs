using Storm.Layout;

namespace Storm.Ui
{
    /// <summary>
    /// Choices the history windows share: how intraday gaps may be filled (<see cref="IntradayIsoAwareDatesFetcher"/>
    /// fetches prices for missing bars, or only the traded bars' dates).
    /// </summary>
    public static class SharedWindowProps
    {
        public static readonly BlanksStrategy[] SupportedIntradayFillingMethods =
        {
            BlanksStrategy.IncludingMissingData,
            BlanksStrategy.LeaveBlanks,
            BlanksStrategy.DontUse
        };

        public const BlanksStrategy DefaultIntradayFillingMethod = BlanksStrategy.IncludingMissingData;
    }
}
