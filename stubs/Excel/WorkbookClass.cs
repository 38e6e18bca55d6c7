// Stand-in for the Excel object model: the in-memory workbook (sheets, custom document properties) behind Workbook, Workbooks and Sheets.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.Excel
{
    public class WorkbookClass : Workbook
    {
        internal readonly List<WorksheetClass> SheetList = new List<WorksheetClass>();
        internal readonly DocumentPropertiesClass Properties = new DocumentPropertiesClass();
        internal readonly ApplicationClass App;
        internal WorksheetClass Active;
        private readonly SheetsClass _sheets;

        internal WorkbookClass(ApplicationClass app, string name)
        {
            App = app;
            Name = name;
            _sheets = new SheetsClass(this);
        }

        public dynamic ActiveSheet => Active;
        public Application Application => App;
        public dynamic Container => null;
        public dynamic CustomDocumentProperties => Properties;
        public string FullName => Path.Length == 0 ? Name : System.IO.Path.Combine(Path, Name);
        public bool IsInplace => false;
        public string Name { get; private set; }
        public string Path { get; private set; } = "";
        public bool Saved { get; set; } = true;
        public Sheets Sheets => _sheets;
        public Sheets Worksheets => _sheets;

        public void Activate()
        {
            App.ActiveBook = this;
            App.Raise(s => s.WorkbookActivate(this));
        }

        internal string UniqueName(string name)
        {
            var unique = name;
            for (int i = 2; SheetList.Any(s => string.Equals(s.Name, unique, StringComparison.OrdinalIgnoreCase)); i++)
                unique = $"{name} ({i})";
            return unique;
        }

        internal void Insert(WorksheetClass sheet, object before, object after)
        {
            sheet.Book = this;
            int at = before is WorksheetClass b && b.Book == this ? SheetList.IndexOf(b)
                : after is WorksheetClass a && a.Book == this ? SheetList.IndexOf(a) + 1
                : SheetList.Count;
            SheetList.Insert(at, sheet);
        }

        public void BreakLink(string Name, XlLinkType Type)
        {
        }

        /// <summary>No formula of the stand-in refers to another workbook: there are no links.</summary>
        public dynamic LinkSources(object Type = null) => null;

        public void Close(object SaveChanges = null, object Filename = null, object RouteWorkbook = null)
        {
            bool cancel = false;
            App.Raise(s => s.WorkbookBeforeClose(this, ref cancel));
            if (cancel)
                return;
            if (!Indexed<string>.IsMissing(SaveChanges) && Convert.ToBoolean(SaveChanges))
            {
                if (Indexed<string>.IsMissing(Filename)) Save(); else SaveAs(Filename);
            }
            SheetList.ForEach(sheet => sheet.ReleaseTopics());
            App.Books.Remove(this);
        }

        public void Save() => SaveAs(FullName);

        public void SaveAs(object Filename = null, object FileFormat = null, object Password = null, object WriteResPassword = null, object ReadOnlyRecommended = null, object CreateBackup = null, XlSaveAsAccessMode AccessMode = XlSaveAsAccessMode.xlNoChange, object ConflictResolution = null, object AddToMru = null, object TextCodepage = null, object TextVisualLayout = null, object Local = null)
        {
            bool cancel = false;
            App.Raise(s => s.WorkbookBeforeSave(this, false, ref cancel));
            if (cancel)
                return;
            var path = System.IO.Path.GetFullPath(Convert.ToString(Filename));
            WorkbookFile.Write(this, path);
            Name = System.IO.Path.GetFileName(path);
            Path = System.IO.Path.GetDirectoryName(path);
            Saved = true;
        }

        public void SaveCopyAs(object Filename = null) => WorkbookFile.Write(this, System.IO.Path.GetFullPath(Convert.ToString(Filename)));

        internal void Load(string path)
        {
            WorkbookFile.Read(this, path);
            Name = System.IO.Path.GetFileName(path);
            Path = System.IO.Path.GetDirectoryName(path);
        }
    }

    public class WorkbooksClass : Workbooks
    {
        private readonly ApplicationClass _app;
        private readonly List<WorkbookClass> _books = new List<WorkbookClass>();
        private int _created;

        internal WorkbooksClass(ApplicationClass app) { _app = app; }

        public int Count => _books.Count;
        public Workbook this[object Index] => Index is string name ? _books.First(b => string.Equals(b.Name, name, StringComparison.OrdinalIgnoreCase)) : _books[Convert.ToInt32(Index) - 1];

        internal WorkbookClass AddEmpty()
        {
            var book = new WorkbookClass(_app, "Book" + ++_created);
            _books.Add(book);
            _app.ActiveBook = book;
            return book;
        }

        internal void Remove(WorkbookClass book)
        {
            _books.Remove(book);
            if (_app.ActiveBook == book)
                _app.ActiveBook = _books.LastOrDefault();
        }

        public Workbook Add(object Template = null)
        {
            var book = AddEmpty();
            book.SheetList.Add(new WorksheetClass(book, "Sheet1"));
            book.Active = book.SheetList[0];
            _app.Raise(s => s.NewWorkbook(book));
            return book;
        }

        public Workbook Open(string Filename, object UpdateLinks = null, object ReadOnly = null, object Format = null, object Password = null, object WriteResPassword = null, object IgnoreReadOnlyRecommended = null, object Origin = null, object Delimiter = null, object Editable = null, object Notify = null, object Converter = null, object AddToMru = null, object Local = null, object CorruptLoad = null)
        {
            var path = Path.GetFullPath(Filename);
            var open = _books.FirstOrDefault(b => string.Equals(b.FullName, path, StringComparison.OrdinalIgnoreCase));
            if (open != null)
                return open;
            var book = new WorkbookClass(_app, Path.GetFileName(path));
            book.Load(path);
            _books.Add(book);
            _app.ActiveBook = book;
            foreach (var sheet in book.SheetList)
                foreach (var cell in sheet.Data.Where(c => c.Value.Formula != null).ToList())
                    sheet.Calculate(cell.Key.Row, cell.Key.Column, false);
            _app.Raise(s => s.WorkbookOpen(book));
            return book;
        }

        public IEnumerator GetEnumerator() => _books.ToList().GetEnumerator();
    }

    public class SheetsClass : Sheets
    {
        private readonly WorkbookClass _book;

        internal SheetsClass(WorkbookClass book) { _book = book; }

        public int Count => _book.SheetList.Count;

        public dynamic this[object Index] => Index is string name
            ? _book.SheetList.First(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase))
            : _book.SheetList[Convert.ToInt32(Index) - 1];

        public dynamic Add(object Before = null, object After = null, object Count = null, object Type = null)
        {
            int n = _book.SheetList.Count + 1;
            while (_book.SheetList.Any(s => string.Equals(s.Name, "Sheet" + n, StringComparison.OrdinalIgnoreCase)))
                n++;
            var sheet = new WorksheetClass(_book, "Sheet" + n);
            _book.Insert(sheet, Indexed<Range>.IsMissing(Before) && Indexed<Range>.IsMissing(After) ? _book.Active : Before, After);
            _book.App.Raise(s => s.WorkbookNewSheet(_book, sheet));
            sheet.Activate();
            return sheet;
        }

        public IEnumerator GetEnumerator() => _book.SheetList.ToList().GetEnumerator();
    }

    public class DocumentPropertiesClass : DocumentProperties
    {
        internal readonly List<DocumentPropertyClass> List = new List<DocumentPropertyClass>();

        public int Count => List.Count;
        public DocumentProperty this[object Index] => Index is string name
            ? List.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)) ?? throw new ArgumentException("No property " + name)
            : List[Convert.ToInt32(Index) - 1];

        public DocumentProperty Add(string Name, bool LinkToContent, object Type = null, object Value = null, object LinkSource = null)
        {
            var property = new DocumentPropertyClass(this, Name, (MsoDocProperties)Convert.ToInt32(Type)) { Value = Value };
            List.Add(property);
            return property;
        }

        public IEnumerator GetEnumerator() => List.ToList().GetEnumerator();
    }

    public class DocumentPropertyClass : DocumentProperty
    {
        private readonly DocumentPropertiesClass _owner;

        internal DocumentPropertyClass(DocumentPropertiesClass owner, string name, MsoDocProperties type)
        {
            _owner = owner;
            Name = name;
            Type = type;
        }

        public string Name { get; }
        public MsoDocProperties Type { get; }
        public dynamic Value { get; set; }
        public void Delete() => _owner.List.Remove(this);
    }
}
