/*
 * Shows a window listing symbol data updates grouped by table, uploads the ones marked Ready on
 * request, and reports progress. The constructor flattens the table packs and counts the Ready
 * updates. The Start/Cancel button runs StartUploadingAsync, which authenticates, fetches key info
 * per table in turn, and launches one SingleUploadAsync task per Ready update; each finished
 * upload calls UpdateProgress. A shared CancellationTokenSource lets the button, a slow-upload
 * timer prompt or closing the window cancel the run. When uploads end, State becomes Finished, and
 * OnClosing records whether the user asked for a forced refresh.
 */
namespace Storm.Ui {
	using System;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.Linq;
	using System.Threading;
	using System.Threading.Tasks;
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Data;
	using System.Windows.Media;
	using Ellevo.Connectivity.AvalancheClient;
	using Ellevo.Connectivity.IpcClient;
	using QuadeRex.Authentication;
	using QuadeRex.Collections;
	using QuadeRex.Diagnostics;
	using Ellevo.Data;
	using Ellevo.Windows.Controls;
	using Storm.DataSource;
	using LiveTableExtensions = Storm.LiveTableExtensions;

	public partial class SymbolDataUpdatesDisplay : Window {

		/// <summary>
		/// These back the bindable State, HasUploads, Progress and RefreshConflictsExist
		/// properties; note that UploadStateProperty is registered under the name "State", which is
		/// the name bindings must use.
		/// </summary>
		public static readonly DependencyProperty UploadStateProperty;
		public static readonly DependencyProperty HasUploadsProperty;
		public static readonly DependencyProperty ProgressProperty;
		public static readonly DependencyProperty RefreshConflictsExistProperty;

		/// <summary>
		/// Both values are in milliseconds: each table gets 60 s to return key info, and 30 s may
		/// pass without any upload finishing before the user is asked whether to cancel.
		/// </summary>
		private const int _keyInfoFetchTimeout = 60000;
		private const int _maxTimeoutBetweenSuccessiveUpdates = 30000;
        /// <summary>
        /// Set once in the constructor to the number of Ready updates; together with
        /// _uploadsFinished it forms the Progress ratio.
        /// </summary>
        private int _uploadsCount;
        private int _uploadsFinished;
		/// <summary>
		/// Stays null until StartUploadingAsync creates it; the button, the timer handler and
		/// OnClosing all test for null before cancelling.
		/// </summary>
		private CancellationTokenSource _tokenSource;
        /// <summary>
        /// Null until OnLoaded runs, so handlers that can fire earlier use ?. on it.
        /// </summary>
        private ICollectionView _updatesView;
        private System.Windows.Forms.Timer _uploadTimer;
        private readonly string _slowUploadMessage = "Upload operation apears to be taking longer than expected.\n" +
                                                     "Do you want to cancel the upload?";
        private readonly string _onUploadInterruptMessage = "Upload is currently in progress.\n" +
                                                            "Do you want to cancel the operation?";
        /// <summary>
        /// Sticky flag: once any upload fails, the progress bar and text stay red for the rest of
        /// the run.
        /// </summary>
        private bool anyUploadFailed;
        /// <summary>
        /// Set when the window is hidden during an upload, so OnClosing skips the interrupt prompt.
        /// </summary>
        private bool _hideClicked;

        static SymbolDataUpdatesDisplay() {
			UploadStateProperty = DependencyProperty.Register("State", typeof(UploadState), typeof(SymbolDataUpdatesDisplay));
			HasUploadsProperty = DependencyProperty.Register("HasUploads", typeof(bool), typeof(SymbolDataUpdatesDisplay));
			ProgressProperty = DependencyProperty.Register("Progress", typeof(double), typeof(SymbolDataUpdatesDisplay));
			RefreshConflictsExistProperty = DependencyProperty.Register("RefreshConflictsExist", typeof(bool), typeof(SymbolDataUpdatesDisplay));
		}

		public UploadState State {
            get { return (UploadState)GetValue(UploadStateProperty); }
            set { SetValue(UploadStateProperty, value); }
		}

        public bool HasUploads {
            get { return (bool)GetValue(HasUploadsProperty); }
            set { SetValue(HasUploadsProperty, value); }
		}

        public double Progress {
            get { return (double)GetValue(ProgressProperty); }
            set { SetValue(ProgressProperty, value); }
		}

		public bool RefreshConflictsExist {
			get { return (bool)GetValue(RefreshConflictsExistProperty); }
			set { SetValue(RefreshConflictsExistProperty, value); }
		}

		/// <summary>
		/// Assigned only in OnClosing.
		/// </summary>
		public bool UserForcingRefresh { get; private set; }

        /// <summary>
        /// The per-table groups are kept because key info is fetched once per table and refresh
        /// conflicts are judged per table.
        /// </summary>
        public IEnumerable<TableUpdatePack> TableUpdatePacks { get; }
		public IEnumerable<SymbolDataUpdate> Updates { get; }

		public SymbolDataUpdatesDisplay(IEnumerable<TableUpdatePack> updates) {
            // ToList materialises the flattened updates, so the same objects are subscribed,
            // counted and shown. Only updates that are Ready at construction count toward
            // progress: for example, 5 updates with 3 Ready give _uploadsCount 3 and HasUploads
            // true.
            TableUpdatePacks = updates ?? throw new ArgumentNullException(nameof(updates));
			Updates = TableUpdatePacks.SelectMany(x => x.Updates).ToList();
            foreach (var update in Updates.Where(u => u.Status == UpdateStatus.Ready)) {
                update.PropertyChanged += OnUpdateChange;
            }
            _uploadsCount = Updates.Count(update => update.Status == UpdateStatus.Ready);
			HasUploads = _uploadsCount > 0;
			Loaded += OnLoaded;
			InitializeComponent();
			// Bindings in the markup resolve against this window's own properties.
			DataContext = this;
		}

        /// <summary>
        /// Any property change on a subscribed update re-sorts the view, because sorting depends on
        /// Status and Message. When an update reaches Success or Error while the timer runs, Stop
        /// then Start restarts the interval, so the timer measures the time since the last finished
        /// upload.
        /// </summary>
        private void OnUpdateChange(object sender, PropertyChangedEventArgs e) {
            if (sender is SymbolDataUpdate u) {
                if (u.Status == UpdateStatus.Success || u.Status == UpdateStatus.Error) {
                    if (_uploadTimer != null && _uploadTimer.Enabled) {
                        _uploadTimer.Stop();
                        _uploadTimer.Start();
                    }
                }
            }
            _updatesView?.Refresh();
        }

		private void OnLoaded(object sender, RoutedEventArgs e) {
            // DateTime.MinValue is treated as "no date".
            bool HasDisplayableDate(SymbolDataUpdate update) => update.OnDate != DateTime.MinValue;

			// Unsubscribing makes this setup run only once.
			Loaded -= OnLoaded;
			_updatesView = CollectionViewSource.GetDefaultView(Updates);
            // Default order is Status descending, with Message ascending breaking ties.
            _updatesView.SortDescriptions.Add(new SortDescription("Status", ListSortDirection.Descending));
            _updatesView.SortDescriptions.Add(new SortDescription("Message", ListSortDirection.Ascending));

            // Hides the date column when no update carries a real date.
            if(!Updates.Any(HasDisplayableDate)) {
                _onDateColumn.Visibility = Visibility.Collapsed;
            }

            _dataGrid.Sorting += CustomSort;

            // A OneTime binding renders each date once, using the current culture.
            _onDateColumn.Binding = new Binding("OnDate") {
				Mode = BindingMode.OneTime,
                Converter = new DateStringConverter(),
                ConverterCulture = System.Globalization.CultureInfo.CurrentCulture
			};
			_progressText.Text = _uploadsCount > 0 ?
				$"{_uploadsCount} uploads to make" :
				"Nothing to be uploaded";
		}

        /// <summary>
        /// Handles only the Status header. It replaces the grid's single-key sort with a two-key
        /// toggle in which Message runs opposite to Status. Setting e.Handled stops the grid's own
        /// sort; other columns sort normally.
        /// </summary>
        private void CustomSort(object sender, DataGridSortingEventArgs e)
        {
            //when clicking in Status Headers
            if(e.Column == _statusColumn)
            {
                var sc = _updatesView.SortDescriptions;
                sc.Clear();

                // The column's SortDirection starts as null, so the first click takes the else
                // branch and sorts Status ascending.
                if(_statusColumn.SortDirection == ListSortDirection.Ascending)
                {
                    sc.Add(new SortDescription("Status", ListSortDirection.Descending));
                    sc.Add(new SortDescription("Message", ListSortDirection.Ascending));
                    _statusColumn.SortDirection = ListSortDirection.Descending;
                }
                else
                {
                    sc.Add(new SortDescription("Status", ListSortDirection.Ascending));
                    sc.Add(new SortDescription("Message", ListSortDirection.Descending));
                    _statusColumn.SortDirection = ListSortDirection.Ascending;
                }
                e.Handled = true;
            }
        }

		/// <summary>
		/// Marks the update InProgress and awaits the upload, then reads the outcome from the
		/// task's Status. Faulted sets Error with the first inner exception's message, completion
		/// sets Success, and cancellation sets Cancelled. Only Error counts as a failure in
		/// UpdateProgress.
		/// </summary>
		private async Task SingleUploadAsync(
                string server, string environmentId,
                AuthData authData, SymbolDataUpdate update,
                LiveTableExtensions.TableKeyInfo keyInfo,
                CancellationToken token) {
			update.Status = UpdateStatus.InProgress;
            _updatesView.Refresh();

            Task upload = UpdateManager.UpdateSymbolDataAsync(server, environmentId, authData, update, keyInfo, token);

            try {
                // The catch logs the exception, so the task this method returns completes normally
                // and does not fault Task.WhenAll in StartUploadingAsync.
                await upload;
            } catch (Exception e) {
				TraceExt.TraceError(nameof(SymbolDataUpdate), "Upload error", e.ToString());
			}
			switch (upload.Status) {
				case TaskStatus.Faulted:
					var exc = upload.Exception.InnerExceptions.FirstOrDefault();
                    update.Status = UpdateStatus.Error;
					update.Message = exc.Message;
					break;
				case TaskStatus.RanToCompletion:
                    update.Status = UpdateStatus.Success;
					break;
				case TaskStatus.Canceled:
                    update.Status = UpdateStatus.Cancelled;
					break;
			}
			UpdateProgress(update.Status == UpdateStatus.Error);
		}

		/// <summary>
		/// Counts one more finished update and redraws progress. It does nothing once the window is
		/// no longer loaded. Example: after 2 of 8 finish, Progress is 0.25 and the title reads
		/// "Upload 25%".
		/// </summary>
		private void UpdateProgress(bool uploadFailed) {
			if (!IsLoaded) return;
			_uploadsFinished++;
			Progress = (double)_uploadsFinished / _uploadsCount;
			Title = $"Upload {(int)(Progress * 100)}%";
			_progressText.Text = $"Uploaded {_uploadsFinished} out of {_uploadsCount} ...";
			// Switches from the moving runner set at Start to a static bar sized by Progress.
			_progressBar.AnimationStyle = ProgressAnimationStyle.Static;
			_progressBar.RunnerSize = Progress;
			anyUploadFailed |= uploadFailed;
			var runnerColor = anyUploadFailed ? Brushes.Red : Brushes.Green;
			_progressBar.Foreground = runnerColor;
			_progressText.Foreground = anyUploadFailed ? Brushes.Red : Brushes.DimGray;
            _updatesView?.Refresh();
		}

		/// <summary>
		/// Exposes the upload run so a caller can await it after the dialog closes.
		/// </summary>
		public Task Uploading { get; private set; }

        /// <summary>
        /// One button serves as Start in Initial and as Cancel in InProgress.
        /// </summary>
        private void OnStartCancelClick(object sender, RoutedEventArgs e) {
            switch(State) {
                case UploadState.Initial:
                    _progressBar.AnimationStyle = ProgressAnimationStyle.Linear;
                    // A linear runner of size 0.3 shows activity until the first update finishes.
                    _progressBar.RunnerSize = 0.3;
                    State = UploadState.InProgress;
                    Uploading = StartUploadingAsync();
                    break;

                case UploadState.InProgress:
                    if(_tokenSource != null) {
                        _tokenSource.Cancel();
                        // Disabling the button stops repeated cancel clicks; running uploads
                        // observe the token.
                        _startCancelBtn.IsEnabled = false;
                    } else {
                        TraceExt.TraceInfo(nameof(SymbolDataUpdate),
                                           "Upload didn't even start, nothing to cancel",
                                           (string)null);
                    }
                    break;

                default:
                    TraceExt.TraceWarning(nameof(SymbolDataUpdate),
                                          "Start/Cancel button should be hidden unless State is Initial or InProgress",
                                          (string)null);
                    break;
            }
        }

        private void OnUploadTimeout(object o, EventArgs args)
        {
            // Stopping first prevents more ticks while the modal box is open. Only OnUpdateChange
            // restarts a running timer, so after this handler the prompt is not shown again in the
            // same run.
            _uploadTimer.Stop();

            if (State != UploadState.InProgress || _tokenSource == null || _tokenSource.IsCancellationRequested) {
                TraceExt.TraceWarning(nameof(SymbolDataUpdate),
                                      "Upload timeout. Upload didn't even start or it's cancelling already");
                return;
            }
            else {
                TraceExt.TraceInfo(nameof(SymbolDataUpdate),
                                   "Upload taking too much, asking user if he wants to keep on waiting.");
                MessageBoxResult result = MessageBox.Show(_slowUploadMessage, "Slow Upload",
                                                          MessageBoxButton.YesNoCancel, MessageBoxImage.Question);

                // Yes cancels; No and Cancel both keep waiting.
                if (result == MessageBoxResult.Yes) {
                    _tokenSource?.Cancel();
                }
            }
        }

        /// <summary>
        /// Tables are handled one after another: each table's key info is awaited before its
        /// uploads start. Those uploads then run while later tables fetch key info. A failure for
        /// one table marks its Ready updates as errors and moves on. A failure outside the table
        /// loop, such as missing authentication, marks every still-Ready update as an error. State
        /// always ends as Finished.
        /// </summary>
        private async Task StartUploadingAsync() {
			try {
                using(_tokenSource = new CancellationTokenSource()) {
                    List<Task> uploads = new List<Task>();
                    using(var authData = await DataSourceManager.Instance.GetAuthData(default)) {
						if (!(authData?.IsValid ?? false)) {
							throw new InvalidOperationException("Authentication data not available.");
						}
						foreach (var updatesPerTable in TableUpdatePacks) {
							// The snapshot keeps the set fixed while statuses change.
							var readyUpdates = updatesPerTable.Updates.Where(update => update.Status == UpdateStatus.Ready).ToList();
							if (readyUpdates.IsEmpty()) continue;
							try {
								// Once cancelled, the remaining tables are marked Cancelled
								// instead of fetched.
								if (_tokenSource.IsCancellationRequested) {
									SetStatus(readyUpdates, UpdateStatus.Cancelled);
									continue;
								}
								SetStatus(readyUpdates, UpdateStatus.FetchingKeyInfo);
								var keyInfo = await FetchKeyInfoAsync(updatesPerTable);
								var (server, envId) = GetServer();
								// AddRange enumerates the Select, which starts every upload for
								// this table immediately.
								uploads.AddRange(readyUpdates.Select(update => SingleUploadAsync(server, envId, authData, update, keyInfo, _tokenSource.Token)));
							} catch (Exception e) {
								TraceExt.TraceError(nameof(SymbolDataUpdate), e.ToString());
								SetErrors(readyUpdates, e.Message);
								continue;
							}
						}

                        // The System.Windows.Forms timer raises Tick on the UI thread, so the
                        // handler can show a message box directly.
                        _uploadTimer = new System.Windows.Forms.Timer();
                        _uploadTimer.Tick += OnUploadTimeout;
                        _uploadTimer.Interval = _maxTimeoutBetweenSuccessiveUpdates;

                        using (_uploadTimer) {
                            _uploadTimer.Start();

                            await Task.WhenAll(uploads);
                        }

                        // Evaluated only when the run gets this far without an exception.
                        RefreshConflictsExist = TableUpdatePacks.Any(HasRefreshConflict);
                    }
                }
			} catch(Exception e) {
				TraceExt.TraceError(nameof(SymbolDataUpdate), e.ToString());
				SetErrors(Updates.Where(update => update.Status == UpdateStatus.Ready).ToList(), e.Message);
            } finally {
                State = UploadState.Finished;
            }
        }

        /// <summary>
        /// Uses the pack's first update's symbol to stand for the whole table. It throws if the
        /// pack is empty or the symbol is null, and the caller records that error. Racing against
        /// Task.Delay gives a TimeoutException if no key info arrives within 60 s.
        /// </summary>
        private async Task<LiveTableExtensions.TableKeyInfo> FetchKeyInfoAsync(TableUpdatePack tablePack) {
			SymbolDataUpdate update = tablePack.Updates.FirstOrDefault() ?? throw new NullReferenceException("Nothing to update.");
			var symbol = update.Symbol ?? throw new NullReferenceException("Missing symbols");
			var conn = await DataSourceManager.Instance.GetConnection(default);
			TraceExt.TraceInfo(nameof(SymbolDataUpdate), "Fetching key info for " + symbol);
			Task<LiveTableExtensions.TableKeyInfo> keyInfoTask = LiveTableExtensions.GetTableKeyInfo(conn.MarketConnection, symbol);
			var t = await Task.WhenAny(keyInfoTask, Task.Delay(_keyInfoFetchTimeout));
			if (t == keyInfoTask) return keyInfoTask.Result;
			else throw new TimeoutException("Unable to obtain key info. Server is taking too long to respond.");
		}

		/// <summary>
		/// Only Cancelled counts as finished for progress; other statuses are intermediate.
		/// </summary>
		private void SetStatus(IEnumerable<SymbolDataUpdate> updates, UpdateStatus status)
		{
			if (status == UpdateStatus.Cancelled) {
				updates.Iter(update => {
                    update.Status = status;
                    UpdateProgress(false);
                });
			} else {
				updates.Iter(update => update.Status = status);
			}
		}

		/// <summary>
		/// Each errored update counts as one finished, failed upload.
		/// </summary>
		private void SetErrors(IEnumerable<SymbolDataUpdate> updates, string message) {
			foreach (var update in updates) {
				update.SetError(message);
				UpdateProgress(true);
			}
		}

		/// <summary>
		/// A table conflicts when it is part of the refresh and the uploads had mixed results. For
		/// example, 2 Success and 1 Error gives true, while all Error gives false.
		/// </summary>
		private bool HasRefreshConflict(TableUpdatePack updatesPerTable) {
			return updatesPerTable.TableIncludedInRefresh &&
                updatesPerTable.Updates.Any(update => update.Status == UpdateStatus.Success) &&
                updatesPerTable.Updates.Any(update => update.Status == UpdateStatus.Error || update.Status == UpdateStatus.Cancelled);
		}

        private (string serverString, string environmentId) GetServer() {
            var serverSet = DataSourceManager.Instance.ServerSet;
            var server = serverSet?.AvalancheServerStrings?.FirstOrDefault();
            var environmentId = serverSet?.Environment?.Id;

            if (string.IsNullOrEmpty(server)) {
                TraceExt.TraceError(nameof(SymbolDataUpdate), "Server string is empty.");
                throw new Exception("Unable to upload data, \"Mv.Connectivity.AvalancheClient\" server configuration missing");
            } else if (!server.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                       !server.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) {
                TraceExt.TraceWarning(nameof(SymbolDataUpdate), "Server string without prefix - " + server, "Defaulting to https...");
                server = "https://" + server;
            }

            return (server, environmentId);
        }

        /// <summary>
        /// Hiding during an upload closes the window without the prompt and leaves the uploads
        /// running.
        /// </summary>
        private void OnHideCancelClick(object sender, RoutedEventArgs e) {
            if (State == UploadState.InProgress) {
                _hideClicked = true;
            }
            Close();
		}

        /// <summary>
        /// Prompts only when the window is closed another way during an upload. Cancel keeps the
        /// window open, Yes cancels the uploads and closes, and No closes while the uploads
        /// continue. A forced refresh is recorded only if the run finished and the checkbox is
        /// checked.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e) {
			base.OnClosing(e);
            //case CLOSE WITH "X"
            if (_tokenSource != null && !_hideClicked && State == UploadState.InProgress) {
                var result = MessageBox.Show(_onUploadInterruptMessage, "Upload in progress", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);

                if (result == MessageBoxResult.Cancel) {
                    e.Cancel = true;
                    return;
                }
                if (result == MessageBoxResult.Yes && (State == UploadState.InProgress)) {
                    _tokenSource.Cancel();
                }
            }
            UserForcingRefresh = State == UploadState.Finished && _enforceRefreshCheckBox.IsChecked.GetValueOrDefault();
			TraceExt.TraceInfo(nameof(SymbolDataUpdate),
							$"Closing the UpdatesDisplay dialog. User {(UserForcingRefresh ? "is" : "is not")} forcing refresh");
		}

		/// <summary>
		/// State moves from Initial to InProgress to Finished, and the button logic relies on that
		/// order.
		/// </summary>
		public enum UploadState {
			Initial,
			InProgress,
			Finished
		}
	}
}
