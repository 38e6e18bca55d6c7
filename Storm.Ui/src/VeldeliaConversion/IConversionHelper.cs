using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Ellevo.Connectivity.IpcClient;
using Ellevo.Data;
using QuadeRex;
using Storm.Layout;

namespace Storm.Ui.VeldeliaConversion
{
    /// <summary>
    /// The server look-ups of the curve conversion (<see cref="ConversionHelper"/>).
    /// </summary>
    public interface IConversionHelper
    {
        Task<(IEnumerable<CurveSeriesSymbolData>, ExpirationDatesData)> GetCurveSeriesSymbolsDataAndExpirationDates(VeldeliaSymbolFrequency frequency,
            IEnumerable<ISelectedCurveSeriesSymbol> symbols, TimeZoneDisplay timeZone, CancellationToken cancellationToken,
            bool displayDates = true, bool skipWeekends = true, Date? from = null, Date? to = null);

        Task<IReadOnlyList<ForwardCurveDate>> GetExpirationDatesAsync(SelectedForwardCurveSymbol[] symbols, TimeZoneDisplay timeZone,
            bool skipWeekends, CancellationToken cancellationToken);

        Task<SelectedForwardCurveSymbol[]> ResolveForwardCurveSymbolsAsync(IEnumerable<(string, ICurveDate, ICurveDate, SymbolPrecision)> symbolInfos,
            CancellationToken cancellationToken);

        Task<SelectedCurveSeriesSymbol[]> ResolveCurveSeriesSymbolsAsync(IEnumerable<(string, ICurveDate, ICurveDate, SymbolPrecision)> symbolInfos,
            RescaleAggregationType? rescaleAggregationType, CancellationToken cancellationToken);
    }
}
