// Stand-in for the Office core types (Microsoft.Office.Core) that the add-in uses and does not declare itself, and for stdole.IPictureDisp.
using System.Collections;

namespace Microsoft.Office.Core
{
    public interface _IMsoOleAccDispObj
    {
    }

    public interface CommandBars : IEnumerable
    {
        dynamic this[object Index] { get; }
    }

    public interface CommandBarControls : IEnumerable
    {
        int Count { get; }
        dynamic Add(object Type = null, object Id = null, object Parameter = null, object Before = null, object Temporary = null);
    }

    public interface CommandBarButton
    {
        string Caption { get; set; }
        bool Enabled { get; set; }
        bool Visible { get; set; }
        MsoButtonState State { get; set; }
    }

    public enum MsoButtonState { msoButtonUp = 0, msoButtonDown = -1 }
    public enum MsoControlType { msoControlButton = 1 }
    public enum MsoDocProperties { msoPropertyTypeNumber = 1, msoPropertyTypeBoolean, msoPropertyTypeDate, msoPropertyTypeString, msoPropertyTypeFloat }
    public enum MsoSyncEventType { msoSyncEventDownloadInitiated }

    public interface DocumentProperties : IEnumerable
    {
        int Count { get; }
        DocumentProperty this[object Index] { get; }
        DocumentProperty Add(string Name, bool LinkToContent, object Type = null, object Value = null, object LinkSource = null);
    }

    public interface DocumentProperty
    {
        string Name { get; }
        MsoDocProperties Type { get; }
        dynamic Value { get; set; }
        void Delete();
    }

    public interface LineFormat
    {
        ColorFormat ForeColor { get; }
    }

    public interface ColorFormat
    {
        int RGB { get; set; }
    }

    public interface IRibbonExtensibility
    {
        string GetCustomUI(string RibbonID);
    }

    public interface IRibbonUI
    {
        void Invalidate();
        void InvalidateControl(string ControlID);
    }

    public interface IRibbonControl
    {
        string Id { get; }
        object Context { get; }
        string Tag { get; }
    }
}

namespace stdole
{
    public interface IPictureDisp
    {
    }
}
