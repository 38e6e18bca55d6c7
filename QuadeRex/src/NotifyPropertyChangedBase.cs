/*
 * Implements INotifyPropertyChanged on a private backing event and routes every subscribe and
 * unsubscribe through overridable hooks, so derived classes can refuse or observe listener
 * changes. Raises snapshot the handler and pass each args through OnNotifyPropertyChangedCore. A
 * shared counter, raised and lowered by disposable suppression tokens, silences raises while above
 * zero. Notifications raised during suppression are dropped, not queued.
 */
using System;
using System.ComponentModel;

namespace QuadeRex;
public class NotifyPropertyChangedBase : INotifyPropertyChanged
{
    /// <summary>
    /// Number of live suppression tokens; raises happen only while it is zero.
    /// </summary>
    private int _suppressCounter;

    private event PropertyChangedEventHandler? _propertyChanged;
    public bool ListenersAttached => _propertyChanged is not null;
    public bool UpdatesSuppressed => _suppressCounter > 0;

    public event PropertyChangedEventHandler PropertyChanged
    {
        add
        {
            // When the preview hook returns false, the handler is not added and the added hook is
            // not called.
            if (OnPreviewAddPropertyChangedHandler(value, _propertyChanged))
            {
                _propertyChanged += value;
                OnPropertyChangedHandlerAdded(value, _propertyChanged);
            }
        }
        remove
        {
            if (OnPreviewRemovePropertyChangedHandler(value, _propertyChanged))
            {
                _propertyChanged -= value;
                OnPropertyChangedHandlerRemoved(value, _propertyChanged);
            }
        }
    }
    protected virtual bool OnPreviewAddPropertyChangedHandler(PropertyChangedEventHandler handler, PropertyChangedEventHandler? currentHandlerList)
    {
        return true;
    }

    protected virtual bool OnPreviewRemovePropertyChangedHandler(PropertyChangedEventHandler handler, PropertyChangedEventHandler? currentHandlerList)
    {
        return true;
    }

    protected virtual void OnPropertyChangedHandlerAdded(PropertyChangedEventHandler addedHandler, PropertyChangedEventHandler? newHandlerList)
    {
    }

    protected virtual void OnPropertyChangedHandlerRemoved(PropertyChangedEventHandler removedHandler, PropertyChangedEventHandler? newHandlerList)
    {
    }

    protected virtual void OnNotifyPropertyChangedCore(PropertyChangedEventArgs propertyArgs, PropertyChangedEventHandler eventHandler)
    {
        eventHandler(this, propertyArgs);
    }

    protected virtual bool NotifyPropertyChanged(PropertyChangedEventArgs args)
    {
        if (_suppressCounter <= 0)
        {
            // Reading the field once means the null check and the call both use the same delegate.
            PropertyChangedEventHandler? handler = _propertyChanged;
            if (handler is not null)
            {
                // A null args becomes the shared all-properties args.
                OnNotifyPropertyChangedCore(args ?? NotifyPropertyChangedHelpers.AllPropertiesChangedArgs, handler);
                return true;
            }
        }
        return false;
    }
    protected virtual bool NotifyPropertiesChanged(params PropertyChangedEventArgs[] multipleArgs)
    {
        if (multipleArgs is not null && _suppressCounter <= 0)
        {
            PropertyChangedEventHandler? handler = _propertyChanged;
            if (handler is not null)
            {
                for (int i = 0; i < multipleArgs.Length; i++)
                {
                    PropertyChangedEventArgs arg = multipleArgs[i] ?? NotifyPropertyChangedHelpers.AllPropertiesChangedArgs;
                    OnNotifyPropertyChangedCore(arg, handler);
                    // Entries after an all-properties args are skipped; for example, {A, all, B}
                    // raises A and all, but not B.
                    if (NotifyPropertyChangedHelpers.IsAllPropertiesArgs(arg, true, true))
                    {
                        break;
                    }
                }
                // Returns true whenever a listener exists, even for an empty array.
                return true;
            }
        }
        return false;
    }
    protected bool NotifyPropertyChanged(string propertyName) => NotifyPropertyChanged(new PropertyChangedEventArgs(propertyName));



    protected bool NotifyAllPropertiesChanged() => NotifyPropertyChanged(NotifyPropertyChangedHelpers.AllPropertiesChangedArgs);

    protected virtual void OnNotificationsSuppressed()
    {
    }

    protected virtual void OnNotificationsResumed()
    {
    }


    /// <summary>
    /// Clears every listener at once and bypasses the preview hook; the removed hook receives the
    /// whole former list and a null new list.
    /// </summary>
    protected bool DettachAllListeners()
    {
        PropertyChangedEventHandler? handler = _propertyChanged;
        if (handler is not null)
        {
            _propertyChanged = null;
            OnPropertyChangedHandlerRemoved(handler, null);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Fires OnNotificationsSuppressed only when the count steps from zero to one, and returns the
    /// count from before the increment.
    /// </summary>
    int IncSuppressCounter()
    {
        if (_suppressCounter == 0)
        {
            OnNotificationsSuppressed();
        }
        return _suppressCounter++;
    }

    /// <summary>
    /// Resume fires only when the last token ends; for example, with two tokens, disposals go 2→1
    /// and then 1→0. A surplus Dispose is clamped back to zero without firing the hook.
    /// </summary>
    int DecSuppressCounter()
    {
        _suppressCounter--;
        if (_suppressCounter < 0)
        {
            _suppressCounter = 0;

        }
        else if (_suppressCounter == 0)
        {
            OnNotificationsResumed();
        }
        return _suppressCounter;
    }

    public NotificationSuppressionToken GetNotificationSuppressionToken()
    {
        return new(this);
    }

    /// <summary>
    /// Each token should be disposed exactly once, typically with using. Because this is a struct,
    /// disposing two copies of one token decrements the counter twice.
    /// </summary>
    public readonly struct NotificationSuppressionToken : IDisposable
    {
        public readonly NotifyPropertyChangedBase Owner;

        public NotificationSuppressionToken(NotifyPropertyChangedBase owner)
        {
            Owner = owner;
            Owner.IncSuppressCounter();
        }

        public void Dispose()
        {
            Owner.DecSuppressCounter();
        }
    }
}
