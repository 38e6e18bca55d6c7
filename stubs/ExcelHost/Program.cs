// Stand-in for Excel as the host of the add-in: opens a workbook of the Excel stand-in, loads the add-in (Storm.Ui.StormUi) and
// through it the worksheet functions (Storm.ExcelMacros) and the RTD server (storm.rtd), reads the ribbon, then runs commands.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Ellevo.Data.TorriRix;
using Ellevo.Windows.Controls.Data;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Excel;
using QuadeRex.Authentication;
using Range = Microsoft.Office.Interop.Excel.Range;

namespace ExcelHost
{
    public static class Program
    {
        private const string Usage =
@"ExcelHost [--workbook FILE] [--verbose] [COMMAND ...]
Runs each COMMAND argument in turn, or else the lines of standard input. Commands:
  new | open FILE | save [FILE] | sheet NAME
  set REF VALUE        a value, or a formula when VALUE starts with '='
  select REF           the selection and active cell (where the insert commands put a table)
  recalc               calculates every formula of the workbook again, then waits for the RTD server's data
  wait SECONDS         lets the RTD server and the OnTime macros run for that long
  print [REF]          the cells (address, value, formula) of REF, or of the whole active sheet
  ribbon               the ribbon's items: id, kind, label, visible
  press ID             presses a ribbon item (a check box toggles)
  run MACRO [ARG ...]  runs a macro of the add-ins (Application.Run)
  export FILE          exports the workbook's values (the add-in's Exporter, as a macro would call it)
  login USER [PASSWORD]  logs in with what the login dialog (WPF) returns: the last used server set, the user and password
  quit";

        public static int Main(string[] args)
        {
            string workbook = null;
            bool verbose = false;
            var commands = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--workbook": workbook = args[++i]; break;
                    case "--verbose": verbose = true; break;
                    case "--help": Console.WriteLine(Usage); return 0;
                    default: commands.Add(args[i]); break;
                }
            }

            var host = new Host(verbose);
            host.Start(workbook);
            IEnumerable<string> lines = commands.Count > 0 ? commands : ReadLines(Console.In);
            foreach (var line in lines)
            {
                if (!host.Run(line))
                    break;
            }

            host.Quit();
            return 0;
        }

        private static IEnumerable<string> ReadLines(TextReader reader)
        {
            string line;
            while ((line = reader.ReadLine()) != null)
                yield return line;
        }
    }

    /// <summary>Does Excel's part: the application, the add-in's connection, the ribbon and the message loop.</summary>
    internal sealed class Host
    {
        private const string AddInClass = "Storm.Ui.StormUi";
        private static readonly string[] ServerAssemblies = { "Storm", "Storm.Ui" };
        private static readonly string[] DesktopAssemblies = { "PresentationFramework", "PresentationCore", "WindowsBase", "System.Xaml", "System.Windows.Forms", "System.Drawing" };
        private static readonly Dictionary<int, string> Errors = new Dictionary<int, string>
        {
            [-2146826281] = "#DIV/0!", [-2146826246] = "#N/A", [-2146826259] = "#NAME?", [-2146826288] = "#NULL!",
            [-2146826252] = "#NUM!", [-2146826265] = "#REF!", [-2146826273] = "#VALUE!",
        };

        private readonly HostContext _context = new HostContext();
        private readonly bool _verbose;
        private ApplicationClass _app;
        private object _addIn;
        private XDocument _ribbon;

        public Host(bool verbose)
        {
            _verbose = verbose;
            var listener = new TextWriterTraceListener(Console.Error)
            {
                Filter = new EventTypeFilter(verbose ? SourceLevels.All : SourceLevels.Warning)
            };
            Trace.Listeners.Add(listener);
            Trace.AutoFlush = true;
        }

        public void Start(string workbook)
        {
            SynchronizationContext.SetSynchronizationContext(_context);
            _app = new ApplicationClass();
            if (workbook != null && File.Exists(workbook))
                _app.Workbooks.Open(Path.GetFullPath(workbook));
            else
                _app.Workbooks.Add();

            // Excel finds the COM classes registered by the add-in's setup: here, the assemblies that hold them.
            foreach (var name in ServerAssemblies)
                Guard("load " + name, () => Assembly.Load(name));

            Type type = null;
            Guard("find " + AddInClass, () => type = AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(a => a.GetName().Name == "Storm.Ui")?.GetType(AddInClass, throwOnError: true));
            if (type == null)
            {
                Console.WriteLine($"{AddInClass} is not in the build: the host runs without the add-in.");
                return;
            }

            Guard("create " + AddInClass, () => _addIn = Activator.CreateInstance(type));
            if (_addIn == null)
                return;

            // IDTExtensibility2 is declared by the add-in itself: its methods are called by name, as Excel calls them through IDispatch.
            Guard("OnConnection", () => CallAddIn("OnConnection", _app, 1, null, Array.Empty<object>()));
            Guard("OnStartupComplete", () => CallAddIn("OnStartupComplete", new object[] { Array.Empty<object>() }));
            Guard("GetCustomUI", () =>
            {
                var xml = (string)CallAddIn("GetCustomUI", "Microsoft.Excel.Workbook");
                _ribbon = XDocument.Parse(xml);
                var onLoad = (string)_ribbon.Root.Attribute("onLoad");
                if (onLoad != null)
                    CallAddIn(onLoad, new HostRibbon(_verbose));
                Console.WriteLine($"ribbon: {_ribbon.Descendants().Count(e => e.Attribute("id") != null)} items");
            });
            Pump(TimeSpan.FromSeconds(1));
        }

        /// <summary>Runs one command line; false on quit.</summary>
        public bool Run(string line)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#"))
                return true;

            var (command, rest) = Split(line);
            if (_verbose)
                Console.WriteLine("> " + line);
            switch (command.ToLowerInvariant())
            {
                case "quit":
                case "exit":
                    return false;
                case "new": Guard(line, () => _app.Workbooks.Add()); break;
                case "open": Guard(line, () => _app.Workbooks.Open(Path.GetFullPath(rest))); break;
                case "save": Guard(line, () => Save(rest)); break;
                case "sheet": Guard(line, () => Sheet(rest)); break;
                case "set": Guard(line, () => Set(rest)); break;
                case "select": Guard(line, () => ActiveSheet.get_Range(rest).Select()); break;
                case "recalc": Guard(line, Recalc); break;
                case "wait": Pump(TimeSpan.FromSeconds(double.Parse(rest, CultureInfo.InvariantCulture))); break;
                case "print": Guard(line, () => Print(rest)); break;
                case "ribbon": Guard(line, PrintRibbon); break;
                case "press": Guard(line, () => Press(rest)); break;
                case "run": Guard(line, () => RunMacro(rest)); break;
                case "login": Guard(line, () => Login(rest)); break;
                case "export": Guard(line, () => Export(rest)); break;
                default: Console.WriteLine($"unknown command '{command}' (--help lists them)"); break;
            }

            Pump(TimeSpan.FromMilliseconds(500));
            return true;
        }

        /// <summary>What Excel does on exit: OnBeginShutdown and OnDisconnection of the add-in, then the add-ins and RTD servers close.</summary>
        public void Quit()
        {
            if (_addIn != null)
            {
                Guard("OnBeginShutdown", () => CallAddIn("OnBeginShutdown", new object[] { Array.Empty<object>() }));
                Guard("OnDisconnection", () => CallAddIn("OnDisconnection", 0, Array.Empty<object>()));
            }

            Guard("quit", () => _app.Quit());
            Pump(TimeSpan.Zero);
        }

        private Worksheet ActiveSheet => (Worksheet)_app.ActiveSheet;

        private object CallAddIn(string name, params object[] args)
        {
            var method = _addIn.GetType().GetMethods()
                .FirstOrDefault(m => m.Name == name && m.GetParameters().Length == args.Length)
                ?? throw new MissingMethodException(AddInClass, name);
            var parameters = method.GetParameters();
            for (int i = 0; i < args.Length; i++)
            {
                if (parameters[i].ParameterType.IsEnum)
                    args[i] = Enum.ToObject(parameters[i].ParameterType, args[i]);
            }

            try
            {
                return method.Invoke(_addIn, args);
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }

        private void Save(string path)
        {
            var workbook = _app.ActiveWorkbook;
            if (string.IsNullOrEmpty(path))
                workbook.Save();
            else
                workbook.SaveAs(Path.GetFullPath(path));
            Console.WriteLine("saved " + workbook.FullName);
        }

        private void Sheet(string name)
        {
            var sheets = _app.ActiveWorkbook.Sheets;
            var sheet = sheets.Cast<Worksheet>().FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
            if (sheet == null)
            {
                sheet = (Worksheet)sheets.Add(After: sheets[sheets.Count]);
                sheet.Name = name;
            }

            sheet.Activate();
        }

        private void Set(string rest)
        {
            var (reference, text) = Split(rest);
            ActiveSheet.get_Range(reference).Value = text;
        }

        /// <summary>Enters every formula of the workbook again (Excel's full calculation), then lets the RTD server answer.</summary>
        private void Recalc()
        {
            foreach (Worksheet sheet in _app.ActiveWorkbook.Worksheets)
            {
                var formulas = sheet.UsedRange.Cells.Cast<Range>().Where(c => c.HasFormula == true).ToList();
                foreach (var cell in formulas)
                    cell.Formula = cell.Formula;
            }

            Pump(TimeSpan.FromSeconds(3));
        }

        private void Print(string reference)
        {
            var range = string.IsNullOrEmpty(reference) ? ActiveSheet.UsedRange : ActiveSheet.get_Range(reference);
            foreach (Range cell in range.Cells)
            {
                object value = cell.Value2;
                string formula = cell.HasFormula == true ? (string)cell.Formula : null;
                if (value == null && formula == null && range.Count > 1)
                    continue;

                string text = value is int code && Errors.TryGetValue(code, out var error) ? error : (string)cell.Text;
                if (string.IsNullOrEmpty(text) && value != null)
                    text = Convert.ToString(value, CultureInfo.InvariantCulture);
                Console.WriteLine(formula == null
                    ? $"{cell.get_Address(false, false)}\t{text}"
                    : $"{cell.get_Address(false, false)}\t{text}\t{formula}");
            }
        }

        private void PrintRibbon()
        {
            if (_ribbon == null)
            {
                Console.WriteLine("no ribbon");
                return;
            }

            foreach (var element in _ribbon.Descendants().Where(e => e.Attribute("id") != null))
            {
                var depth = element.Ancestors().Count() - 3;
                var id = (string)element.Attribute("id");
                var visible = IsVisible(element) ? string.Empty : " (hidden)";
                var pressed = element.Name.LocalName == "checkBox" ? (Pressed(element) ? " [x]" : " [ ]") : string.Empty;
                Console.WriteLine($"{new string(' ', 2 * Math.Max(0, depth))}{id} {element.Name.LocalName} \"{(string)element.Attribute("label")}\"{pressed}{visible}");
            }
        }

        /// <summary>Presses a ribbon item as Excel does: the item's onAction callback with the control (and, for a check box, its new state).</summary>
        private void Press(string id)
        {
            var element = _ribbon?.Descendants().FirstOrDefault(e => (string)e.Attribute("id") == id);
            if (element == null)
            {
                Console.WriteLine($"no ribbon item '{id}'");
                return;
            }

            if (!IsVisible(element))
            {
                Console.WriteLine($"{id} is hidden: Excel would not show it");
                return;
            }

            var onAction = (string)element.Attribute("onAction");
            if (onAction == null)
            {
                Console.WriteLine($"{id} has no action");
                return;
            }

            var control = new HostRibbonControl(id);
            if (element.Name.LocalName == "checkBox")
                CallAddIn(onAction, control, !Pressed(element));
            else
                CallAddIn(onAction, control);
            Console.WriteLine("pressed " + id);
        }

        private bool IsVisible(XElement element)
        {
            foreach (var e in element.AncestorsAndSelf())
            {
                var getVisible = (string)e.Attribute("getVisible");
                if (getVisible != null && e.Attribute("id") != null && !(bool)CallAddIn(getVisible, new HostRibbonControl((string)e.Attribute("id"))))
                    return false;
            }

            return true;
        }

        private bool Pressed(XElement element)
        {
            var getPressed = (string)element.Attribute("getPressed");
            return getPressed != null && (bool)CallAddIn(getPressed, new HostRibbonControl((string)element.Attribute("id")));
        }

        private void RunMacro(string rest)
        {
            var parts = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var args = parts.Skip(1).Cast<object>().Concat(Enumerable.Repeat(Type.Missing, 8)).Take(8).ToArray();
            var result = _app.Run(parts[0], args[0], args[1], args[2], args[3], args[4], args[5], args[6], args[7]);
            Console.WriteLine($"{parts[0]} = {Convert.ToString(result, CultureInfo.InvariantCulture)}");
        }

        /// <summary>The add-in's Exporter (a COM class that a macro creates): the workbook's values into a new workbook file.</summary>
        private void Export(string path)
        {
            var type = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType("Storm.Ui.Exporter")).FirstOrDefault(t => t != null)
                ?? throw new TypeLoadException("Storm.Ui.Exporter is not in the build");
            var exporter = Activator.CreateInstance(type);
            try
            {
                type.GetMethod("Export").Invoke(exporter, new object[] { _app.ActiveWorkbook, Path.GetFullPath(path), false, true, false });
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }

            Console.WriteLine("exported " + Path.GetFullPath(path));
        }

        /// <summary>
        /// Stands in for the login dialog (WPF) alone: what it returns on OK (the last used server set of Servers.xml, the user's
        /// name and password, "don't save password") goes to the add-in's own login, <c>StormUi.LoginAsync</c>, called by name.
        /// </summary>
        private void Login(string rest)
        {
            var (user, password) = Split(rest);
            ServerSetManager.TryLoadLastUsedServerSet(out var serverSet);
            var result = new LoginDialogResult(false, new SessionData(new CredentialsData(SecureCredentials.TryMake(user, password)), null),
                serverSet, null, null, null);
            var task = (Task)CallAddIn("LoginAsync", result, PasswordSaveMethod.Forgot);
            var until = DateTime.UtcNow.AddSeconds(30);
            while (!task.IsCompleted && DateTime.UtcNow < until)
                Pump(TimeSpan.FromMilliseconds(200));
            Console.WriteLine(task.IsCompletedSuccessfully ? "logged in as " + user : "login failed: " + (task.Exception?.GetBaseException().Message ?? "no answer"));
        }

        /// <summary>Excel's message loop: posted work, the RTD servers' new values and the OnTime macros that are due.</summary>
        private void Pump(TimeSpan duration)
        {
            var until = DateTime.UtcNow + duration;
            do
            {
                bool busy = _context.RunPending(e => Report("posted work", e));
                try
                {
                    busy |= _app.DoEvents();
                }
                catch (Exception e)
                {
                    Report("calculation", e);
                }

                if (!busy)
                    Thread.Sleep(50);
            }
            while (DateTime.UtcNow < until);
        }

        private void Guard(string what, Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                Report(what, e);
            }
        }

        private void Report(string what, Exception e)
        {
            if (_verbose)
                Console.Error.WriteLine(e);
            var desktop = FindDesktopType(e);
            Console.WriteLine(desktop != null
                ? $"{what}: reaches a Windows desktop type ({desktop}), which does not run here; going on"
                : $"{what}: {e.GetType().Name}: {e.Message}");
        }

        /// <summary>The WPF or WinForms assembly an exception comes from, if it does.</summary>
        private static string FindDesktopType(Exception e)
        {
            for (var x = e; x != null; x = x.InnerException)
            {
                if (x is PlatformNotSupportedException)
                    return x.Message;
                if (x is FileNotFoundException or FileLoadException or TypeLoadException)
                {
                    var name = DesktopAssemblies.FirstOrDefault(a => x.Message.Contains(a, StringComparison.Ordinal));
                    if (name != null)
                        return name;
                }
            }

            return null;
        }

        private static (string Head, string Tail) Split(string text)
        {
            text = text?.Trim() ?? string.Empty;
            int space = text.IndexOf(' ');
            return space < 0 ? (text, string.Empty) : (text.Substring(0, space), text.Substring(space + 1).Trim());
        }
    }

    /// <summary>Stand-in for the ribbon that Excel hands to the add-in's onLoad callback.</summary>
    internal sealed class HostRibbon : IRibbonUI
    {
        private readonly bool _verbose;

        public HostRibbon(bool verbose) { _verbose = verbose; }

        public void Invalidate()
        {
            if (_verbose) Console.WriteLine("ribbon invalidated");
        }

        public void InvalidateControl(string ControlID)
        {
            if (_verbose) Console.WriteLine("ribbon invalidated " + ControlID);
        }
    }

    /// <summary>Stand-in for the ribbon control that Excel hands to a callback.</summary>
    internal sealed class HostRibbonControl : IRibbonControl
    {
        public HostRibbonControl(string id) { Id = id; }

        public string Id { get; }
        public object Context => null;
        public string Tag => null;
    }
}
