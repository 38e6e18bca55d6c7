/*
 * Disposable, covariant wrapper pairing a Result with sync status and an error code.
 */
using System;

namespace Ellevo.Data
{
  public interface SynchronizedResult<out TResult> : WithSynchronizationStatus, WithErrorCode, IDisposable
  {
    TResult Result { get; }
  }
}
