/*
 * Series filter modes: none, by date range, or by records back.
 */
namespace Ellevo.Data
{
  public enum TimeSeriesFiltering
  {
    None,
    DateRange,
    RecordsBack
  }
}
