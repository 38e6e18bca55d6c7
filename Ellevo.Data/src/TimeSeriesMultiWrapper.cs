/*
 * Time series that wraps several underlying series, exposed through Real.
 */
namespace Ellevo.Data
{
  public interface TimeSeriesMultiWrapper : TimeSeries, WithFields
  {
    System.Collections.Generic.IEnumerable<Ellevo.Data.TimeSeries> Real { get; }
  }
}
