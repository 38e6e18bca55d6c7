/*
 * Builds the text of a GvCombineDate spreadsheet call that compares one date cell with the first
 * date cell of the same column for a chosen period. The constructor fixes both cell references,
 * the field value and the period once. The Value getter then reads each part's own Value and joins
 * them into the call. Nothing is rendered until the formula text is requested, so a lazy field is
 * read only at that point.
 */
using System;
using System.Linq;
using Ellevo.Data;
using QuadeRex;
using static System.Linq.Enumerable;
using QuadeRex.Text;

namespace Storm.Layout
{
    /// <summary>
    /// Evaluates to the formula to call the GvCombineDate function.
    /// 
    /// @@MarkdownOutline Elements of a Spreadsheet
    /// @@MarkdownId GvCombineDateElement
    /// @@MarkdownTitle GvCombineDate
    /// @@MarkdownOrder 40
    /// 
    /// A GvCombineDate element places a GvCombineDate function call in a worksheet. 
    /// This function takes date, finds a year in a date depending on what period
    /// user wants to filter by, and if dates belongs to a filter period or not
    /// calculates appropriate value what is need by grouped view controls to filter
    /// a chart.
    /// 
    /// **Important:** this element is designed to be used with grouped view controls and
    /// it should not be used somewhere else.
    /// 
    /// ### xml ###
    /// 
    ///     <zero:GvCombineDate dates="..." current="..." field="..." period="..."/>
    /// 
    /// ### Parameters ###
    /// 
    /// @@MarkdownRef #formula-call-parameters
    /// 
    /// | Parameter          | Description
    /// |--------------------|-------------
    /// | `dates`            | Column spreadsheet reference containing dates.
    /// | `current`          | Row number of the current date in the column.
    /// | `newField`         | Grouped view control calculated field.
    /// | `period`           | Grouped view control period.
    /// 
    /// ### Function Evaluation ###
    /// 
    /// A GvCombineDate element calls a `GvCombineDate` function with arguments built from the
    /// attributes. In the above case, the result is:
    /// 
    ///     =GvCombineDate(#(dates, 1, current), #(dates, 1, Row0), newField, "quater")
    /// 
    /// ### Result ###
    /// 
    /// This feature works by receiving date, and depending on the period extracts year and adds it to the
    /// received date (if option period quarter is selected day and month are aslo taken). Next the received
    /// date compares to the year and the month taken at first row from first column (if option year is selected
    /// only the year from first row from first column is compared, at period quarter the day and month are aslo taken.
    /// In case if dates are equal the grouped view colomn 'newField' gets some value. In our example the grouped view
    /// column 'newField' is filled with value 1.
    /// </summary>
    public class GvCombineDate : WithValue
    {
        /// <summary>
        /// Reference to the date at the requested index of the column.
        /// </summary>
        private readonly CellReference _dayAndMonth;
        /// <summary>
        /// Reference to index 0 of the same column, the baseline that each row's date is compared
        /// with. When current is 0, both references name the same cell.
        /// </summary>
        private readonly CellReference _firstDayAndMonth;
        /// <summary>
        /// Field argument, read only when the formula text is built.
        /// </summary>
        private readonly LazyValue _field;
        /// <summary>
        /// Period argument, rendered from its ToString text in lower case.
        /// </summary>
        private readonly SeasonalType _period;

        /// <summary>
        /// Combines date to calculation available by GVC.
        /// </summary>
        /// <param name="dates">Date to compare.</param>
        /// <param name="current">Current date.</param>
        /// <param name="field">Field to be filled with calculated values.</param>
        /// <param name="period">Period to be filledtered.</param>
        public GvCombineDate(
            Column dates, int current, LazyValue field, SeasonalType period,
            ReferenceType type)
        {
            // Both references take the same ReferenceType, so the pair is written in one reference
            // style.
            _dayAndMonth = new CellReference(dates[current], type);
            _firstDayAndMonth = new CellReference(dates[0], type);
            _field = field;
            _period = period;
        }

        /// <summary>
        /// Return calculation formula.
        /// </summary>
        public string Value
        {
            get
            {
                // The references come first, then the field, then the period. The period's
                // ToString text is lowercased before StringExtensions.Enquote is applied, so a period
                // whose text is "Quarter" is passed as "quarter". The result has no leading equals
                // sign.
                return
                    $"GvCombineDate({_dayAndMonth.Value}, {_firstDayAndMonth.Value}, " +
                    $"{_field.Value}, {StringExtensions.Enquote(_period.ToString().ToLower())})";
            }
        }
    }
}
