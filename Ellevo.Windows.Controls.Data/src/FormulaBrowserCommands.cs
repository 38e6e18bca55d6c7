/*
 * Declares the formula browser's routed commands: clipboard actions, delete, rename, editing of a
 * description or formula, expand toggling, folder refresh, creating folders and formulas, revision
 * history, and import and export. Each is a static RoutedCommand owned by this class, so command
 * bindings and input gestures elsewhere refer to the same instances. The class only names the
 * commands and leaves their handling to whatever binds them.
 */
using System.Windows.Input;

namespace Ellevo.Windows.Controls.Data
{
    public static class FormulaBrowserCommands
    {
        public static readonly RoutedCommand CutCommand = new RoutedCommand("Cut", typeof(FormulaBrowserCommands));
        public static readonly RoutedCommand CopyCommand = new RoutedCommand("Copy", typeof(FormulaBrowserCommands));
        public static readonly RoutedCommand PasteCommand = new RoutedCommand("Paste", typeof(FormulaBrowserCommands));
        public static readonly RoutedCommand DeleteCommand = new RoutedCommand("Delete", typeof(FormulaBrowserCommands));
        public static readonly RoutedCommand RenameCommand = new RoutedCommand("Rename", typeof(FormulaBrowserCommands));
        public static readonly RoutedCommand EditDescriptionCommand = new RoutedCommand("EditDescription", typeof(FormulaBrowserCommands));
        public static readonly RoutedCommand EditFormulaCommand = new RoutedCommand("EditFormula", typeof(FormulaBrowserCommands));
        public static readonly RoutedCommand ToggleExpandCommand = new RoutedCommand("ToggleExpand", typeof(FormulaBrowserCommands));
        public static readonly RoutedCommand RefreshFolderCommand = new RoutedCommand("RefreshFolder", typeof(FormulaBrowserCommands));
        public static readonly RoutedCommand NewFolderCommand = new RoutedCommand("NewFolder", typeof(FormulaBrowserCommands));
        public static readonly RoutedCommand NewFormulaCommand = new RoutedCommand("NewFormula", typeof(FormulaBrowserCommands));
        /// <summary>
        /// The command name contains a space, unlike the field name, so anything matching on the
        /// command's Name must use "Revision History".
        /// </summary>
        public static readonly RoutedCommand ShowRevisionHistoryCommand = new RoutedCommand("Revision History", typeof(FormulaBrowserCommands));
        public static readonly RoutedCommand ImportCommand = new RoutedCommand("Import", typeof(FormulaBrowserCommands));
        public static readonly RoutedCommand ExportCommand = new RoutedCommand("Export", typeof(FormulaBrowserCommands));
    }
}
