using System;

namespace Storm.NewRtd
{
    /// <summary>
    /// An intraday series kept by an <see cref="IIntradayStorage{TSymbol, TSeriesKey, TSeries}"/>.
    /// </summary>
    internal interface IIntradaySeriesBase : IDisposable
    {
        bool HasUsers { get; }
    }
}
