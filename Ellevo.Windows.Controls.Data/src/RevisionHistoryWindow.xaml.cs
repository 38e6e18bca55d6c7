/*
 * Shows the revision history of one user-defined formula and tracks how loading it went. The
 * constructor starts the first load, and the refresh button starts later ones. Each load asks the
 * connection's user-defined symbols facet for revisions and publishes them newest first through
 * the Revisions dependency property. It reports progress through Status and ErrorMessage with
 * PropertyChanged. Replacing TokenSource cancels the wait of a load that is still running.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using QuadeRex;
using QuadeRex.Collections;
using QuadeRex.Diagnostics;
using Ellevo.Data;
using Ellevo.Presentation;

namespace Ellevo.Windows.Controls.Data
{
    public partial class RevisionHistoryWindow : Window, WithSynchronizationStatus
    {
        /// <summary>
        /// Connection, udf and definition go through ThrowIfNull, but description does not, so it
        /// may be null. The first load starts without being awaited, so the window opens while
        /// revisions are still loading.
        /// </summary>
        public RevisionHistoryWindow(MarketConnection connection, string udf, string definition, string description)
        {
            connection.ThrowIfNull(nameof(connection));
            udf.ThrowIfNull(nameof(udf));
            definition.ThrowIfNull(nameof(definition));

            _connection = connection;
            Udf = udf;
            Definition = definition;
            Description = description;
            InitializeComponent();
            RefreshAsync();
        }

        public static readonly DependencyProperty RevisionsProperty;

        public string Udf { get; }

        public string Definition { get; }

        public string Description { get; }

        /// <summary>
        /// Backed by a dependency property, so XAML bindings follow each reassignment. Failure
        /// paths assign an empty sequence, not null.
        /// </summary>
        public IEnumerable<UserDefinedFormulaRevision> Revisions
        {
            get => (IEnumerable<UserDefinedFormulaRevision>)GetValue(RevisionsProperty);
            set => SetValue(RevisionsProperty, value);
        }

        public SynchronizationStatus Status { get; private set; }

        public string ErrorMessage { get; private set; }

        public event PropertyChangedEventHandler PropertyChanged;

        static RevisionHistoryWindow()
        {
            var h = new PropertyHelper<RevisionHistoryWindow>();
            h.Register<IEnumerable<UserDefinedFormulaRevision>>(ref RevisionsProperty, nameof(Revisions));
        }

        /// <summary>
        /// Assigning a different source cancels and disposes the previous one. Assigning the same
        /// instance again does nothing.
        /// </summary>
        private CancellationTokenSource TokenSource
        {
            get => _tokenSource;
            set
            {
                if (_tokenSource != value)
                {
                    if (_tokenSource != null)
                    {
                        _tokenSource.Cancel();
                        _tokenSource.Dispose();
                    }

                    _tokenSource = value;
                }
            }
        }

        /// <summary>
        /// Steps run in this order: set a new token source, report NotStarted, look up the facet,
        /// start the query, wait, then publish the revisions and the status.
        /// </summary>
        private async Task RefreshAsync()
        {
            TokenSource = new CancellationTokenSource();
            SetStatus(SynchronizationStatus.NotStarted);
            var facet = _connection.AsFacet<UserDefinedSymbolsFacet>();
            // With no facet there is nothing to query, so the load fails at once with an empty
            // list.
            if (facet == null)
            {
                Revisions = EmptyEnumerable<UserDefinedFormulaRevision>.Instance;
                SetStatus(SynchronizationStatus.Failed, @"Loading revisions is not supported.");
                return;
            }

            var query = facet.GetFormulaRevisions(Udf);
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(5));
                // The wait uses whichever token source is current at this moment, so a newer
                // refresh that replaces TokenSource cancels it.
                await query.WaitAsync().WithCancellation(_tokenSource.Token);
                // The comparer swaps x and y, so a revision updated later sorts before an earlier
                // one. A null result becomes an empty sequence.
                Revisions = (query.Result?.ToSortedList((x, y) => y.UpdateDateUtc.CompareTo(x.UpdateDateUtc)) ?? EmptyEnumerable<UserDefinedFormulaRevision>.Instance);
                SetStatus(SynchronizationStatus.Succeeded);
            }
            catch (Exception e)
            {
                Revisions = EmptyEnumerable<UserDefinedFormulaRevision>.Instance;
                SetStatus(SynchronizationStatus.Failed, errorMessage: e.Message ?? @"Failed to load revisions");
            }
            finally
            {
                // Runs on success, failure and cancellation alike, so the query is disposed once
                // the load is over.
                query?.Dispose();
            }
        }

        /// <summary>
        /// Status is always announced. ErrorMessage is announced only when it changes, and a call
        /// without a message clears an earlier error.
        /// </summary>
        private void SetStatus(SynchronizationStatus status, string errorMessage = null)
        {
            Status = status;
            bool msgChanged = ErrorMessage != errorMessage;
            ErrorMessage = errorMessage;
            PropertyChanged?.Invoke(this, WithSynchronizationStatusHelpers.StatusPropertyArgs);
            if (msgChanged)
            {
                PropertyChanged?.Invoke(this, WithSynchronizationStatusHelpers.ErrorMessagePropertyArgs);
            }
        }

        /// <summary>
        /// Each click starts a fresh load, and that load's new token source cancels any wait still
        /// pending.
        /// </summary>
        private async void OnRefreshClicked(object sender, RoutedEventArgs e)
        {
            await RefreshAsync();
        }

        private readonly MarketConnection _connection;
        private CancellationTokenSource _tokenSource;
    }
}
