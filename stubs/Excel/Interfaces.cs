// Stand-in for the Excel object model: the interfaces of Microsoft.Office.Interop.Excel (application, workbooks, sheets, ranges) with the members the add-in calls.
using System.Collections;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.Excel
{
    public interface _Application
    {
        Range ActiveCell { get; }
        dynamic ActiveSheet { get; }
        Workbook ActiveWorkbook { get; }
        Window ActiveWindow { get; }
        AddIns AddIns { get; }
        Application Application { get; }
        XlCalculation Calculation { get; set; }
        CommandBars CommandBars { get; }
        XlCutCopyMode CutCopyMode { get; set; }
        bool DisplayAlerts { get; set; }
        bool EnableEvents { get; set; }
        int Hwnd { get; }
        Indexed<dynamic> International { get; }
        bool Ready { get; }
        dynamic Selection { get; }
        Sheets Sheets { get; }
        bool ScreenUpdating { get; set; }
        Range ThisCell { get; }
        string Version { get; }
        Workbooks Workbooks { get; }
        WorksheetFunction WorksheetFunction { get; }
        dynamic InputBox(string Prompt, object Title = null, object Default = null, object Left = null, object Top = null, object HelpFile = null, object HelpContextID = null, object Type = null);
        Range Intersect(Range Arg1, Range Arg2, object Arg3 = null, object Arg4 = null);
        Range Union(Range Arg1, Range Arg2, object Arg3 = null, object Arg4 = null);
        void OnTime(object EarliestTime, string Procedure, object LatestTime = null, object Schedule = null);
        dynamic Run(object Macro, object Arg1 = null, object Arg2 = null, object Arg3 = null, object Arg4 = null, object Arg5 = null, object Arg6 = null, object Arg7 = null, object Arg8 = null);
    }

    public interface Application : _Application
    {
    }

    public interface Workbooks : IEnumerable
    {
        int Count { get; }
        Workbook this[object Index] { get; }
        Workbook Add(object Template = null);
        Workbook Open(string Filename, object UpdateLinks = null, object ReadOnly = null, object Format = null, object Password = null, object WriteResPassword = null, object IgnoreReadOnlyRecommended = null, object Origin = null, object Delimiter = null, object Editable = null, object Notify = null, object Converter = null, object AddToMru = null, object Local = null, object CorruptLoad = null);
    }

    public interface _Workbook
    {
        dynamic ActiveSheet { get; }
        Application Application { get; }
        dynamic Container { get; }
        dynamic CustomDocumentProperties { get; }
        string FullName { get; }
        bool IsInplace { get; }
        string Name { get; }
        string Path { get; }
        bool Saved { get; set; }
        Sheets Sheets { get; }
        Sheets Worksheets { get; }
        void Activate();
        void BreakLink(string Name, XlLinkType Type);
        void Close(object SaveChanges = null, object Filename = null, object RouteWorkbook = null);
        dynamic LinkSources(object Type = null);
        void Save();
        void SaveAs(object Filename = null, object FileFormat = null, object Password = null, object WriteResPassword = null, object ReadOnlyRecommended = null, object CreateBackup = null, XlSaveAsAccessMode AccessMode = XlSaveAsAccessMode.xlNoChange, object ConflictResolution = null, object AddToMru = null, object TextCodepage = null, object TextVisualLayout = null, object Local = null);
        void SaveCopyAs(object Filename = null);
    }

    public interface Workbook : _Workbook
    {
    }

    public interface Sheets : IEnumerable
    {
        int Count { get; }
        dynamic this[object Index] { get; }
        dynamic Add(object Before = null, object After = null, object Count = null, object Type = null);
    }

    public interface _Worksheet
    {
        Application Application { get; }
        Range Cells { get; }
        Range Columns { get; }
        CustomProperties CustomProperties { get; }
        int Index { get; }
        ListObjects ListObjects { get; }
        string Name { get; set; }
        dynamic Parent { get; }
        bool ProtectContents { get; }
        Indexed<Range> Range { get; }
        Range Rows { get; }
        Tab Tab { get; }
        XlSheetType Type { get; }
        Range UsedRange { get; }
        XlSheetVisibility Visible { get; set; }
        void Activate();
        dynamic ChartObjects(object Index = null);
        void Copy(object Before = null, object After = null);
        void Delete();
        dynamic Evaluate(object Name);
        Range get_Range(object Cell1, object Cell2 = null);
        void Move(object Before = null, object After = null);
        void Paste(object Destination = null, object Link = null);
        void Select(object Replace = null);
    }

    public interface Worksheet : _Worksheet
    {
    }

    public interface Range : IEnumerable
    {
        dynamic this[object RowIndex, object ColumnIndex = null] { get; set; }
        Indexed<string> Address { get; }
        Application Application { get; }
        Areas Areas { get; }
        Range Cells { get; }
        int Column { get; }
        Range Columns { get; }
        Comment Comment { get; }
        int Count { get; }
        Range EntireColumn { get; }
        Range EntireRow { get; }
        Font Font { get; }
        dynamic Formula { get; set; }
        dynamic HasFormula { get; }
        dynamic Height { get; }
        dynamic Hidden { get; set; }
        dynamic HorizontalAlignment { get; set; }
        dynamic Left { get; }
        dynamic NumberFormat { get; set; }
        dynamic NumberFormatLocal { get; set; }
        Indexed<Range> Offset { get; }
        dynamic Parent { get; }
        Indexed<Range> Resize { get; }
        int Row { get; }
        dynamic RowHeight { get; set; }
        Range Rows { get; }
        dynamic Text { get; }
        dynamic Top { get; }
        dynamic Value { get; set; }
        dynamic Value2 { get; set; }
        dynamic Width { get; }
        Worksheet Worksheet { get; }
        dynamic WrapText { get; set; }
        dynamic Activate();
        Comment AddComment(object Text = null);
        dynamic AutoFit();
        dynamic ClearContents();
        dynamic ClearNotes();
        dynamic ClearFormats();
        dynamic Copy(object Destination = null);
        dynamic Delete(object Shift = null);
        dynamic Insert(object Shift = null, object CopyOrigin = null);
        string get_Address(object RowAbsolute = null, object ColumnAbsolute = null, XlReferenceStyle ReferenceStyle = XlReferenceStyle.xlA1, object External = null, object RelativeTo = null);
        Range get_Offset(object RowOffset = null, object ColumnOffset = null);
        Range get_Resize(object RowSize = null, object ColumnSize = null);
        dynamic PasteSpecial(XlPasteType Paste = XlPasteType.xlPasteAll, XlPasteSpecialOperation Operation = XlPasteSpecialOperation.xlPasteSpecialOperationNone, object SkipBlanks = null, object Transpose = null);
        dynamic Select();
        Range SpecialCells(XlCellType Type, object Value = null);
    }

    public interface Areas : IEnumerable
    {
        int Count { get; }
        Range this[int Index] { get; }
    }

    public interface Font
    {
        dynamic Bold { get; set; }
    }

    public interface Comment
    {
        string Text(object Text = null, object Start = null, object Overwrite = null);
        void Delete();
    }

    public interface CustomProperties : IEnumerable
    {
        int Count { get; }
        CustomProperty this[object Index] { get; }
        CustomProperty Add(string Name, object Value);
    }

    public interface CustomProperty
    {
        string Name { get; set; }
        dynamic Value { get; set; }
        void Delete();
    }

    public interface ListObjects : IEnumerable
    {
        int Count { get; }
        ListObject this[object Index] { get; }
        ListObject Add(XlListObjectSourceType SourceType = XlListObjectSourceType.xlSrcRange, object Source = null, object LinkSource = null, XlYesNoGuess XlListObjectHasHeaders = XlYesNoGuess.xlGuess, object Destination = null, object TableStyleName = null);
    }

    public interface ListObject
    {
        string Name { get; set; }
        Range Range { get; }
        dynamic TableStyle { get; set; }
    }

    public interface Tab
    {
        dynamic ColorIndex { get; set; }
    }

    public interface Window
    {
        int ScrollColumn { get; set; }
        int ScrollRow { get; set; }
        Range VisibleRange { get; }
        dynamic Zoom { get; set; }
    }

    public interface AddIns : IEnumerable
    {
        int Count { get; }
        AddIn this[object Index] { get; }
        AddIn Add(string Filename, object CopyFile = null);
    }

    public interface AddIn
    {
        bool Installed { get; set; }
        string Name { get; }
        string progID { get; }
    }

    public interface WorksheetFunction
    {
        dynamic RTD(object progID, object server, object topic1, object topic2 = null, object topic3 = null, object topic4 = null, object topic5 = null, object topic6 = null, object topic7 = null, object topic8 = null, object topic9 = null, object topic10 = null, object topic11 = null, object topic12 = null, object topic13 = null, object topic14 = null, object topic15 = null, object topic16 = null, object topic17 = null, object topic18 = null, object topic19 = null, object topic20 = null, object topic21 = null, object topic22 = null, object topic23 = null, object topic24 = null, object topic25 = null, object topic26 = null, object topic27 = null, object topic28 = null);
        string Substitute(string Arg1, string Arg2, string Arg3, object Arg4 = null);
    }

    public interface Hyperlink
    {
    }

    public interface PivotTable
    {
    }

    public interface XmlMap
    {
    }
}
