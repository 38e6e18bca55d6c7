using System.Collections.Generic;
using Storm.NewRtd;

namespace Storm
{
    /// <summary>
    /// New values for several RTD topics, one each.
    /// </summary>
    public delegate void MultipleRequestsUpdateHandler(IReadOnlyList<SubscriberUpdate> updates);
}
