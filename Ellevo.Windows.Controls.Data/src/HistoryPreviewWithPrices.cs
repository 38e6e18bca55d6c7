/*
 * Wraps a history preview result and a live price format, and turns the preview's time series into
 * time-stamped, formatted values for display, together with a combined synchronization status and
 * error message. The constructor listens to the result until its Bars appear, and listens to the
 * price format while it is incomplete. The series itself is attached through PreviewTimeSeries,
 * which moves the event handlers when the series is replaced. Notifications from these sources,
 * and changes to QuantityFormatType, are routed into CheckState, which recomputes Status and
 * rebuilds Items. Dispose detaches the handlers, disposes the price format and clears Items.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

using QuadeRex;
using Ellevo.Data;
using System.Collections.Generic;

namespace Ellevo.Windows.Controls.Data
{
    /// <summary>
    /// One row of the preview: the record's time and its value already rendered as text. It can
    /// only be created inside this assembly.
    /// </summary>
    public class HistoricDataPoint
    {
        public DateTime Time { get; }
        public string FormattedData { get; }

        internal HistoricDataPoint(DateTime date, string price)
        {
            Time = date;
            FormattedData = price;
        }
    }
    public class HistoryPreviewWithPrices : IDisposable, INotifyPropertyChanged, WithSynchronizationStatus, WithErrorCode
    {
        private HistoryPreviewResult? _historyResult;
        private LivePriceFormat? _priceFormat;
        private List<HistoricDataPoint>? _items;
        private TimeSeries? _timeSeries;
        private SynchronizationStatus _status;
        private string? _errorMessage;
        private int? _errorCode;
        private QuantityFormatType _quantityFormatType;

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Unsubscribes from the old series before subscribing to the new one, so a replaced series
        /// no longer triggers CheckState. Assigning the same instance does nothing.
        /// </summary>
        private TimeSeries? PreviewTimeSeries
        {
            get => _timeSeries;
            set
            {
                if (_timeSeries == value)
                {
                    return;
                }
                if (_timeSeries is { })
                {
                    _timeSeries.PropertyChanged -= OnTimeSeriesPropertyChanged;
                    _timeSeries.Changed -= OnTimeSeriesChanged;
                }
                _timeSeries = value;
                if (_timeSeries is { })
                {
                    _timeSeries.PropertyChanged += OnTimeSeriesPropertyChanged;
                    _timeSeries.Changed += OnTimeSeriesChanged;
                }
                CheckState();
            }
        }

        public IEnumerable<HistoricDataPoint>? Items
        {
            get => _items;
            set
            {
                // Copies the sequence into a new list, and raises PropertyChanged on every
                // assignment, even when the value is equal.
                _items = value is null ? null : new List<HistoricDataPoint>(value);
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Items)));
            }
        }

        public SynchronizationStatus Status
        {
            get => _status;
            private set
            {
                if (_status != value)
                {
                    _status = value;
                    PropertyChanged?.Invoke(this, WithSynchronizationStatusHelpers.StatusPropertyArgs);
                }
            }
        }

        public string? ErrorMessage
        {
            get => _errorMessage;
            private set
            {
                if (_errorMessage != value)
                {
                    _errorMessage = value;
                    PropertyChanged?.Invoke(this, WithSynchronizationStatusHelpers.ErrorMessagePropertyArgs);
                }
            }
        }

        public int? ErrorCode
        {
            get => _errorCode;
            private set
            {
                if (_errorCode != value)
                {
                    _errorCode = value;
                    PropertyChanged?.Invoke(this, WithSynchronizationStatusHelpers.ErrorCodePropertyArgs);
                }
            }
        }

        public QuantityFormatType QuantityFormatType
        {
            get => _quantityFormatType;
            set
            {
                if (_quantityFormatType != value)
                {
                    _quantityFormatType = value;
                    CheckState();
                }
            }
        }

        /// <summary>
        /// If Bars is still null, waits for the result's PropertyChanged. The price format is
        /// watched only while it is Incomplete. With no series attached yet, the final CheckState
        /// returns without changing Status.
        /// </summary>
        internal HistoryPreviewWithPrices(HistoryPreviewResult result, LivePriceFormat priceFormat)
        {
            _historyResult = result;
            _priceFormat = priceFormat;
            
            if (_historyResult.Bars is null)
            {
                _historyResult.PropertyChanged += OnHistoryPreviewPropertyChanged;
            }
            else
            {
                PreviewTimeSeries = _historyResult.Bars;
            }

            if(priceFormat.Status == SynchronizationStatus.Incomplete)
            {
                priceFormat.PropertyChanged += OnPriceFormatPropertyChanged;
            }

            CheckState();
        }

        public void Dispose()
        {
            // Clear runs first, so the handlers are detached before Items is reset and nothing can
            // rebuild it.
            Clear();
            Items = default;
        }

        void OnTimeSeriesChanged(object? sender, TimeSeriesChangedEventArgs e)
        {
            CheckState();
        }

        void OnTimeSeriesPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (NotifyPropertyChangedHelpers.MatchesWith(WithSynchronizationStatusHelpers.StatusPropertyArgs, e, true))
            {
                CheckState();
            }
        }

        void OnHistoryPreviewPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Notifications are ignored until Bars exists. The subscription to the result stays in
            // place until Clear.
            if (_historyResult?.Bars is null)
            {
                return;
            }
            if (NotifyPropertyChangedHelpers.MatchesWith(e, nameof(HistoryPreviewResult.Bars), true))
            {
                PreviewTimeSeries = _historyResult.Bars;
            }
            CheckState();
        }
        void OnPriceFormatPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Keeps waiting while the format is incomplete. On the first other status, it
            // unsubscribes and re-evaluates once.
            if (_priceFormat?.Status == SynchronizationStatus.Incomplete)
            {
                return;
            }
            if(_priceFormat is { })
            {
                _priceFormat.PropertyChanged -= OnPriceFormatPropertyChanged;
            }

            CheckState();
        }

        void Clear()
        {
            PreviewTimeSeries = default;

            if (_historyResult is { })
            {
                _historyResult.PropertyChanged -= OnHistoryPreviewPropertyChanged;
            }
            // This object disposes the price format, so the format must not be shared with code
            // that keeps using it.
            if (_priceFormat is { })
            {
                _priceFormat.PropertyChanged -= OnPriceFormatPropertyChanged;
                _priceFormat.Dispose();
                _priceFormat = default;
            }
        }

        /// <summary>
        /// Incomplete is checked before Failed. For example, a Completed history with an Incomplete
        /// price gives Incomplete. A Failed history with a Completed price gives Failed with the
        /// bars' message. Both Completed with a default field gives Completed with rebuilt Items.
        /// </summary>
        void CheckState()
        {
            if (_historyResult is null)
            {
                return;
            }

            if (PreviewTimeSeries is null)
            {
                return;
            }

            var historyStatus = PreviewTimeSeries.Status;
            // A missing or disposed price format counts as Failed here.
            var priceStatus = _priceFormat?.Status ?? SynchronizationStatus.Failed;

            if (historyStatus == SynchronizationStatus.Incomplete
                || priceStatus == SynchronizationStatus.Incomplete)
            {
                Status = SynchronizationStatus.Incomplete;
                return;
            }

            if (SynchronizationStatus.Failed == historyStatus)
            {
                Status = SynchronizationStatus.Failed;
                ErrorMessage = _historyResult.Bars.ErrorMessage;
                return;
            }

            var field = PreviewTimeSeries.DefaultField;
            if (field != null)
            {
                var formatter = FieldFormatters.GetFormatter(field);
                var quantityFormatType = QuantityFormatType;
                var seprateThousands = quantityFormatType.HasFlag(QuantityFormatType.SeparateThousands);

                // Each record is formatted for the default field, and a null result is shown as
                // "-". The rows are reversed relative to the series' enumeration order. Items is
                // assigned before Status, so listeners to Status already see the new rows.
                Items = PreviewTimeSeries
                    .Select(previewRecord => new HistoricDataPoint(
                        previewRecord.Time,
                        formatter(previewRecord, field, quantityFormatType, _priceFormat, PriceFormatType.Default, null, seprateThousands, null) ?? "-"))
                    .Reverse()
                    .ToArray();
                Status = SynchronizationStatus.Completed;
                return;
            }

            // When there is no default field, the status becomes Failed with a fixed message, and
            // Items keeps its previous value.
            Status = SynchronizationStatus.Failed;
            ErrorMessage = "Default field missing.";
        }
    }
}
