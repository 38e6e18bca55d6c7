// Stand-in for the Excel object model: the host application (what Excel does for an add-in: workbooks, events to advised sinks, OnTime/Run of add-in macros, RTD servers, selection and clipboard).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.Excel
{
    public class ApplicationClass : Application, IConnectionPointContainer
    {
        /// <summary>The value Excel shows as #VALUE!.</summary>
        internal const int ErrorValue = -2146826273;

        internal readonly WorkbooksClass Books;
        internal WorkbookClass ActiveBook;
        internal object Selected;
        internal object Clipboard;
        internal int Depth;
        private readonly AddInsClass _addIns;
        private readonly EventsPoint _events;
        private readonly List<(DateTime When, string Macro)> _timers = new List<(DateTime, string)>();
        private readonly Dictionary<string, RtdConnection> _rtd = new Dictionary<string, RtdConnection>(StringComparer.OrdinalIgnoreCase);
        private readonly Stack<RangeClass> _thisCell = new Stack<RangeClass>();
        private readonly Stack<List<(RtdConnection, int)>> _topicsUsed = new Stack<List<(RtdConnection, int)>>();
        private readonly Dictionary<(WorksheetClass, int, int), List<(RtdConnection, int)>> _cellTopics = new Dictionary<(WorksheetClass, int, int), List<(RtdConnection, int)>>();
        private readonly WindowClass _window;
        private readonly CommandBarsClass _commandBars = new CommandBarsClass();
        private readonly WorksheetFunctionClass _functions;
        private XlCutCopyMode _cutCopyMode;
        private int _lastTopicId;

        public ApplicationClass()
        {
            Books = new WorkbooksClass(this);
            _addIns = new AddInsClass(this);
            _events = new EventsPoint(this);
            _window = new WindowClass(this);
            _functions = new WorksheetFunctionClass(this);
        }

        public Range ActiveCell => (Selected as RangeClass)?[1, 1] ?? ActiveBook?.Active?.At(new CellBlock(1, 1, 1, 1));
        public dynamic ActiveSheet => ActiveBook?.Active;
        public Workbook ActiveWorkbook => ActiveBook;
        public Window ActiveWindow => _window;
        public AddIns AddIns => _addIns;
        public Application Application => this;
        public CommandBars CommandBars => _commandBars;
        public bool DisplayAlerts { get; set; } = true;
        public XlCalculation Calculation { get; set; } = XlCalculation.xlCalculationAutomatic;
        public bool EnableEvents { get; set; } = true;
        public bool ScreenUpdating { get; set; } = true;
        public int Hwnd => 0;
        public bool Ready => _thisCell.Count == 0;
        public dynamic Selection => Selected ?? ActiveCell;
        public Sheets Sheets => ActiveBook?.Sheets;
        public Range ThisCell => _thisCell.Count > 0 ? _thisCell.Peek() : null;
        public string Version => "16.0";
        public Workbooks Workbooks => Books;
        public WorksheetFunction WorksheetFunction => _functions;

        public XlCutCopyMode CutCopyMode
        {
            get => Clipboard == null ? 0 : _cutCopyMode;
            set
            {
                _cutCopyMode = value;
                if (value == 0)
                    Clipboard = null;
            }
        }

        public Indexed<dynamic> International => new Indexed<dynamic>(a => InternationalSetting((XlApplicationInternational)a[0]));

        private static object InternationalSetting(XlApplicationInternational index)
        {
            var format = CultureInfo.CurrentCulture.DateTimeFormat;
            var date = format.ShortDatePattern;
            int m = date.IndexOf('M'), d = date.IndexOf('d'), y = date.IndexOf('y');
            switch (index)
            {
                case XlApplicationInternational.xlYearCode: return "y";
                case XlApplicationInternational.xlMonthCode: return "m";
                case XlApplicationInternational.xlDayCode: return "d";
                case XlApplicationInternational.xlHourCode: return "h";
                case XlApplicationInternational.xlMinuteCode: return "m";
                case XlApplicationInternational.xlSecondCode: return "s";
                case XlApplicationInternational.xlDateSeparator: return format.DateSeparator;
                case XlApplicationInternational.xlTimeSeparator: return format.TimeSeparator;
                case XlApplicationInternational.xl4DigitYears: return date.Contains("yyyy");
                case XlApplicationInternational.xlMonthLeadingZero: return date.Contains("MM");
                case XlApplicationInternational.xlDayLeadingZero: return date.Contains("dd");
                case XlApplicationInternational.xl24HourClock: return format.ShortTimePattern.Contains("H");
                case XlApplicationInternational.xlTimeLeadingZero: return format.ShortTimePattern.Contains("HH") || format.ShortTimePattern.Contains("hh");
                case XlApplicationInternational.xlDateOrder: return y < m && y < d ? 2.0 : d < m ? 1.0 : 0.0;
                default: throw new ArgumentOutOfRangeException(nameof(index));
            }
        }

        /// <summary>No one is there to pick a range: the box answers as when cancelled.</summary>
        public dynamic InputBox(string Prompt, object Title = null, object Default = null, object Left = null, object Top = null, object HelpFile = null, object HelpContextID = null, object Type = null) => false;

        public Range Intersect(Range Arg1, Range Arg2, object Arg3 = null, object Arg4 = null)
        {
            var a = (RangeClass)Arg1; var b = (RangeClass)Arg2;
            var rects = a.Sheet != b.Sheet ? new List<CellBlock>()
                : a.Rects.SelectMany(x => b.Rects.Where(x.Intersects).Select(x.Intersect)).ToList();
            return rects.Count == 0 ? null : new RangeClass(a.Sheet, rects);
        }

        public Range Union(Range Arg1, Range Arg2, object Arg3 = null, object Arg4 = null)
        {
            var a = (RangeClass)Arg1; var b = (RangeClass)Arg2;
            return new RangeClass(a.Sheet, a.Rects.Concat(b.Rects).Distinct().ToList());
        }

        public void OnTime(object EarliestTime, string Procedure, object LatestTime = null, object Schedule = null)
        {
            var when = EarliestTime is DateTime time ? time : DateTime.FromOADate(Convert.ToDouble(EarliestTime));
            if (!Indexed<string>.IsMissing(Schedule) && !Convert.ToBoolean(Schedule))
                _timers.Remove((when, Procedure));
            else
                _timers.Add((when, Procedure));
        }

        public dynamic Run(object Macro, object Arg1 = null, object Arg2 = null, object Arg3 = null, object Arg4 = null, object Arg5 = null, object Arg6 = null, object Arg7 = null, object Arg8 = null)
        {
            var name = Convert.ToString(Macro);
            name = name.Substring(name.LastIndexOf('!') + 1);
            var (target, method) = FindFunction(name);
            if (method == null)
                throw new COMException($"Cannot run the macro '{Macro}'.");
            var args = new[] { Arg1, Arg2, Arg3, Arg4, Arg5, Arg6, Arg7, Arg8 }.TakeWhile(a => !Indexed<string>.IsMissing(a)).ToList();
            return Call(target, method, args, null, true);
        }

        /// <summary>
        /// Does what Excel does between user actions: asks each RTD server that called UpdateNotify for its new values
        /// (RefreshData) and recalculates the cells that use them, then runs the OnTime macros that are due.
        /// Returns whether anything was done.
        /// </summary>
        public bool DoEvents()
        {
            bool done = false;
            foreach (var connection in _rtd.Values.Where(c => c.Pending).ToList())
            {
                done = true;
                connection.Pending = false;
                int count = 0;
                var data = connection.Server.RefreshData(ref count);
                var cells = new HashSet<(WorksheetClass Sheet, int Row, int Column)>();
                for (int i = 0; i < count && data != null; i++)
                {
                    int id = Convert.ToInt32(data.GetValue(data.GetLowerBound(0), data.GetLowerBound(1) + i));
                    connection.Values[id] = data.GetValue(data.GetLowerBound(0) + 1, data.GetLowerBound(1) + i);
                    if (connection.Cells.TryGetValue(id, out var users))
                        cells.UnionWith(users);
                }
                foreach (var (sheet, row, column) in cells)
                    if (sheet.Book.SheetList.Contains(sheet) && Books.Cast<WorkbookClass>().Contains(sheet.Book))
                        sheet.Calculate(row, column, true);
            }
            foreach (var timer in _timers.Where(t => t.When <= DateTime.Now).OrderBy(t => t.When).ToList())
            {
                done = true;
                _timers.Remove(timer);
                try { Run(timer.Macro); }
                catch (Exception e) { Trace.TraceError($"OnTime {timer.Macro}: {e}"); }
            }
            return done;
        }

        /// <summary>Closes what Excel closes on exit: the RTD servers and the installed add-ins.</summary>
        public void Quit()
        {
            foreach (var connection in _rtd.Values)
                connection.Server.ServerTerminate();
            _rtd.Clear();
            foreach (AddInClass addIn in _addIns)
                addIn.Installed = false;
        }

        internal void Raise(Action<AppEvents> raise)
        {
            foreach (var sink in _events.Sinks.Values.ToList())
            {
                try { raise(sink); }
                catch (Exception e) { Trace.TraceError("Event sink failed: " + e); }
            }
        }

        /// <summary>Finds a class by its ProgId attribute or full name among the loaded assemblies, as CreateObject would.</summary>
        internal static object Create(string progId)
        {
            var type = AppDomain.CurrentDomain.GetAssemblies().SelectMany(a =>
            {
                try { return a.GetTypes(); }
                catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null).ToArray(); }
            }).FirstOrDefault(t => t.IsClass && !t.IsAbstract && (t.FullName == progId || HasProgId(t, progId)));
            if (type == null)
                throw new COMException($"Cannot create '{progId}': no such class is registered.");
            return Activator.CreateInstance(type);
        }

        // A class whose attributes come from an assembly this machine lacks (a WPF one) is not a registered one.
        private static bool HasProgId(Type type, string progId)
        {
            try { return string.Equals(type.GetCustomAttribute<ProgIdAttribute>()?.Value, progId, StringComparison.OrdinalIgnoreCase); }
            catch (Exception e) when (e is FileNotFoundException || e is TypeLoadException) { return false; }
        }

        internal (object Target, MethodInfo Method) FindFunction(string name)
        {
            foreach (AddInClass addIn in _addIns)
            {
                var method = addIn.Instance?.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
                    .FirstOrDefault(m => m.DeclaringType != typeof(object) && string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase));
                if (method != null)
                    return (addIn.Instance, method);
            }
            return (null, null);
        }

        /// <summary>Calls an add-in function as Excel does: references as Range objects, omitted arguments as Missing, errors as #VALUE!.</summary>
        internal object Call(object target, MethodInfo method, List<object> args, RangeClass cell, bool rethrow = false)
        {
            var parameters = method.GetParameters();
            var call = new object[parameters.Length];
            for (int i = 0; i < parameters.Length; i++)
            {
                var p = parameters[i];
                if (p.IsDefined(typeof(ParamArrayAttribute)))
                {
                    call[i] = args.Skip(i).ToArray();
                    break;
                }
                call[i] = i < args.Count && args[i] != Type.Missing ? Argument(args[i], p.ParameterType)
                    : p.ParameterType == typeof(object) ? Type.Missing
                    : p.HasDefaultValue ? p.DefaultValue
                    : p.ParameterType.IsValueType ? Activator.CreateInstance(p.ParameterType) : null;
            }
            if (cell != null)
            {
                _thisCell.Push(cell);
                _topicsUsed.Push(new List<(RtdConnection, int)>());
            }
            try
            {
                var result = method.Invoke(target, call);
                if (result is Array array)
                    result = array.Length == 0 ? null : array.Cast<object>().First();
                return result is int or long or short or float or decimal ? Convert.ToDouble(result) : result;
            }
            catch (TargetInvocationException e) when (!rethrow)
            {
                Trace.TraceError($"{method.Name}: {e.InnerException}");
                return ErrorValue;
            }
            finally
            {
                if (cell != null)
                {
                    _thisCell.Pop();
                    ReleaseTopics(cell.Sheet, cell.Row, cell.Column, _topicsUsed.Pop());
                }
            }
        }

        private static object Argument(object value, Type type)
        {
            if (type.IsInstanceOfType(value))
                return value;
            if (value is RangeClass range)
                value = range.Value;
            type = Nullable.GetUnderlyingType(type) ?? type;
            return value == null || type.IsInstanceOfType(value) ? value : Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }

        /// <summary>The cells a reference such as "'[Book1]Sheet 1'!$A$1:$B$2" names, seen from a sheet; null if there are none.</summary>
        internal RangeClass Resolve(string text, WorksheetClass context)
        {
            CellRefs.Split(text, out var bookName, out var sheetName, out var reference);
            var book = bookName == null ? context.Book : Books.Cast<WorkbookClass>().FirstOrDefault(b => string.Equals(b.Name, bookName, StringComparison.OrdinalIgnoreCase));
            var sheet = sheetName == null ? context : book?.SheetList.FirstOrDefault(s => string.Equals(s.Name, sheetName, StringComparison.OrdinalIgnoreCase));
            return sheet != null && CellRefs.TryParse(reference, out var rect) ? sheet.At(rect) : null;
        }

        /// <summary>WorksheetFunction.RTD: starts the server registered under the ProgId once, connects each new topic, hands out its last value.</summary>
        internal object Rtd(string progId, object[] topics)
        {
            if (!_rtd.TryGetValue(progId, out var connection))
            {
                connection = new RtdConnection((IRtdServer)Create(progId));
                _rtd[progId] = connection;
                connection.Server.ServerStart(connection);
            }
            // the topic strings end at the last argument given; one left empty before it is an empty string
            var strings = topics.Take(Array.FindLastIndex(topics, t => !Indexed<string>.IsMissing(t)) + 1)
                .Select(t => (object)(Indexed<string>.IsMissing(t) ? string.Empty : Convert.ToString(t is RangeClass r ? r.Value : t, CultureInfo.InvariantCulture))).ToArray();
            var key = string.Join("\u0001", strings);
            if (!connection.Topics.TryGetValue(key, out var id))
            {
                id = ++_lastTopicId;
                connection.Topics[key] = id;
                Array array = strings;
                bool getNewValues = true;
                connection.Values[id] = connection.Server.ConnectData(id, ref array, ref getNewValues);
            }
            if (ThisCell is RangeClass cell)
            {
                if (!connection.Cells.TryGetValue(id, out var users))
                    connection.Cells[id] = users = new HashSet<(WorksheetClass, int, int)>();
                users.Add((cell.Sheet, cell.Row, cell.Column));
                _topicsUsed.Peek().Add((connection, id));
            }
            return connection.Values[id];
        }

        /// <summary>A cell now uses only these topics: a topic that no cell uses any more is disconnected (DisconnectData).</summary>
        internal void ReleaseTopics(WorksheetClass sheet, int row, int column, List<(RtdConnection Connection, int Id)> used)
        {
            var key = (sheet, row, column);
            if (_cellTopics.TryGetValue(key, out var before))
                foreach (var (connection, id) in before.Except(used))
                {
                    if (!connection.Cells.TryGetValue(id, out var users) || !users.Remove(key) || users.Count > 0)
                        continue;
                    connection.Cells.Remove(id);
                    connection.Values.Remove(id);
                    connection.Topics.Remove(connection.Topics.First(t => t.Value == id).Key);
                    connection.Server.DisconnectData(id);
                }
            if (used.Count > 0) _cellTopics[key] = used; else _cellTopics.Remove(key);
        }

        public void EnumConnectionPoints(out IEnumConnectionPoints ppEnum) => throw new NotSupportedException();

        public void FindConnectionPoint(ref Guid riid, out IConnectionPoint ppCP)
        {
            if (riid != typeof(AppEvents).GUID)
                throw new COMException("No such connection point.");
            ppCP = _events;
        }

        private sealed class EventsPoint : IConnectionPoint
        {
            private readonly ApplicationClass _app;
            private int _lastCookie;
            public readonly Dictionary<int, AppEvents> Sinks = new Dictionary<int, AppEvents>();

            public EventsPoint(ApplicationClass app) { _app = app; }

            public void Advise(object pUnkSink, out int pdwCookie) => Sinks[pdwCookie = ++_lastCookie] = (AppEvents)pUnkSink;
            public void Unadvise(int dwCookie) => Sinks.Remove(dwCookie);
            public void GetConnectionInterface(out Guid pIID) => pIID = typeof(AppEvents).GUID;
            public void GetConnectionPointContainer(out IConnectionPointContainer ppCPC) => ppCPC = _app;
            public void EnumConnections(out IEnumConnections ppEnum) => throw new NotSupportedException();
        }

        internal sealed class RtdConnection : IRTDUpdateEvent
        {
            public readonly IRtdServer Server;
            public readonly Dictionary<string, int> Topics = new Dictionary<string, int>();
            public readonly Dictionary<int, object> Values = new Dictionary<int, object>();
            public readonly Dictionary<int, HashSet<(WorksheetClass, int, int)>> Cells = new Dictionary<int, HashSet<(WorksheetClass, int, int)>>();
            private volatile bool _pending;

            public RtdConnection(IRtdServer server) { Server = server; }

            public bool Pending { get => _pending; set => _pending = value; }
            public int HeartbeatInterval { get; set; } = 15000;
            public void UpdateNotify() => _pending = true;
            public void Disconnect() { }
        }
    }
}
