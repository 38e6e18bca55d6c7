/*
 * Common base for reference-counted forward curve series. It keeps the connection, symbol and
 * options, reports the default field set id, lists the fields these series support, and offers a
 * date search over a list of ForwardCurveBar.
 */
using Ellevo.Connectivity.IpcClient;
using System;
using System.Collections.Generic;
using System.Linq;
using QuadeRex;
using QuadeRex.Collections;

namespace Ellevo.Data.TorriRix
{
    internal abstract class ForwardCurveTimeSeriesBase : RefCountedImpl, WithFieldSetId
    {

        protected readonly AsyncServerConnection _connection;
        protected readonly SymbolEntity _symbol;
        protected readonly CurveOptions _options;

        protected ForwardCurveTimeSeriesBase(AsyncServerConnection connection, SymbolEntity symbolEntity, CurveOptions options, Action onReleasedAction, ReleasingCallback onReleasing)
            : base(onReleasedAction, onReleasing)
        {
            _connection = connection;
            _symbol = symbolEntity;
            _options = options;
        }

        FieldSetId WithFieldSetId.Id => DefaultFieldSetId.Instance;

        /// <summary>
        /// Searches by full timestamp for intraday data and by calendar day otherwise. An exact hit
        /// gives its index; a miss gives the complement of the insertion point, which becomes the
        /// last bar before dt. For example, insertion point 3 yields ~3 = -4, and then index 2.
        /// </summary>
        protected static Iterator<FieldReader> From(DateTime dt, IList<ForwardCurveBar> bars, AggregationType detectedAggregation)
        {
            var index = detectedAggregation == AggregationType.Intraday
                ? bars.BinarySearch(bar => bar.DisplayDate.Value.CompareTo(dt))
                : bars.BinarySearch(bar => bar.DisplayDate.Value.Date.CompareTo(dt.Date));

            // An index of -1 means dt falls before every bar and is passed on unchanged.
            if (index < -1)
                index = ~index - 1;

            return new ForwardCurveIterator(bars, index, detectedAggregation == AggregationType.Intraday);
        }

        /// <summary>
        /// The legacy price, volume and open-interest fields plus the symbol field.
        /// </summary>
        protected static readonly Field[] SupportedFields =
        {
            SpecialFields.Legacy.Last,
            SpecialFields.Legacy.Open,
            SpecialFields.Legacy.High,
            SpecialFields.Legacy.Low,
            SpecialFields.Legacy.Close,
            SpecialFields.Legacy.MidPoint,
            SpecialFields.Legacy.Volume,
            SpecialFields.Legacy.OpenInterest,
            Fields.Symbol
        };
    }
}
