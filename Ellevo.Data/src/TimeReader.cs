/*
 * Minimal read-only accessor supplying a DateTime through its Time property.
 */
using System;

namespace Ellevo.Data
{
  public interface TimeReader
  {
    System.DateTime Time { get; }
  }
}
