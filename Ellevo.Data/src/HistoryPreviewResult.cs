using System;
using System.ComponentModel;

namespace Ellevo.Data
{
    /// <summary>
    /// Preview of the history of a symbol
    /// </summary>
    public interface HistoryPreviewResult : IDisposable, INotifyPropertyChanged
    {
        TimeSeries Bars { get; }
    }
}
