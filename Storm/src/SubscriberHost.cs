/*
 * Base for objects shared by several request IDs, tracking subscribing IDs without duplicates. The
 * set starts as the EmptyArray instance, holds one ID in a one-element array, and switches to a
 * list when a second ID arrives, since fixed-size arrays cannot grow or shrink.
 */
using QuadeRex;
using QuadeRex.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Storm;

internal abstract class SubscriberHost
{
    public void AddSubscription(RequestID uniqueID)
    {
        if (_subscribers.Count == 0)
        {
            _subscribers = new[] { uniqueID };
        }
        else if (_subscribers.Count == 1)
        {
            // Adding A then B: A gives the array [A]; B copies it into a list and appends, giving
            // [A, B].
            _subscribers = _subscribers.ToList();
        }

        if (!_subscribers.Any(id => id.Equals(uniqueID)))
        {
            _subscribers.Add(uniqueID);
        }
    }

    public void RemoveSubscription(RequestID uniqueID)
    {
        // With one subscriber, only a matching ID clears it; with none, nothing is removed from
        // the fixed-size empty instance.
        if (_subscribers.Count == 1)
        {
            if (_subscribers[0].Equals(uniqueID))
            {
                _subscribers = EmptyArray<RequestID>.Instance;
            }
        }
        else if (_subscribers.Count > 0)
        {
            _subscribers.Remove(uniqueID);
        }
    }

    public bool HasSubscribers => _subscribers.Count > 0;
    public IEnumerable<RequestID> Subscribers => _subscribers;

    private IList<RequestID> _subscribers = EmptyArray<RequestID>.Instance;
}
