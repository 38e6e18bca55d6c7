namespace Ellevo.Data.TorriRix
{
    public partial class SeasonalTimeSeries
    {
        /// <summary>
        /// Reads the underlying's default field as a number, or else its first numeric field; none when it has none.
        /// </summary>
        private void TryCreateFieldReadHelper()
        {
            _fieldReadHelper = _underlying.TryFindNumericFieldWithFallback(null)?.TryGetValuationReaderHelper();
        }
    }
}
