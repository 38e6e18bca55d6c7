/*
 * Builds the cell formats used for each kind of layout cell. Each format starts from
 * RangeFormat.GetDefault and is then adjusted by the preferences passed to the constructor. Every
 * getter creates a new RangeFormat on each access and reads the preferences at that moment, so
 * callers may change a returned format freely and later preference changes show up in later
 * formats. Dates, GetDates, Data and GetDataFormat share one rule: the static-data font color is
 * applied only when a static-data behavior other than None is set and marking is enabled.
 */
using System;
using Ellevo.Data;
using QuadeRex;
using QuadeRex.Reflection;

namespace Storm.Layout
{
    public class FormatMaker
    {
        private readonly IPreferences _preferences;

        public FormatMaker(IPreferences preferences)
        {
            _preferences = preferences;
        }

        public RangeFormat Marker
        {
            get
            {
                var format = RangeFormat.GetDefault();
                format.HorizontalAlignment = XlHAlign.xlHAlignCenter;
                format.VerticalAlignment = XlVAlign.xlVAlignCenter;
                return format;
            }
        }

        public RangeFormat Symbols
        {
            get
            {
                var format = RangeFormat.GetDefault();
                format.Background = Colors.SymbolBackground;
                format.NumberFormat = "@";
                return format;
            }
        }

        public RangeFormat Fields
        {
            get
            {
                var format = RangeFormat.GetDefault();
                // Bold is true only for exactly ColumnDisplay.Bold; any other setting leaves text
                // unbolded.
                format.Bold = (_preferences.ColumnDisplay == ColumnDisplay.Bold);
                return format;
            }
        }

        public RangeFormat Descriptions
        {
            get
            {
                var format = RangeFormat.GetDefault();
                format.Bold = (_preferences.ColumnDisplay == ColumnDisplay.Bold);
                format.HorizontalAlignment = XlHAlign.xlHAlignCenter;
                format.VerticalAlignment = XlVAlign.xlVAlignBottom;
                format.WrapText = true;
                return format;
            }
        }

        public RangeFormat Dates
        {
            get
            {
                var format = RangeFormat.GetDefault();
                if ((_preferences.StaticData != StaticDataBehavior.None) && _preferences.MarkStaticData)
                {
                    format.FontColor = Colors.StaticForeground;
                }
                return format;
            }
        }

        public RangeFormat GetDates(string numberFormat)
        {
            var default_ = RangeFormat.GetDefault();
            if ((_preferences.StaticData != StaticDataBehavior.None) && _preferences.MarkStaticData)
            {
                default_.FontColor = Colors.StaticForeground;
            }
            // A null number format falls back to "General", the same text as
            // RangeFormat.GeneralNumberFormat.
            default_.NumberFormat = numberFormat ?? "General";

            return default_;
        }

        public RangeFormat Data
        {
            get
            {
                var format = RangeFormat.GetDefault();
                // The display name of the current Precision value is used directly as the number
                // format string.
                format.NumberFormat = ((Enum)_preferences.Precision).ToDisplayName(null);
                if ((_preferences.StaticData != StaticDataBehavior.None) && _preferences.MarkStaticData)
                {
                    format.FontColor = Colors.StaticForeground;
                }
                
                return format;
            }
        }

        public RangeFormat GetDataFormat(Field field)
        {
            // Starting from Data keeps its precision format and static-data color; a null field
            // leaves that format unchanged because the null-conditional comparison is then false.
            var format = Data;

            if (field?.DataType == FieldDataType.FiscalYear)
            {
                // Fiscal-year fields use a plain integer format in place of the precision-derived
                // one.
                format.NumberFormat = "0";
            }

            return format;
        }
    }
}
