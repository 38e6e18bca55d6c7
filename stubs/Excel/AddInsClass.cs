// Stand-in for the Excel object model: automation add-ins (AddIns/AddIn, loaded by ProgId and connected through IDTExtensibility2), WorksheetFunction, Window and the command bars.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.Excel
{
    public class AddInsClass : AddIns
    {
        private readonly ApplicationClass _app;
        private readonly List<AddInClass> _list = new List<AddInClass>();

        internal AddInsClass(ApplicationClass app) { _app = app; }

        public int Count => _list.Count;
        public AddIn this[object Index] => Index is string name ? _list.First(a => string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase)) : _list[Convert.ToInt32(Index) - 1];

        public AddIn Add(string Filename, object CopyFile = null)
        {
            var addIn = _list.FirstOrDefault(a => string.Equals(a.progID, Filename, StringComparison.OrdinalIgnoreCase));
            if (addIn == null)
                _list.Add(addIn = new AddInClass(_app, Filename));
            return addIn;
        }

        public IEnumerator GetEnumerator() => _list.ToList().GetEnumerator();
    }

    public class AddInClass : AddIn
    {
        private readonly ApplicationClass _app;
        internal object Instance;

        internal AddInClass(ApplicationClass app, string progId)
        {
            _app = app;
            progID = progId;
        }

        public string Name => progID;
        public string progID { get; }

        /// <summary>Installing creates the add-in's class and connects it (OnConnection); uninstalling disconnects it.</summary>
        public bool Installed
        {
            get => Instance != null;
            set
            {
                if (value == Installed)
                    return;
                if (value)
                {
                    Instance = ApplicationClass.Create(progID);
                    Connect("OnConnection", _app, 0, this);
                }
                else
                {
                    Connect("OnDisconnection", 1);
                    Instance = null;
                }
            }
        }

        // IDTExtensibility2 is declared by the add-in itself: its methods are found by name; enum arguments are passed by value.
        private void Connect(string name, params object[] args)
        {
            var method = Instance.GetType().GetMethods().FirstOrDefault(m => m.Name == name && m.GetParameters().Length == args.Length + 1);
            if (method == null)
                return;
            var parameters = method.GetParameters();
            var call = args.Select((a, i) => parameters[i].ParameterType.IsEnum ? Enum.ToObject(parameters[i].ParameterType, a) : a)
                .Append(Array.Empty<object>()).ToArray();
            method.Invoke(Instance, call);
        }
    }

    public class WorksheetFunctionClass : WorksheetFunction
    {
        private readonly ApplicationClass _app;

        internal WorksheetFunctionClass(ApplicationClass app) { _app = app; }

        public dynamic RTD(object progID, object server, object topic1, object topic2 = null, object topic3 = null, object topic4 = null, object topic5 = null, object topic6 = null, object topic7 = null, object topic8 = null, object topic9 = null, object topic10 = null, object topic11 = null, object topic12 = null, object topic13 = null, object topic14 = null, object topic15 = null, object topic16 = null, object topic17 = null, object topic18 = null, object topic19 = null, object topic20 = null, object topic21 = null, object topic22 = null, object topic23 = null, object topic24 = null, object topic25 = null, object topic26 = null, object topic27 = null, object topic28 = null)
            => _app.Rtd(Convert.ToString(progID), new[] { topic1, topic2, topic3, topic4, topic5, topic6, topic7, topic8, topic9, topic10, topic11, topic12, topic13, topic14, topic15, topic16, topic17, topic18, topic19, topic20, topic21, topic22, topic23, topic24, topic25, topic26, topic27, topic28 });

        public string Substitute(string Arg1, string Arg2, string Arg3, object Arg4 = null)
        {
            if (Indexed<string>.IsMissing(Arg4))
                return string.IsNullOrEmpty(Arg2) ? Arg1 : Arg1.Replace(Arg2, Arg3);
            int n = Convert.ToInt32(Arg4), at = -1;
            for (int i = 0; i < n; i++)
                if ((at = Arg1.IndexOf(Arg2, at + 1, StringComparison.Ordinal)) < 0)
                    return Arg1;
            return Arg1.Substring(0, at) + Arg3 + Arg1.Substring(at + Arg2.Length);
        }
    }

    public class WindowClass : Window
    {
        private readonly ApplicationClass _app;

        internal WindowClass(ApplicationClass app) { _app = app; }

        public int ScrollColumn { get; set; } = 1;
        public int ScrollRow { get; set; } = 1;

        public dynamic Zoom { get; set; } = 100d;

        /// <summary>What a window of 40 rows by 20 columns shows from its scroll position.</summary>
        public Range VisibleRange => _app.ActiveBook?.Active?.At(new CellBlock(ScrollRow, ScrollColumn, ScrollRow + 39, ScrollColumn + 19));
    }

    /// <summary>The built-in bars, created on first use; each holds the buttons added to it.</summary>
    public class CommandBarsClass : CommandBars
    {
        private readonly List<CommandBarClass> _bars = new List<CommandBarClass>();

        public dynamic this[object Index]
        {
            get
            {
                if (Index is not string name)
                    return _bars[Convert.ToInt32(Index) - 1];
                var bar = _bars.FirstOrDefault(b => b.Name == name);
                if (bar == null)
                    _bars.Add(bar = new CommandBarClass { Name = name });
                return bar;
            }
        }

        public IEnumerator GetEnumerator() => _bars.GetEnumerator();
    }

    public class CommandBarClass
    {
        private readonly CommandBarControlsClass _controls = new CommandBarControlsClass();
        public CommandBarControls Controls => _controls;
        public string Name { get; set; }
        public bool Visible { get; set; } = true;

        /// <summary>The control of the given id (a built-in one is made on first use), enabled unless a cell is being edited.</summary>
        public dynamic FindControl(object Type = null, object Id = null, object Tag = null, object Visible = null, object Recursive = null)
            => _controls.Find(Indexed<string>.IsMissing(Id) ? 0 : Convert.ToInt32(Id), Tag as string);
    }

    public class CommandBarControlsClass : CommandBarControls
    {
        private readonly List<CommandBarButtonClass> _list = new List<CommandBarButtonClass>();

        public int Count => _list.Count;

        public dynamic Add(object Type = null, object Id = null, object Parameter = null, object Before = null, object Temporary = null)
        {
            var button = new CommandBarButtonClass { Id = Indexed<string>.IsMissing(Id) ? 1 : Convert.ToInt32(Id) };
            _list.Add(button);
            return button;
        }

        internal CommandBarButtonClass Find(int id, string tag)
            => _list.FirstOrDefault(b => tag == null ? b.Id == id : b.Tag == tag) ?? (tag == null ? (CommandBarButtonClass)Add(null, id) : null);

        public IEnumerator GetEnumerator() => _list.GetEnumerator();
    }

    public class CommandBarButtonClass : CommandBarButton
    {
        public int Id { get; internal set; }
        public string Caption { get; set; }
        public bool Enabled { get; set; } = true;
        public MsoButtonState State { get; set; }
        public string Tag { get; set; }
        public bool Visible { get; set; } = true;
    }
}
