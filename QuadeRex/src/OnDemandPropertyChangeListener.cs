/*
 * Turns the base class's handler add and remove callbacks into two hooks that fire when the
 * subscriber list goes from empty to one and back to empty, so derived types can do work only
 * while someone listens.
 */
using System.ComponentModel;

namespace QuadeRex
{
    public class OnDemandPropertyChangeListener : NotifyPropertyChangedBase
    {
        protected virtual void OnFirstListenerAttached()
        {
        }

        protected virtual void OnAllListenersRemoved()
        {
        }

        protected override bool OnPreviewAddPropertyChangedHandler
        (
            PropertyChangedEventHandler handler,
            PropertyChangedEventHandler currentHandlerList
        )
        {
            // A null current list means this add is the first subscriber.
            if (currentHandlerList == null)
                OnFirstListenerAttached();

            return true;
        }

        protected override void OnPropertyChangedHandlerRemoved
        (
            PropertyChangedEventHandler removedHandler,
            PropertyChangedEventHandler newHandlerList
        )
        {
            if (newHandlerList == null)
                OnAllListenersRemoved();
        }
    }


}
