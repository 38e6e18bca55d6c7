/*
 * Drives a WPF dialog that lists the spreadsheet uploads queued per sheet, starts them and tracks
 * their progress. AddUpdates loads the sheets, counts the waiting uploads and subscribes to each
 * sheet's statistics event. The Start/Hide button runs UploadAll, which starts one UploadAsync
 * task per table that passes the type filter, while OnSheetUploadStatsChanged turns each counter
 * change into a percentage. One CancellationTokenSource and one timer are created per run, and
 * both are disposed when the run ends or is cancelled. The range handlers hide the window to show
 * a modal RangeModifier, and the ShowDialog override then reopens this window.
 */
using Microsoft.Office.Interop.Excel;
using QuadeRex.Diagnostics;
using Ellevo.Presentation;
using Ellevo.Windows.Controls.Data;
using Storm.DataSource;
using Storm.Layout;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using TextBox = System.Windows.Controls.TextBox;

namespace Storm.Ui.Upload
{
    public partial class UploadWindow
    {
        /// <summary>
        /// Routed commands whose parameter is a TableUploads. The constructor binds them to
        /// handlers that select the table's Excel range or let the user resize it.
        /// </summary>
        public static RoutedCommand HighlightRangeCommand { get; } = new RoutedCommand("Highlight Range", typeof(UploadWindow));
        public static RoutedCommand ChangeRangeCommand { get; } = new RoutedCommand("Change Range", typeof(UploadWindow));
        /// <summary>
        /// Windows Forms timer intervals are in milliseconds, so this is 40 seconds after the
        /// upload tasks have been started.
        /// </summary>
        private const int __maxTimeoutBetweenSuccessiveUpdates = 40000;
        private const string __slowUploadMessage = "Upload operation apears to be taking longer than expected.\nDo you want to cancel the upload?";
        private const string __onUploadInterruptMessage = "Upload is currently in progress.\nDo you want to cancel the operation?";

        /// <summary>
        /// Label and value pairs for choosing the type filter. "All" maps to Unknown, which both
        /// the view predicate in AddUpdates and UploadAll treat as letting every table type
        /// through.
        /// </summary>
        public static KeyValuePair<string, UploadableTableType>[] UploadTypes { get; } = new[]
        {
            new KeyValuePair<string, UploadableTableType>("All",                    UploadableTableType.Unknown),
            new KeyValuePair<string, UploadableTableType>("Historic",               UploadableTableType.Historic),
            new KeyValuePair<string, UploadableTableType>("Table",                  UploadableTableType.Table),
            new KeyValuePair<string, UploadableTableType>("Curve (Time) Series",    UploadableTableType.CurveSeries),
            new KeyValuePair<string, UploadableTableType>("Symbol Properties",      UploadableTableType.SymbolProperties)
        };

        /// <summary>
        /// Each key is the only way to write its read-only dependency property from inside the
        /// class. Readers use the public DependencyProperty with the matching name.
        /// </summary>
        private static readonly DependencyPropertyKey __statusPropertyKey;
        private static readonly DependencyPropertyKey __progressPropertyKey;
        private static readonly DependencyPropertyKey __sheetUploadsPropertyKey;
        private static readonly DependencyPropertyKey __uploadsCountPropertyKey;
        private static readonly DependencyPropertyKey __successfulUploadsCount;
        private static readonly DependencyPropertyKey __failedUploadsCountPropertyKey;
        private static readonly DependencyPropertyKey __statusDescriptionPropertyKey;
        private static readonly DependencyPropertyKey __finishedUploadsCountPropertyKey;
        private static readonly DependencyPropertyKey __symbolWidthPropertyKey;
        private static readonly DependencyPropertyKey __cancelledCountPropertyKey;
        private static readonly DependencyPropertyKey __loadingCountPropertyKey;
        private static readonly DependencyPropertyKey __selectedSymbolUploadsCountPropertyKey;

        public static readonly DependencyProperty StatusProperty;
        public static readonly DependencyProperty ProgressProperty;
        public static readonly DependencyProperty SheetUploadsProperty;
        public static readonly DependencyProperty UploadsCountProperty;
        public static readonly DependencyProperty SuccessfulUploadsCountProperty;
        public static readonly DependencyProperty FailedUploadsCountProperty;
        public static readonly DependencyProperty StatusDescriptionProperty;
        public static readonly DependencyProperty FinishedUploadsCountProperty;
        public static readonly DependencyProperty SymbolWidthProperty;
        public static readonly DependencyProperty UploadTypeFilterProperty;
        public static readonly DependencyProperty CancelledCountProperty;
        public static readonly DependencyProperty LoadingCountProperty;
        public static readonly DependencyProperty ShowUpAfterHidingProperty;
        public static readonly DependencyProperty BatchUploadsProperty;
        public static readonly DependencyProperty IgnoreErrorsWhenBatchingProperty;
        public static readonly DependencyProperty SelectedSymbolUploadsCountProperty;

        internal static readonly DependencyProperty SelectedTableUploadsProperty;

        /// <summary>
        /// Read-only properties are registered together with their keys. The writable ones get
        /// defaults: the filter starts at Unknown and calls OnUploadTypeFilterChanged,
        /// ShowUpAfterHiding is true, BatchUploads is false and IgnoreErrorsWhenBatching is true.
        /// CS0618 is the obsolete-member warning, and it is muted only around these helper calls.
        /// </summary>
        static UploadWindow()
        {
            var propertyHelper = default(PropertyHelper<UploadWindow>);
            propertyHelper = propertyHelper
#pragma warning disable CS0618
                .RegisterReadOnly<UploadWindowStatus>(ref __statusPropertyKey,                  ref StatusProperty,                     "Status"                         )
                .RegisterReadOnly<double>(ref __progressPropertyKey,                ref ProgressProperty,                   "Progress"                       )
                .RegisterReadOnly<ReadOnlyObservableCollection<SheetUploads>>(ref __sheetUploadsPropertyKey,            ref SheetUploadsProperty,               "SheetUploads"                   )
                .RegisterReadOnly<int>(ref __uploadsCountPropertyKey,            ref UploadsCountProperty,               "UploadsCount"                   )
                .RegisterReadOnly<int>(ref __successfulUploadsCount,             ref SuccessfulUploadsCountProperty,     "SuccessfulUploadsCount"         )
                .RegisterReadOnly<int>(ref __failedUploadsCountPropertyKey,      ref FailedUploadsCountProperty,         "FailedUploadsCount"             )
                .RegisterReadOnly<int>(ref __finishedUploadsCountPropertyKey,    ref FinishedUploadsCountProperty,       "FinishedUploadsCount"           )
                .RegisterReadOnly<int>(ref __cancelledCountPropertyKey,          ref CancelledCountProperty,             "CancelledCount"                 )
                .RegisterReadOnly<int>(ref __loadingCountPropertyKey,            ref LoadingCountProperty,               "LoadingCount"                   )
                .RegisterReadOnly<string>(ref __statusDescriptionPropertyKey,       ref StatusDescriptionProperty,          "StatusDescription"              )
                .RegisterReadOnly<double>(ref __symbolWidthPropertyKey,             ref SymbolWidthProperty,                "SymbolWidth"                    )
                .RegisterReadOnly<int>(ref __selectedSymbolUploadsCountPropertyKey, ref SelectedSymbolUploadsCountProperty, "SelectedSymbolUploadsCount"  )

                .Register<TableUploads>(ref SelectedTableUploadsProperty,         "SelectedTableUploads"          )
                .Register<UploadableTableType>(ref UploadTypeFilterProperty,             "UploadTypeFilter",        new PropertyMetadata(UploadableTableType.Unknown, OnUploadTypeFilterChanged))
                .Register        (ref ShowUpAfterHidingProperty,            "ShowUpAfterHiding",       true )
                .Register        (ref BatchUploadsProperty,                 "BatchUploads",            false)
                .Register        (ref IgnoreErrorsWhenBatchingProperty,     "IgnoreErrorsWhenBatching", true)
#pragma warning restore CS0618
                ;
        }

        /// <summary>
        /// The filter predicate reads UploadTypeFilter each time it runs, so refreshing each
        /// sheet's default SymbolUploads view is enough to show only the rows of the new type.
        /// </summary>
        private void OnUploadTypeFilterChanged()
        {
            foreach (SheetUploads sheet in SheetUploads)
            {
                CollectionViewSource.GetDefaultView(sheet.SymbolUploads).Refresh();
            }
        }

        /// <summary>
        /// A read-only wrapper around _sheetUploads, set once in the constructor. Callers can watch
        /// it but only AddUpdates changes its contents.
        /// </summary>
        public ReadOnlyObservableCollection<SheetUploads>
            SheetUploads => ((ReadOnlyObservableCollection<SheetUploads>)GetValue(SheetUploadsProperty));

        /// <summary>
        /// Set when the user closes the window with the title-bar button during an upload and
        /// chooses to let the upload finish.
        /// </summary>
        public bool XClicked { get; private set; }


        /// <summary>
        /// Lifecycle state. AddUpdates sets Waiting or FinishedUpload, the Start button sets
        /// Uploading, and Cancel or the end of UploadAll sets FinishedUpload. Closing from the
        /// Close/Cancel button sets Closed.
        /// </summary>
        public UploadWindowStatus
            Status
        {
            get { return ((UploadWindowStatus)GetValue(StatusProperty)); }
            private set { SetValue(__statusPropertyKey, value); }
        }
    
        /// <summary>
        /// Number of uploads counted by AddUpdates, that is, uploads that were Waiting inside
        /// tables that were also Waiting. It is the denominator for Progress.
        /// </summary>
        public int
            UploadsCount
        {
            get { return ((int)GetValue(UploadsCountProperty)); }
            private set { SetValue(__uploadsCountPropertyKey, value); }
        }

        public UploadableTableType
            UploadTypeFilter
        {
            get { return ((UploadableTableType)GetValue(UploadTypeFilterProperty)); }
            set { SetValue(UploadTypeFilterProperty, value); }
        }

        [Saveable]
        public bool
            ShowUpAfterHiding
        {
            get { return ((bool)GetValue(ShowUpAfterHidingProperty)); }
            set { SetValue(ShowUpAfterHidingProperty, value); }
        }

        [Saveable]
        public bool
            BatchUploads
        {
            get { return ((bool)GetValue(BatchUploadsProperty)); }
            set { SetValue(BatchUploadsProperty, value); }
        }

        /// <summary>
        /// Setting DialogResult to true marks the dialog as accepted, so ShowDialog returns true.
        /// </summary>
        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        [Saveable]
        public bool
            IgnoreErrorsWhenBatching
        {
            get { return ((bool)GetValue(IgnoreErrorsWhenBatchingProperty)); }
            set { SetValue(IgnoreErrorsWhenBatchingProperty, value); }
        }

        /// <summary>
        /// Marking the key as handled stops Enter and Escape from also reaching the dialog's
        /// default or cancel handling.
        /// </summary>
        private void OnBulkReasonKeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Return:
                    e.Handled = true;
                    ApplyBulkReasonChange();
                    break;

                case Key.Escape:
                    e.Handled = true;
                    // Escape drops the typed reason and takes keyboard focus away without changing
                    // any selected row.
                    _bulkReasonChangeBox.Clear();
                    Keyboard.ClearFocus();
                    break;
            }
        }

        private void OnChangeBulkReasonClick(object sender, RoutedEventArgs e)
        {
            ApplyBulkReasonChange();
        }

        /// <summary>
        /// Writes the typed reason to every selected row of the DataGrid that FindVisualChild
        /// returns under the tab control. Rows whose SupportsReason is false are skipped, and the
        /// foreach cast requires every selected item to be a SymbolDataUpload. An empty box is
        /// applied as an empty reason.
        /// </summary>
        private void ApplyBulkReasonChange()
        {
            var grid = _tabControl.FindVisualChild<DataGrid>();
            var newReason = _bulkReasonChangeBox.Text;

            foreach (SymbolDataUpload dataUpload in grid.SelectedItems)
            {
                if (dataUpload.SupportsReason)
                    dataUpload.Reason = newReason;
            }
        }

        /// <summary>
        /// Percentage from 0 to 100 of uploads that have ended as successful, failed or cancelled.
        /// It is recalculated in OnSheetUploadStatsChanged.
        /// </summary>
        public double
            Progress
        {
            get { return ((double)GetValue(ProgressProperty)); }
            private set { SetValue(__progressPropertyKey, value); }
        }

        /// <summary>
        /// Only selected rows that support a reason are counted. For example, four selected rows
        /// with three supporting a reason give a count of 3, so the bulk panel is shown. A single
        /// such row hides it again.
        /// </summary>
        private void OnSymbolUploadsGridSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var grid = sender as DataGrid;
            var selectedReasonUploadsCount = grid?.SelectedItems.OfType<SymbolDataUpload>().Where(u => u.SupportsReason).Count() ?? 0;
            SelectedSymbolUploadsCount = selectedReasonUploadsCount;
            if (selectedReasonUploadsCount > 1)
            {
                // The box is cleared only when the panel goes from hidden to shown, so text typed
                // for an earlier multi-row selection does not appear for a new one.
                if (_bulkEditPanel.Visibility == Visibility.Hidden)
                {
                    _bulkReasonChangeBox.Clear();
                    _bulkEditPanel.Visibility = Visibility.Visible;
                }
            }
            else
            {
                _bulkEditPanel.Visibility = Visibility.Visible;
            }

            // This line fixes the panel's final visibility, and the branches above only decide
            // whether the box is cleared.
            _bulkEditPanel.Visibility = selectedReasonUploadsCount > 1 ? Visibility.Visible : Visibility.Hidden;
        }

        /// <summary>
        /// While uploading, the button hides the window and waits for the running upload. The
        /// callback fires only if the window is still hidden when the upload ends and
        /// ShowUpAfterHiding is on. While waiting, the same button starts the upload.
        /// </summary>
        private async void OnStartHideClick(object sender, RoutedEventArgs e)
        {
            if (Status == UploadWindowStatus.Uploading)
            {
                Hide();

                await _uploading;
               
                if (Visibility != Visibility.Visible && ShowUpAfterHiding)
                    _uploadFinishedCallback?.Invoke(this);
            }
            else if (Status == UploadWindowStatus.Waiting)
            {
                Status = UploadWindowStatus.Uploading;
                // Bulk reason edits are not offered once uploading has started.
                _bulkEditPanel.Visibility = Visibility.Hidden;
                // The task is stored so that a later Hide click can await the same run.
                _uploading = UploadAll();
            }
        }

        /// <summary>
        /// During an upload this button only cancels, and the window stays open to show the final
        /// counts. Otherwise it closes with a result that depends on the state: Waiting gives false
        /// (nothing was uploaded), FinishedUpload gives true, and any other state gives null.
        /// </summary>
        private void OnCloseCancelClick(object sender, RoutedEventArgs e)
        {
            if (Status == UploadWindowStatus.Uploading)
            {
                Cancel();
            }
            else
            {
                DialogResult =
                    Status == UploadWindowStatus.Waiting        ? false :
                    Status == UploadWindowStatus.FinishedUpload ? true  :
                    default(bool?);

                Status = UploadWindowStatus.Closed;
                Close();
            }
        }

        /// <summary>
        /// Cancelling signals the token that every UploadAsync task received. Assigning null then
        /// disposes the source through the property setter, so a second Cancel does nothing but
        /// reset Status. Status becomes FinishedUpload at once, before the upload tasks have wound
        /// down.
        /// </summary>
        private void Cancel()
        {
            if (UploadCancelTokenSource != null)
            {
                TraceExt.TraceInfo(nameof(UploadWindow), "User decided to cancel.");
                UploadCancelTokenSource.Cancel();
                UploadCancelTokenSource = null;
            }
            Status = UploadWindowStatus.FinishedUpload;
        }

        /// <summary>
        /// base.OnClosing runs first, so Closing handlers see the event before the prompt. The
        /// prompt appears only while an upload is running with a live token source, and it is
        /// skipped while a range modifier is open. Yes cancels and closes, No closes and lets the
        /// upload go on with XClicked set, and Cancel keeps the window open.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            base.OnClosing(e);
            if (Status == UploadWindowStatus.Uploading && UploadCancelTokenSource != null)
            {
                if (!_modifierOpen)
                {
                    TraceExt.TraceInfo(nameof(UploadWindow), "User clicked 'X' while upload in progress, asking if he is sure.");
                    var result = MessageBox.Show(__onUploadInterruptMessage, "Upload in progress", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                    switch (result)
                    {
                        case MessageBoxResult.Yes:
                            TraceExt.TraceInfo(nameof(UploadWindow), "User clicked 'Yes', preventing upload and closing.");
                            Cancel();
                            break;
                        case MessageBoxResult.No:
                            TraceExt.TraceInfo(nameof(UploadWindow), "User clicked 'No'. Window will close, but uploading will finish.");
                            XClicked = true;
                            break;
                        case MessageBoxResult.Cancel:
                            e.Cancel = true;
                            TraceExt.TraceInfo(nameof(UploadWindow), "User clicked Cancel, closing prevented.");
                            return;
                    }
                }
            }
            TraceExt.TraceInfo(nameof(UploadWindow), "Closing.");
        }

        public int
            SuccessfulUploadsCount
        {
            get { return ((int)GetValue(SuccessfulUploadsCountProperty)); }
            private set { SetValue(__successfulUploadsCount, value); }
        }

        public int
            FailedUploadsCount
        {
            get { return ((int)GetValue(FailedUploadsCountProperty)); }
            private set { SetValue(__failedUploadsCountPropertyKey, value); }
        }

        public int
            FinishedUploadsCount
        {
            get { return ((int)GetValue(FinishedUploadsCountProperty)); }
            private set { SetValue(__finishedUploadsCountPropertyKey, value); }
        }

        public int
            CancelledCount
        {
            get { return ((int)GetValue(CancelledCountProperty)); }
            private set { SetValue(__cancelledCountPropertyKey, value); }
        }

        public int
            LoadingCount
        {
            get { return ((int)GetValue(LoadingCountProperty)); }
            private set { SetValue(__loadingCountPropertyKey, value); }
        }

        public TableUploads
            SelectedTableUploads
        {
            get { return ((TableUploads)GetValue(SelectedTableUploadsProperty)); }
            set { SetValue(SelectedTableUploadsProperty, value); }
        }

        public int
            SelectedSymbolUploadsCount
        {
            get { return ((int)GetValue(SelectedSymbolUploadsCountProperty)); }
            private set { SetValue(__selectedSymbolUploadsCountPropertyKey, value); }
        }

        public string
            StatusDescription
        {
            get { return ((string)GetValue(StatusDescriptionProperty)); }
            private set { SetValue(__statusDescriptionPropertyKey, value); }
        }

        public double
            SymbolWidth
        {
            get { return ((double)GetValue(SymbolWidthProperty)); }
            private set { SetValue(__symbolWidthPropertyKey, value); }
        }

        /// <summary>
        /// A settable static slot for a shared window. This class neither reads nor writes it.
        /// </summary>
        public static UploadWindow Instance { get; set; }

        private readonly ObservableCollection<SheetUploads> _sheetUploads;
        private readonly Action<UploadWindow> _uploadFinishedCallback;

        /// <summary>
        /// Set only through UploadTimer, which disposes the previous timer when a new one is
        /// assigned.
        /// </summary>
        private System.Windows.Forms.Timer _uploadTimer;
        private CancellationTokenSource _cancellationTokenSource;

        /// <summary>
        /// True from the moment a range handler hides this window to show a RangeModifier until
        /// ShowDialog loops. It makes ShowDialog reopen the window and makes OnClosing skip the
        /// upload prompt.
        /// </summary>
        private bool _modifierOpen;

        /// <summary>
        /// The task of the latest UploadAll run. It is null until the first start.
        /// </summary>
        private System.Threading.Tasks.Task _uploading;

        /// <summary>
        /// The read-only SheetUploads value and the command bindings are set before
        /// InitializeComponent, so the XAML markup finds them as soon as it loads. DataContext is
        /// the window itself, so bindings resolve against these properties.
        /// </summary>
        public UploadWindow(Action<UploadWindow> onUploadFinished)
        {
            _sheetUploads = new ObservableCollection<SheetUploads>();
            _uploadFinishedCallback = onUploadFinished;
            SetValue(__sheetUploadsPropertyKey, new ReadOnlyObservableCollection<SheetUploads>(_sheetUploads));
            CommandBindings.Add(new CommandBinding(HighlightRangeCommand, OnHighlightRangeExecuted));
            CommandBindings.Add(new CommandBinding(ChangeRangeCommand, OnChangeRangeExecuted));
            DataContext = this;
            InitializeComponent();
        }

        /// <summary>
        /// A range handler hides the window, which ends the base modal call. The loop then shows
        /// the dialog again after the RangeModifier closes, so callers see one ShowDialog call with
        /// a single final result.
        /// </summary>
        public new bool? ShowDialog()
        {
            bool? result;
            do
            {
                _modifierOpen = false;
                result = base.ShowDialog();
            }
            while (_modifierOpen);

            return result;
        }

        /// <summary>
        /// Replaces the whole list of sheets. Handlers on the old sheets are detached first, so old
        /// sheets no longer change the counters. A null argument throws, and an empty sequence
        /// leaves the window in FinishedUpload with "No uploads to make.".
        /// </summary>
        public void AddUpdates(IEnumerable<SheetUploads> sheetUploads)
        {
            if (sheetUploads == null) ExceptionHelpers.ThrowArgumentNull(nameof(sheetUploads));
            foreach (SheetUploads old in _sheetUploads)
                old.UploadStatsChanged -= OnSheetUploadStatsChanged;
            _sheetUploads.Clear();
            var count = 0;
            // One predicate is shared by every sheet's view. The cast assumes each SymbolUploads
            // item is a SymbolDataUpload.
            Predicate<object> uploadTypeFilter = (item) =>
                {
                    return UploadTypeFilter == UploadableTableType.Unknown || ((SymbolDataUpload)item).Table.Type == UploadTypeFilter;
                };
            
            foreach (SheetUploads data in sheetUploads)
            {
                CollectionViewSource.GetDefaultView(data.SymbolUploads).Filter = uploadTypeFilter;
                data.UploadStatsChanged += OnSheetUploadStatsChanged;
                // For example, a Waiting table holding three Waiting uploads and one Failed upload
                // adds 3. A table that is not Waiting adds nothing, whatever its uploads' states.
                foreach (TableUploads table in data.TableUploads)
                {
                    if (table.Status == UploadStatus.Waiting)
                    {
                        foreach (SymbolDataUpload upload in table.Uploads)
                        {
                            if (upload.Status == UploadStatus.Waiting)
                            {
                                count++;
                            }
                        }
                    }
                }
                _sheetUploads.Add(data);
            }

            // All progress counters are reset together, so events from the new sheets count from
            // zero.
            UploadsCount = count;
            SuccessfulUploadsCount = 0;
            FailedUploadsCount = 0;
            CancelledCount = 0;
            LoadingCount = 0;
            Status = count > 0 ? UploadWindowStatus.Waiting : UploadWindowStatus.FinishedUpload;
            Progress = 0;
            StatusDescription = 
                count > 1     ? $"{count} uploads to make" :
                count == 1    ? "1 upload to make"         :
                                "No uploads to make."      ;
        }

        /// <summary>
        /// Each event reports a sheet counter going from oldVal to newVal. Subtracting oldVal minus
        /// newVal adds that change to the window total, so a sheet's successes going from 2 to 5
        /// adds 3. Properties not listed return before Progress is recomputed.
        /// </summary>
        private void OnSheetUploadStatsChanged(object sender, UploadProperty property, int oldVal, int newVal)
        {
            switch (property)
            {
                case UploadProperty.Successfull:    SuccessfulUploadsCount -= oldVal - newVal;   break;
                case UploadProperty.Failed:         FailedUploadsCount -= oldVal - newVal;       break;
                case UploadProperty.Loading:        LoadingCount -= oldVal - newVal;             break;
                case UploadProperty.Canceled:       CancelledCount -= oldVal - newVal;           break;
                default:
                    return;
            }
            // Loading uploads do not count as finished. For example, 3 successes, 1 failure and 0
            // cancellations out of 8 uploads give 50, shown in the title as "50%".
            Progress = (SuccessfulUploadsCount + FailedUploadsCount + CancelledCount) * 100.0 / UploadsCount;
            Title = $"Upload Progress: {Progress:#.##}%";
        }

        /// <summary>
        /// Assigning a different timer disposes the old one, so setting null stops and releases it.
        /// </summary>
        private System.Windows.Forms.Timer UploadTimer
        {
            get { return _uploadTimer; }
            set
            {
                if (_uploadTimer != value)
                {
                    _uploadTimer?.Dispose();
                    _uploadTimer = value;
                }
            }
        }

        /// <summary>
        /// As with UploadTimer, replacing or clearing the source disposes the previous one.
        /// </summary>
        private CancellationTokenSource UploadCancelTokenSource
        {
            get { return _cancellationTokenSource; }
            set
            {
                if (_cancellationTokenSource != value)
                {
                    _cancellationTokenSource?.Dispose();
                    _cancellationTokenSource = value;
                }
            }
        }

        /// <summary>
        /// The worksheet is activated before Select, because Excel only selects a range on the
        /// active sheet. Errors from Excel are logged and swallowed, and the command stays marked
        /// as handled.
        /// </summary>
        private void OnHighlightRangeExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            if (e.Handled || !(e.Parameter is TableUploads table)) return;

            try
            {
                e.Handled = true;
                Range range = table.TableRange;
                range.Worksheet.Activate();
                range.Select();
            }
            catch (Exception ex)
            {
                TraceExt.TraceError(nameof(UploadWindow), "Unable to highlight table range \n" + ex);
            }
        }

        /// <summary>
        /// The reader chosen from the table type gives the layout limits. Row-wise tables have a
        /// fixed column count and at least the header rows. Other tables are transposed, with a
        /// fixed row count and at least the header columns. A type with no reader returns before
        /// the window is hidden.
        /// </summary>
        private void OnChangeRangeExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            if (e.Handled || !(e.Parameter is TableUploads table)) return;

            var modifier = new RangeModifier
            {
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                SelectedRange = table.TableRange
            };
            TableReader body = table.Type == UploadableTableType.Table                 ? (TableReader)CurveTableReader.From(table.TableRange)                 :
                               table.Type == UploadableTableType.Historic              ? HistoricTableReader.From(table.TableRange)                           :
                               table.Type == UploadableTableType.SymbolProperties      ? SymbolPropertiesTableReader.From(table.TableRange)                   :
                               table.Type == UploadableTableType.CurveSeries           ? CurveSeriesTableReader.From(table.TableRange)                        :
                               null;
            if (body == null) return;

            var topRowsCount = body.TableTopRowsCount;
            if (body.IsRowWise)
            {
                modifier.MinColumnsCount = modifier.MaxColumnsCount = body.ColumnsCount;
                modifier.MinRowsCount = topRowsCount;
            }
            else
            {
                modifier.MinRowsCount = modifier.MaxRowsCount = body.ColumnsCount;
                modifier.MinColumnsCount = topRowsCount;
            }

            // The flag is set before Hide so that ShowDialog reopens the window and OnClosing does
            // not prompt.
            _modifierOpen = true;
            Hide();
            var applied = modifier.ShowDialog();
            // A null or false result from the modifier leaves the table range unchanged.
            if (applied ?? false)
            {
                table.TableRange = modifier.SelectedRange;
            }
        }

        /// <summary>
        /// Does the same as OnChangeRangeExecuted, but takes the table from the DataContext of the
        /// element that raised the click.
        /// </summary>
        private void OnRangeModifyClick(object sender, RoutedEventArgs e)
        {
            if (!(e.Source is FrameworkElement el) || !(el.DataContext is TableUploads table)) return;

            var modifier = new RangeModifier
            {
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                SelectedRange = table.TableRange
            };
            TableReader body = table.Type == UploadableTableType.Table                 ? (TableReader)CurveTableReader.From(table.TableRange)                 :
                               table.Type == UploadableTableType.Historic              ? HistoricTableReader.From(table.TableRange)                           :
                               table.Type == UploadableTableType.SymbolProperties      ? SymbolPropertiesTableReader.From(table.TableRange)                   :
                               table.Type == UploadableTableType.CurveSeries           ? CurveSeriesTableReader.From(table.TableRange)                        :
                               null;
            if (body == null) return;

            var topRowsCount = body.TableTopRowsCount;
            if (body.IsRowWise)
            {
                modifier.MinColumnsCount = modifier.MaxColumnsCount = body.ColumnsCount;
                modifier.MinRowsCount = topRowsCount;
            }
            else
            {
                modifier.MinRowsCount = modifier.MaxRowsCount = body.ColumnsCount;
                modifier.MinColumnsCount = topRowsCount;
            }

            _modifierOpen = true;
            Hide();
            var applied = modifier.ShowDialog();
            if (applied ?? false)
            {
                table.TableRange = modifier.SelectedRange;
            }
        }

        /// <summary>
        /// The token source is created before the connection is requested, so a cancel during the
        /// connection wait also applies to it. The filter is read once into type, so changing it
        /// mid-run does not change which tables upload. The finally block ends the run in
        /// FinishedUpload and disposes the timer and token source, whether the uploads complete,
        /// are cancelled or throw.
        /// </summary>
        private async System.Threading.Tasks.Task UploadAll()
        {
            try
            {
                TraceExt.TraceInfo(nameof(UploadWindow), "Starting upload.");
                List<System.Threading.Tasks.Task> uploads = new List<System.Threading.Tasks.Task>();
                UploadCancelTokenSource = new CancellationTokenSource();
                var token = UploadCancelTokenSource.Token;
                var connections = await DataSourceManager.Instance.GetConnection(token);
                var type = UploadTypeFilter;

                foreach (SheetUploads sheet in SheetUploads)
                {
                    foreach (TableUploads body in sheet.TableUploads)
                    {
                        if (type == UploadableTableType.Unknown || type == body.Type)
                        {
                            Status = UploadWindowStatus.Uploading;
                            var up = body.UploadAsync(connections, token);
                            uploads.Add(up);
                        }
                    }
                }

                // The timer starts only after every upload task exists. It fires once 40 seconds
                // later unless the run has already ended and disposed it.
                UploadTimer = new System.Windows.Forms.Timer { Interval = __maxTimeoutBetweenSuccessiveUpdates };
                UploadTimer.Tick += OnUploadTimeout;
                UploadTimer.Start();

                await System.Threading.Tasks.Task.WhenAll(uploads);
            }
            finally
            {
                TraceExt.TraceInfo(nameof(UploadWindow), "Uploading finished.");
                Status = UploadWindowStatus.FinishedUpload;

                UploadTimer = null;
                UploadCancelTokenSource = null;
            }
        }

        /// <summary>
        /// The timer is stopped before the message box opens, so the question is asked at most once
        /// per run. Only Yes cancels, while No or Cancel let the upload continue.
        /// </summary>
        private void OnUploadTimeout(object sender, EventArgs e)
        {
            _uploadTimer.Stop();
            TraceExt.TraceInfo(nameof(UploadWindow), "Upload taking too much, asking user if he wants to keep on waiting.");
            if (MessageBox.Show(__slowUploadMessage, "Slow Upload", MessageBoxButton.YesNoCancel, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                Cancel();
            }
        }
        /// <summary>
        /// PropertyMetadata callbacks are static, so this forwards the change to the instance whose
        /// filter changed.
        /// </summary>
        private static void OnUploadTypeFilterChanged(System.Windows.DependencyObject d, System.Windows.DependencyPropertyChangedEventArgs e) => ((UploadWindow)d).OnUploadTypeFilterChanged();
    }
}
