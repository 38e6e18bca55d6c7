/*
 * Collects the results of refreshing spreadsheet tables and shows them in a dialog. RefreshGroup
 * holds the set of tables still pending and calls its finish callback once that set empties,
 * passing the reports it gathered. TableRefreshReport records one table's outcome and timing.
 * SheetRefreshReports groups reports under a sheet name, and RefreshReportWindow lists those
 * groups or, when there are none, a nothing-to-refresh message.
 */
using Microsoft.Office.Interop.Excel;
using QuadeRex;
using QuadeRex.Diagnostics;
using Ellevo.Data.TorriRix;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Application = System.Windows.Application;
using Window = System.Windows.Window;

namespace Storm.Ui
{
    public class SheetRefreshReports
    {
        public string Name { get; }
        public IEnumerable<TableRefreshReport> Reports { get; }

        public SheetRefreshReports(string name, IEnumerable<TableRefreshReport> reports)
        {
            Name = name;
            Reports = reports;
        }

    }

    /// <summary>
    /// Register every table with AddTableToRefresh before any Skip or OnRefreshFinished call,
    /// because the callback fires as soon as the pending set drains.
    /// </summary>
    public class RefreshGroup
    {
        public RefreshGroup(Action<RefreshGroup> onFinishCallback)
        {
            _onFinishCallback = onFinishCallback;
            _tablesToRefresh = new HashSet<string>();
            _reports = new List<TableRefreshReport>();
            StartTimeUtc = DateTime.UtcNow;
        }

        public DateTime StartTimeUtc { get; }

        public IEnumerable<TableRefreshReport> RefreshReports => _reports;

        /// <summary>
        /// Uses the relative A1 address with external set to true, so the key includes workbook and
        /// sheet. Cells with the same address on different sheets therefore stay distinct.
        /// </summary>
        private static string ToKey(Range cell)
        {
            return cell.get_Address(false, false, XlReferenceStyle.xlA1, true);
        }

        /// <summary>
        /// Returns false when the table is already pending, and the set keeps a single entry for
        /// it.
        /// </summary>
        public bool AddTableToRefresh(Range table)
        {
            return _tablesToRefresh.Add(ToKey(table));
        }

        /// <summary>
        /// Removes the table without recording a report. The callback fires only if this removal
        /// empties the set.
        /// </summary>
        public void Skip(Range table)
        {
            if (_tablesToRefresh.Remove(ToKey(table)) && _tablesToRefresh.Count == 0)
            {
                _onFinishCallback(this);
            }
        }

        /// <summary>
        /// A report for a table that is not pending is dropped, so each table contributes at most
        /// one report.
        /// </summary>
        public void OnRefreshFinished(TableRefreshReport report)
        {
            if (_tablesToRefresh.Remove(ToKey(report.TableCell)))
            {
                _reports.Add(report);

                if (_tablesToRefresh.Count == 0)
                {
                    _onFinishCallback(this);
                }
            }
        }

        /// <summary>
        /// Fires the callback directly, for groups in which no table was ever added.
        /// </summary>
        public void NothingToRefresh()
        {
            _onFinishCallback(this);
        }

        private readonly Action<RefreshGroup> _onFinishCallback;
        private readonly HashSet<string> _tablesToRefresh;
        private readonly List<TableRefreshReport> _reports;
    }

    public class TableRefreshReport
    {
        public TableRefreshReport(Range tableCell, bool success, string description, DateTime startDateUtc, DateTime endDateUtc)
        {
            tableCell.ThrowIfNull(nameof(tableCell));

            // Equal start and end times are allowed and give a zero Duration.
            if (startDateUtc > endDateUtc)
            {
                ExceptionHelpers.ThrowArgument(@"Invalid date range.");
            }

            TableCell = tableCell;
            Success = success;
            Description = description;
            StartDateUtc = startDateUtc;
            EndDateUtc = endDateUtc;
        }

        public Range TableCell { get; }

        public bool Success { get; }

        public string Description { get; }

        public DateTime StartDateUtc { get; }

        public DateTime EndDateUtc { get; }

        /// <summary>
        /// For example, a start of 10:00:00 and an end of 10:00:05 give five seconds.
        /// </summary>
        public TimeSpan Duration => EndDateUtc - StartDateUtc;
    }

    /// <summary>
    /// Interaction logic for RefeshReportWindow.xaml
    /// </summary>
    public partial class RefreshReportWindow : Window
    {
        private readonly IReadOnlyList<SheetRefreshReports> _reports;

        public IReadOnlyList<SheetRefreshReports> Reports { get; }

        public DateTime StartTime { get; }

        public RefreshReportWindow(IEnumerable<SheetRefreshReports> reports, DateTime startTime)
        {
            reports.ThrowIfNull(nameof(reports));

            // Because of XAML requiring downcasting to IReadOnlyList before converting to a List or array, the
            // conversion is done here.
            Reports = reports as IReadOnlyList<SheetRefreshReports> ?? reports.ToArray();
            StartTime = startTime;

            InitializeComponent();

            // By default the tabs are shown and the message is collapsed. With zero sheet groups
            // the two visibilities swap.
            var firstVisibility = Visibility.Visible;
            var secondVisibility = Visibility.Collapsed;
            if (Reports.Count <= 0)
            {
                var tmp = secondVisibility;
                secondVisibility = firstVisibility;
                firstVisibility = tmp;
            }
            _sheetRefreshReportTabs.Visibility = firstVisibility;
            _nothingToRefreshText.Visibility = secondVisibility;
        }

        /// <summary>
        /// Blocks until the modal dialog closes and returns its DialogResult. The window opens
        /// centred on its owner unless told otherwise.
        /// </summary>
        public static bool? Show(
            string title,
            DateTime startDate,
            IEnumerable<SheetRefreshReports> sheetRefreshReports,
            WindowStartupLocation startupLocation = WindowStartupLocation.CenterOwner)
        {
            var window = new RefreshReportWindow(sheetRefreshReports, startDate);
            window.Title = title;
            window.WindowStartupLocation = startupLocation;
            return window.ShowDialog();
        }
    }
}
