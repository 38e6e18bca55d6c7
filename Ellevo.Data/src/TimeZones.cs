/*
 * Time zone table offering a default zone, lookup by exchange code, and lookup by name.
 */
using System;

namespace Ellevo.Data
{
  public interface TimeZones : WithSynchronizationStatus
  {
    System.TimeZoneInfo Default { get; }
    System.TimeZoneInfo this[string exchangeCode] { get; }
    System.TimeZoneInfo GetByName(string timeZoneName);
  }
}
