/*
 * Exposes an optional Suid identifier that may be null.
 */
using QuadeRex;
using System;

namespace Ellevo.Data
{
  public interface WithId
  {
    Nullable<Suid> Id { get; }
  }
}
