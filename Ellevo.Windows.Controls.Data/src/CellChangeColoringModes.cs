/*
 * Lists the cell change-coloring modes, each with a display name and a description, in a fixed
 * read-only collection that selection lists can bind to.
 */
using QuadeRex.Reflection;

namespace Ellevo.Windows.Controls.Data
{
    public static class CellChangeColoringModes
    {
        /// <summary>
        /// Built once at class initialization. The first entry is None, which matches the default
        /// used by the shared settings.
        /// </summary>
        public static readonly System.Collections.ObjectModel.ReadOnlyCollection<NamedValue<CellChangeColoringMode>> Values = new System.Collections.ObjectModel.ReadOnlyCollection<NamedValue<CellChangeColoringMode>>(new[]
        {
            new NamedValue<CellChangeColoringMode>(CellChangeColoringMode.None      , "Disabled"  , description:"Do not use Change Coloring Mode."),
            new NamedValue<CellChangeColoringMode>(CellChangeColoringMode.Background, "Background", description:"Change background color of a numeric cell when its value changes."),
            new NamedValue<CellChangeColoringMode>(CellChangeColoringMode.Text      , "Text"      , description:"Change text color of a numeric cell when its value changes."),
        });
    }
}
