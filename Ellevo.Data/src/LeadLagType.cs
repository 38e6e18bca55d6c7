/*
 * Units for a lead or lag; later members are aliases equal in value to an earlier unit and carry
 * its display name.
 */
using QuadeRex.Reflection;

namespace Ellevo.Data
{
    /// <summary>
    /// Unit of a lead or lag
    /// </summary>
    public enum LeadLagType
    {
        [DisplayNameEx("calendar days")]
        CalendarDays,
        [DisplayNameEx("quoted days")]
        QuotedDays,
        [DisplayNameEx("weeks")]
        Weeks,
        /// <summary>
        /// Equals Weeks, so a switch cannot list both as separate cases.
        /// </summary>
        [DisplayNameEx("weeks")]
        Week = Weeks,
        [DisplayNameEx("quarters")]
        Quarter,
        [DisplayNameEx("years")]
        Year,
        [DisplayNameEx("calendar days")]
        Day = CalendarDays,
        [DisplayNameEx("weeks")]
        Weekly = Weeks,
        [DisplayNameEx("quarters")]
        Quarterly = Quarter,
    }
}
