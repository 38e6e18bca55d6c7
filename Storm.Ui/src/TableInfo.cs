/*
 * Holds table and chart settings and uses Saveable to mark which properties are persisted:
 * DateOptions and Options use SaveType.Property, and every other property uses SaveType.Ignore.
 */
using System;
using Storm.Layout;

namespace Storm.Ui
{
    public class TableInfo
    {
        /// <summary>
        /// Creates a default DateOptions and SimpleHistoryPreferences so both persisted properties
        /// are non-null on a new instance.
        /// </summary>
        public TableInfo ()
        {
          DateOptions = new DateOptions ();
          Options = new SimpleHistoryPreferences();
        }
        
        [Saveable ( SaveType.Property)]
        public DateOptions DateOptions { get; set; }
        
        [Saveable ( SaveType.Ignore)]
        public int[] MovingAverageIntervals { get; set; }
        
        [Saveable ( SaveType.Ignore)]
        public int NumberOfResultLeafs { get; set; }

        [Saveable (SaveType.Ignore)]
        public int NumberOfFields { get; set; }

        [Saveable(SaveType.Ignore)]
        public int NumberOfPeriods { get; set; }

        [Saveable (SaveType.Ignore)]
        public  Version Version { get; set; }

        [Saveable(SaveType.Ignore)]
        public int WorkbookVersion { get; set; }

        [Saveable(SaveType.Ignore)]
        public DateTime? ExpirationDate { get; set; }
        
        [Saveable (SaveType.Property)]
        public IPreferences Options { get; set; }

        [Saveable(SaveType.Ignore)]
        public string[] ResultFields { get; set; }

        /// <summary>
        /// ChartType.Line is passed to the attribute as an extra argument alongside
        /// SaveType.Ignore.
        /// </summary>
        [Saveable(SaveType.Ignore, ChartType.Line)]
        public ChartType ChartType { get; set; }

        /// <summary>
        /// The null is cast to object so it binds as a single attribute argument value.
        /// </summary>
        [Saveable(SaveType.Ignore, (object)null)]
        public string ChartName { get; set; }
    }
}
