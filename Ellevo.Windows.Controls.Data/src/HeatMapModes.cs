/*
 * Lists every heat-map mode with a display name and a description in a fixed, read-only
 * collection, for places where a user picks how quote rows are tinted by net or percent change.
 */
using QuadeRex.Reflection;

namespace Ellevo.Windows.Controls.Data
{
    public static class HeatMapModes
    {
        /// <summary>
        /// Built once when the class is initialized. Wrapping the array in ReadOnlyCollection stops
        /// callers from adding or replacing entries, and callers see the entries in the order
        /// written here.
        /// </summary>
        public static readonly System.Collections.ObjectModel.ReadOnlyCollection<NamedValue<HeatMapMode>> Values = new System.Collections.ObjectModel.ReadOnlyCollection<NamedValue<HeatMapMode>>(new[]
        {
            new NamedValue<HeatMapMode>(HeatMapMode.None,                            "Disabled"              , description:"Do not use Heat Mapping."),
            new NamedValue<HeatMapMode>(HeatMapMode.RowText,                         "Row Text"              , description:"Apply Heat Map to row text (based on Net/% Change)."),
            new NamedValue<HeatMapMode>(HeatMapMode.RowBackground,                   "Row Background"        , description:"Apply Heat Map to row background (based on Net/% Change)."),
            new NamedValue<HeatMapMode>(HeatMapMode.NetPctChangeColumnsOnlyText,     "Net/% Change text"     , description:"Apply Heat Map only to Net and Percent change column text."),
            new NamedValue<HeatMapMode>(HeatMapMode.NetPctChangeColumnsOnlyBackground, "Net/% Change background", description:"Apply Heat Map only to Net and Percent change column background."),
        });
    }
}
