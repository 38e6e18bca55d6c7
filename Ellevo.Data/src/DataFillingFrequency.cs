using QuadeRex.Reflection;

namespace Ellevo.Data
{
    public enum DataFillingFrequency
    {
        /// <summary>
        /// Business - five days per week.
        /// </summary>
        [DisplayNameEx("business")]
        Business,

        /// <summary>
        /// Six day - six days of week, e.g. six-day frequency for Platts assessments.
        /// </summary>
        [DisplayNameEx("six-day")]
        SixDay,

        /// <summary>
        /// Daily - seven days per week.
        /// </summary>
        [DisplayNameEx("daily")]
        Daily,
        // Names callers give to the members above, and members of their own.
        Weekdays = Business,
        WeekdaysAndSaturday = SixDay,
        AllDays = Daily
    }
}
