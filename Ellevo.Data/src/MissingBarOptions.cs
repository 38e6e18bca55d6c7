using System.Xml.Serialization;

using Ellevo.Connectivity.IpcClient;
using QuadeRex;
using QuadeRex.Authentication;
//---------------------------------------------------------------------
namespace Ellevo.Data
{
    public enum MissingBarOptions
    {
        Previous,          // Fills in the previous range period bar
        Next,              // Future range period bar
        Interpolate,       // Calculates range period bar from surrounding range bars
        LeaveBlank,        // remove missing bars from chart
        NotAvailable,      // For Video, it means that all charted cells should be NA (#NA)
        InterpolateTradedDays, // Supported only for the Seasonal Long Term Studies, "Projected Trade Dates"
        InterpolateSkipWeekends,// Supported only for the Seasonal Long Term Studies, "Projected Trade Dates"
        PreviousProjected, // Supported only for the Seasonal Long Term Studies
        // Names callers give to the members above, and members of their own.
        CloseAndAverage,
        FillMissingWithPrevBar,
        FillMissingWithWeekBefore,
        Month1sale,
        VolumeAndOpenInterest,
        VolumeAndOpenInterestFillBefore,
        VolumeAndOpenInterestWithPrevOpenInterest,
        VolumeAndOpenInterestWithPrevOpenInterestFillBefore,
        RoundAllowed,      // a bar date taken as given, with no filling option
        // The names the formula's blanks option and the history storages read the members above by.
        LastIfBlank = LeaveBlank,             // no option, or "na"
        Ignore = LeaveBlank,
        IgnoreExactTimes = LeaveBlank,
        IgnoreMarkToCloudPricer = NotAvailable,
        NullMissingBars = NotAvailable,
        NaIfBlank = Next,                     // "n"
        NextTrade = Next,
        BlankIfBlank = Previous,              // "p"
        PreviousTraded = Previous,
        FillPrevious = Previous,
        PteIfBlank = PreviousProjected,       // "pp"
        CarryForward = PreviousProjected,
        IntermediateIfBlank = Interpolate,    // "i"
        InterpolateExceptHolidays = Interpolate,
        IssueDateIfBlank = InterpolateTradedDays, // "id"
        InterpolateExceptWeekendAndHolidays = InterpolateTradedDays,
        IssueSizeIfBlank = InterpolateSkipWeekends, // "is"
        CarryForwardTraded = InterpolateSkipWeekends,
        InterpolateExceptWeekends = InterpolateSkipWeekends,
        DatesOnly = RoundAllowed + 1,
        PricesOnly = RoundAllowed + 2
    }
 }
