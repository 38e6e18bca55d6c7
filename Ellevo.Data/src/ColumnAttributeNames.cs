using System.Linq;

namespace Ellevo.Data
{
    public static class ColumnAttributeNames
    {
        /// <summary>
        /// Specifies that this column will not be visible.
        /// </summary>
        public const string Hidden = "HIDDEN";

        /// <summary>
        /// Specifies that the column header value should be left aligned. This can not be used with HEADER_RIGHT or HEADER_CENTER.
        /// </summary>
        public const string HeaderLeft = "HEADER_LEFT";

        /// <summary>
        /// Specifies that the column header value should be right aligned.  This can not be used with HEADER_LEFT or HEADER_CENTER.
        /// </summary>
        public const string HeaderRight = "HEADER_RIGHT";

        /// <summary>
        /// Specifies that the column header value should be center aligned.  This can not be used with HEADER_RIGHT or HEADER_LEFT.
        /// </summary>
        public const string HeaderCenter = "HEADER_CENTER";

        /// <summary>
        /// Specifies that the column header value should be treated like a date or a datetime.
        /// </summary>
        public const string HeaderDateTime = "HEADER_DATETIME";
        
        /// <summary>
        /// Specifies that all column values for this field should be left aligned.  This can not be used with RIGHT or CENTER.
        /// </summary>
        public const string LeftAlign = "LEFT";
 
         /// <summary>
         /// Specifies that the column value should be right aligned. This can not be used with LEFT or CENTER.
         /// </summary>
        public const string RightAlign = "RIGHT";
 
         /// <summary>
         /// Specifies that the column value should be center aligned.  This can not be used with LEFT or RIGHT.
         /// </summary>
        public const string CenterAlign = "CENTER";

        /// <summary>
        /// Turn the horator attribute to enable column to represent time with timezone.
        /// </summary>
         public const string TimeZoneApplicable = "TZ";

        /// <summary>
        /// Turn the horator attribute to enable following column to use heat map.
        /// </summary>
        public const string HeatMapSource = "HMSRC";

        /// <summary>
        /// Turn the horator attribute to enable flash update for the following column value.
        /// </summary>
        public const string Flash = "FLASH";

        /// <summary>
        /// Instructs the formatter to color the symbol value red or green depending whether the symbol is up or down.  
        /// For this to work, the symbol has to provide a quote snapshot agent and include both the 1) PreviousClose and 2) Last Traded Price in DataFields ("AC" column of "A" attribute).
        /// </summary>
        public const string SignColored = "SIGN";

        /// <summary>
        /// Instructs the formatter to highlight the symbol value with grey background color when no update from server has been received since the symbol subscription.
        /// For the first ticks, the symbol is quoted with a flat tick; since the last quote is unknown in this case, it has to be provided by the API in the symbol snapshot fields (see TICKER spec).
        /// </summary>
        public const string TickColored = "TICKER";

        /// <summary>
        /// Instructs the formatter to use simple formatting code provided in horator attribute string instead of symbol preferences to format value for this column.
        /// "MM/dd/yy" is an example of the formatting code.
        /// </summary>
        public const string CustomFormat = "FMT";

        /// <summary>
        /// Instructs the client application to map the symbol value into another value before rendering it. 
        /// A hardcoded list of value mapping is provided to the client in the horator attribute like this "MAPVAL=(0,Baseload)(1,Peak)(2,Offpeak)(3,Weekend 2)" for example. 
        /// The symbol will always return "0", "1", ... etc. and the client will map it to a more descriptive string to render the data.
        /// </summary>
        public const string MapValue = "MAPVAL";
    }
}
