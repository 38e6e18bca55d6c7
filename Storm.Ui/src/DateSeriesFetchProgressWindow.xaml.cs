/*
 * A WPF progress dialog that runs one background fetch or upload, shows its progress and closes
 * itself when the work finishes. Each public Fetch or Upload method creates a worker object,
 * points `_statusDisplay` at it, subscribes to its PropertyChanged and then starts it. The
 * matching handler closes the dialog with DialogResult true on Stable or false on Failed. Matrix
 * and moneyness results are copied into lists that callers read through CurveDates and
 * MoneynessDates after the dialog returns. Cancel disposes the matrix and quote fetchers and
 * closes with false.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using Ellevo.Connectivity.AvalancheClient.Dto;
using QuadeRex;
using Ellevo.Data;
using Ellevo.Windows.Controls.Data;
using Storm.DataSource;
using Storm.Layout;


namespace Storm.Ui
{
    public partial class DateSeriesFetchProgressWindow : INotifyPropertyChanged
    {
        /// <summary>
        /// Each operation has its own field. ErrorMessage checks them in the order quote, matrix,
        /// moneyness, uploader.
        /// </summary>
        private QuoteFetcher _quoteFetcher;
        /// <summary>
        /// Wraps `_quoteFetcher` together with the requested fields. This object, not the fetcher,
        /// feeds the status display and raises the quote handler's events.
        /// </summary>
        private CombinedSynchronizationStatus _quoteStatus;
        private MatrixFetcher _matrixFetcher;
        private MoneynessDatesFetcher _moneynessDatesFetcher;
        private ExchangeFetcherAndUploader _pricesUploader;

        private ConnectionSet _connections;

        public string SheetName { get; private set; }

        private IEnumerable<DateTime> _expirationDates = new List<DateTime>();
        /// <summary>
        /// Starts as an empty list so that CurveDates returns an empty sequence, not null, when the
        /// matrix fetch failed, was cancelled or never ran.
        /// </summary>
        private IEnumerable<ForwardCurveDate> _curveDates = new List<ForwardCurveDate>();
        private IEnumerable<MoneynessContract> _moneynessDates = new List<MoneynessContract>();

        private string _dialogTitle;

        public string DialogTitle
        {
            get { return _dialogTitle; }
            // Raises PropertyChanged so a bound title updates, for example when UploadPrices
            // replaces the default title.
            set { _dialogTitle = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DialogTitle))); }
        }

        public DateSeriesFetchProgressWindow(ConnectionSet connections)
        {
            _connections = connections;
            DialogTitle = "Downloading Data";
            InitializeComponent();
        }

        public void FetchMoneynessdates(SelectedMatrixSymbol symbol)
        {
            _moneynessDatesFetcher = new MoneynessDatesFetcher(_connections, symbol);
            _statusDisplay.StatusSource = _moneynessDatesFetcher;
            // The handler is attached before Start, so a status change raised as soon as the work
            // begins is not missed.
            _moneynessDatesFetcher.PropertyChanged += OnMoneynessPropertyChanged;
            _moneynessDatesFetcher.Start();
        }

        public void FetchMatrixDates(SelectedMatrixSymbol[] symbols)
        {

            // Unlike the other workers, the matrix fetcher gets only the IPC connection rather
            // than the whole connection set.
            _matrixFetcher = new MatrixFetcher(_connections.IpcConnection, symbols);
            _statusDisplay.StatusSource = _matrixFetcher;
            _matrixFetcher.PropertyChanged += OnMatrixPropertyChanged;
            _matrixFetcher.Start();
        }

        public void UploadPrices(IEnumerable<SymbolPrice> prices)
        {
            // Cancel is hidden during uploads, so the dialog closes only when the uploader reports
            // Stable or Failed.
            _cancelButton.Visibility = Visibility.Hidden;
            DialogTitle = "Uploading Prices";
            _pricesUploader = new ExchangeFetcherAndUploader(_connections, prices);
            _statusDisplay.StatusSource = _pricesUploader;
            _pricesUploader.PropertyChanged += OnUploaderPropertyChanged;
            _pricesUploader.Start();
        }

        private void OnUploaderPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The handler runs on every property change. Any status other than Stable or Failed
            // leaves the dialog open.
            if (_pricesUploader.Status == SynchronizationStatus.Stable)
            {
                SetResult(true);
            }
            else if (_pricesUploader.Status == SynchronizationStatus.Failed)
            {
                SetResult(false);
            }
        }
        /// <summary>
        /// Throws a NullReferenceException if FetchQuoteDetails has not run, because `_quoteStatus`
        /// is still null until then.
        /// </summary>
        public bool IsQuoteStable => _quoteStatus.Status == SynchronizationStatus.Stable;

        public void FetchQuoteDetails(SelectedSymbol[] symbols, QuoteFieldsModel fields)
        {
            _quoteFetcher = new QuoteFetcher(symbols);
            _quoteStatus = new CombinedSynchronizationStatus(_quoteFetcher, fields);
            _statusDisplay.StatusSource = _quoteStatus;
            _quoteStatus.PropertyChanged += OnQuotePropertyChanged;
            _quoteFetcher.Start();
        }

        private void OnQuotePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The event comes from the combined status, but the outcome is decided by the
            // fetcher's own status.
            if (_quoteFetcher.Status == SynchronizationStatus.Stable)
            {
                SetResult(true);
            }
            else if (_quoteFetcher.Status == SynchronizationStatus.Failed)
            {
                SetResult(false);
            }
        }

        private void OnMatrixPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            if (_matrixFetcher.Status == SynchronizationStatus.Stable)
            {
                // The results are copied into a new list at the moment the fetch becomes Stable.
                _curveDates = new List<ForwardCurveDate>(_matrixFetcher.Results);
                SetResult(true);
            }
            else if (_matrixFetcher.Status == SynchronizationStatus.Failed)
            {
                SetResult(false);
            }
        }

        private void OnMoneynessPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            if (_moneynessDatesFetcher.Status == SynchronizationStatus.Stable)
            {
                _moneynessDates = new List<MoneynessContract>(_moneynessDatesFetcher.Results);
                SetResult(true);
            }
            else if (_moneynessDatesFetcher.Status == SynchronizationStatus.Failed)
            {
                SetResult(false);
            }
        }

        public IEnumerable<ForwardCurveDate> CurveDates => _curveDates;

        public IEnumerable<MoneynessContract> MoneynessDates => _moneynessDates;

        private void OnCancelButtonClick(object sender, RoutedEventArgs args)
        {
            // Workers are disposed before the dialog closes.
            InternalDispose();
            SetResult(false);
        }

        private void SetResult(bool result)
        {
            // This guard stops a status change that arrives after Close from setting DialogResult
            // again. The first Stable or Failed wins.
            if (IsVisible)
            {
                DialogResult = result;
                Close();
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Returns the first non-null message in the order quote, matrix, moneyness, uploader.
        /// Returns null if no worker was created or none has a message.
        /// </summary>
        public string ErrorMessage =>
            _quoteFetcher?.ErrorMessage ??
            _matrixFetcher?.ErrorMessage ??
            _moneynessDatesFetcher?.ErrorMessage ??
            _pricesUploader?.ErrorMessage;


        /// <summary>
        /// Disposes the matrix and quote fetchers if they exist. The cancel handler calls this.
        /// </summary>
        private void InternalDispose()
        {
            _matrixFetcher?.Dispose();
            _quoteFetcher?.Dispose();
        }
    }
}
