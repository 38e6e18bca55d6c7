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
    }
 }
