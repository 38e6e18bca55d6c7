/*
 * Names nine contract period kinds, Week through GasYear, with default ordinal values.
 */
namespace Ellevo.Data.Curve
{
  public enum ContractPeriod
  {
    Week, Month, Quarter, Season, Year, Summer, Winter, Cycle, GasYear
  }
}
