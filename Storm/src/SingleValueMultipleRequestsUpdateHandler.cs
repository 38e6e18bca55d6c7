using System.Collections.Generic;

namespace Storm
{
    /// <summary>
    /// One new value for several RTD topics.
    /// </summary>
    public delegate void SingleValueMultipleRequestsUpdateHandler(IEnumerable<RequestID> requestIds, in UpdateValue value);
}
