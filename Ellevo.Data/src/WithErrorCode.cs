using System;

namespace Ellevo.Data
{
  // If no error happens this should hold the 0 value, otherwise
  // an error code is stored into it and the error message is available
  // as well at the same object.
  public interface WithErrorCode
  {
    Nullable<int> ErrorCode { get; }
  }
}
