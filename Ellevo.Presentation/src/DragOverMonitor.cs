/*
 * Tracks whether a drag is over an element opted in through the MonitorDragOver attached property.
 * It exposes the result as the read-only IsDraggingOver property. When a drag stays for 400 ms it
 * raises a tunnelling preview event and then a bubbling DragOverStateChanged event, both with the
 * Hover state. Setting MonitorDragOver hooks PreviewDragEnter and PreviewDragLeave on the element.
 * Those handlers drive a hidden tri-state value, IsDraggingOverInternal, which absorbs leave/enter
 * pairs so the public flag does not flicker, and a one-shot timer started on the first enter
 * checks that value before raising the events.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using QuadeRex.Functional;

namespace Ellevo.Presentation
{
    public static class DragOverMonitor
    {
        /// <summary>
        /// Changing this value is the only path by which the drag handlers get attached or
        /// detached; see OnMonitorDragOverPropertyChangedCallback.
        /// </summary>
        public static readonly DependencyProperty MonitorDragOverProperty = DependencyProperty.RegisterAttached(
          "MonitorDragOver",
          typeof(bool),
          typeof(DragOverMonitor),
          new PropertyMetadata(false, OnMonitorDragOverPropertyChangedCallback)
        );

        /// <summary>
        /// The initializer also assigns IsDraggingOverPropertyKey, which is declared below without
        /// an initializer; static initializers run in textual order, so any initializer added to
        /// that field would run after this one and overwrite the key.
        /// </summary>
        public static readonly DependencyProperty IsDraggingOverProperty =
        (
            IsDraggingOverPropertyKey = DependencyProperty.RegisterAttachedReadOnly(
              "IsDraggingOver",
              typeof(bool),
              typeof(DragOverMonitor),
              new PropertyMetadata(false)
            )
        ).DependencyProperty;

        /// <summary>
        /// Guards Register and Deregister so the drag handlers are added at most once per element.
        /// </summary>
        private static readonly DependencyPropertyKey IsRegisteredPropertyKey = DependencyProperty.RegisterAttachedReadOnly(
          "IsRegistered",
          typeof(bool),
          typeof(DragOverMonitor),
          new PropertyMetadata(false)
        );

        private static readonly DependencyPropertyKey IsDraggingOverPropertyKey;

        /// <summary>
        /// Tri-state: false means no drag is over the element, true means one is, and null means a
        /// leave was seen and its confirmation is queued on the dispatcher. The default is false,
        /// which is the state in which an enter starts the hover timer.
        /// </summary>
        private static readonly DependencyPropertyKey IsDraggingOverInternalPropertyKey = DependencyProperty.RegisterAttachedReadOnly(
          "IsDraggingOverInternal",
          typeof(bool?),
          typeof(DragOverMonitor),
          new PropertyMetadata(false)
        );

        public static readonly RoutedEvent DragOverStateChangedEvent = EventManager.RegisterRoutedEvent(
          "DragOverStateChanged",
          RoutingStrategy.Bubble,
          typeof(DragOverStateChangedEventHandler),
          typeof(DragOverMonitor)
        );

        /// <summary>
        /// Tunnels before the bubbling event; a handler that sets Handled on it stops the bubbling
        /// event from being raised.
        /// </summary>
        public static readonly RoutedEvent PreviewDragOverStateChangedEvent = EventManager.RegisterRoutedEvent(
          "PreviewDragOverStateChanged",
          RoutingStrategy.Tunnel,
          typeof(DragOverStateChangedEventHandler),
          typeof(DragOverMonitor)
        );

        public static void SetMonitorDragOver(DependencyObject obj, bool value)
        {
            obj.SetValue(MonitorDragOverProperty, value);
        }

        public static bool GetMonitorDragOver(DependencyObject obj)
        {
            return (bool)obj.GetValue(MonitorDragOverProperty);
        }

        private static void SetIsRegistered(DependencyObject obj, bool value)
        {
            obj.SetValue(IsRegisteredPropertyKey, value);
        }

        private static bool GetIsRegistered(DependencyObject obj)
        {
            return (bool)obj.GetValue(IsRegisteredPropertyKey.DependencyProperty);
        }

        private static void ClearIsRegistered(DependencyObject obj)
        {
            obj.ClearValue(IsRegisteredPropertyKey);
        }

        private static void SetIsDraggingOver(DependencyObject obj, bool value)
        {
            obj.SetValue(IsDraggingOverPropertyKey, value);
        }

        public static bool GetIsDraggingOver(DependencyObject obj)
        {
            return (bool)obj.GetValue(IsDraggingOverProperty);
        }

        private static void ClearIsDraggingOver(DependencyObject obj)
        {
            obj.ClearValue(IsDraggingOverPropertyKey);
        }

        private static void SetIsDraggingOverInternal(DependencyObject obj, bool? value)
        {
            obj.SetValue(IsDraggingOverInternalPropertyKey, value);
        }

        private static bool? GetIsDraggingOverInternal(DependencyObject obj)
        {
            return (bool?)obj.GetValue(IsDraggingOverInternalPropertyKey.DependencyProperty);
        }

        private static void ClearIsDraggingOverInternal(DependencyObject obj)
        {
            obj.ClearValue(IsDraggingOverInternalPropertyKey);
        }

        /// <summary>
        /// Subscribes only to the bubbling event; objects that are neither UIElement nor
        /// ContentElement are ignored without error.
        /// </summary>
        public static void AddDragOverStateChangedHandler(DependencyObject obj, DragOverStateChangedEventHandler handler)
        {
            var ui = obj as UIElement;
            if (ui != null)
            {
                ui.AddHandler(DragOverStateChangedEvent, handler);
            }
            else
            {
                var ce = obj as ContentElement;
                if (ce != null)
                {
                    ce.AddHandler(DragOverStateChangedEvent, handler);
                }
            }
        }

        public static void RemoveDragOverStateChangedHandler(DependencyObject obj, DragOverStateChangedEventHandler handler)
        {
            var ui = obj as UIElement;
            if (ui != null)
            {
                ui.RemoveHandler(DragOverStateChangedEvent, handler);
            }
            else
            {
                var ce = obj as ContentElement;
                if (ce != null)
                {
                    ce.RemoveHandler(DragOverStateChangedEvent, handler);
                }
            }
        }

        /// <summary>
        /// Both argument objects carry the DragEventArgs from the enter that started the timer, not
        /// from the latest drag movement.
        /// </summary>
        private static void RaiseStateEventForUIElement(UIElement element, DragOverMonitorState state, DragEventArgs dragArgs)
        {
            var previewArgs = new DragOverMonitorStateEventArgs(PreviewDragOverStateChangedEvent, element, state, dragArgs);
            element.RaiseEvent(previewArgs);
            if (!previewArgs.Handled)
            {
                var args = new DragOverMonitorStateEventArgs(DragOverStateChangedEvent, element, state, dragArgs);
                element.RaiseEvent(args);
            }
        }

        private static void RaiseStateEventForContentElement(ContentElement element, DragOverMonitorState state, DragEventArgs dragArgs)
        {
            var previewArgs = new DragOverMonitorStateEventArgs(PreviewDragOverStateChangedEvent, element, state, dragArgs);
            element.RaiseEvent(previewArgs);
            if (!previewArgs.Handled)
            {
                var args = new DragOverMonitorStateEventArgs(DragOverStateChangedEvent, element, state, dragArgs);
                element.RaiseEvent(args);
            }
        }

        /// <summary>
        /// Tries the UIElement path first and falls back to ContentElement only when the first AsIf
        /// call returns false.
        /// </summary>
        private static void RaiseStateEvent(DependencyObject obj, DragOverMonitorState state, DragEventArgs dragArgs)
        {
            if (!obj.AsIf<UIElement>(ui => RaiseStateEventForUIElement(ui, state, dragArgs)))
                obj.AsIf<ContentElement>(ce => RaiseStateEventForContentElement(ce, state, dragArgs));
        }

        /// <summary>
        /// Stopping the timer first makes it fire once. Hover is raised only if the drag is still
        /// confirmed over the element; a null value (leave pending) or false suppresses it.
        /// </summary>
        private static void OnHoverTimerTick(DispatcherTimer timer, DependencyObject obj, DragEventArgs dragArgs)
        {
            timer.Stop();

            if (GetIsDraggingOverInternal(obj) == true)
                RaiseStateEvent(obj, DragOverMonitorState.Hover, dragArgs);
        }

        /// <summary>
        /// Moves the tri-state value to true. From false this is a fresh drag, so it starts the
        /// hover timer and sets IsDraggingOver. From null it cancels a pending leave without
        /// restarting the timer or touching IsDraggingOver, which is still true. From true it does
        /// nothing.
        /// </summary>
        private static void HandlePreviewDragEnter(DependencyObject obj, DragEventArgs dragArgs)
        {
            switch (GetIsDraggingOverInternal(obj))
            {
                case true:
                    break;
                case false:
                    // The timer's Tag carries the element and drag arguments, so the handler
                    // recovers them from the sender rather than capturing them.
                    var onTick = new EventHandler((s, e) =>
                    {
                        var t = (DispatcherTimer)s;
                        var (o, a) = ((DependencyObject, DragEventArgs))t.Tag;
                        OnHoverTimerTick(t, o, a);
                    });
                    // Runs for 400 ms at Background priority; the timer is kept in no field, so
                    // only this Start and the Stop in OnHoverTimerTick control it.
                    var timer = new DispatcherTimer(TimeSpan.FromMilliseconds(400), DispatcherPriority.Background,
                        onTick, obj.Dispatcher)
                    {
                        Tag = (obj, dragArgs)
                    };
                    timer.Start();

                    SetIsDraggingOver(obj, true);
                    SetIsDraggingOverInternal(obj, true);
                    break;
                default:
                    SetIsDraggingOverInternal(obj, true);
                    break;
            }
        }

        private static void OnPreviewDragEnter(object sender, DragEventArgs e)
        {
            HandlePreviewDragEnter((DependencyObject)sender, e);
        }

        /// <summary>
        /// Does not clear the flag at once: it sets the tri-state value to null and queues a check
        /// on the dispatcher. Suppose the element sees a leave and then an enter before that check
        /// runs, as when the pointer crosses from one child into another. The enter sets the value
        /// back to true, the queued check finds it is not null and does nothing, and IsDraggingOver
        /// never drops.
        /// </summary>
        private static void HandlePreviewDragLeave(DependencyObject obj)
        {
            if (GetIsDraggingOverInternal(obj) == true)
            {
                SetIsDraggingOverInternal(obj, null);
                obj.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Still null means no enter came in between, so the drag has really left the
                    // element.
                    if (GetIsDraggingOverInternal(obj) == null)
                    {
                        SetIsDraggingOverInternal(obj, false);
                        SetIsDraggingOver(obj, false);
                    }
                }));
            }
        }

        private static void OnPreviewDragLeave(object sender, DragEventArgs e)
        {
            HandlePreviewDragLeave((DependencyObject)sender);
        }

        /// <summary>
        /// handledEventsToo is true so the monitor still sees enter and leave after another handler
        /// has marked them handled.
        /// </summary>
        private static void RegisterUIElement(UIElement element)
        {
            element.AddHandler(UIElement.PreviewDragEnterEvent, new DragEventHandler(OnPreviewDragEnter), true);
            element.AddHandler(UIElement.PreviewDragLeaveEvent, new DragEventHandler(OnPreviewDragLeave), true);
        }

        private static void RegisterContentElement(ContentElement element)
        {
            element.AddHandler(ContentElement.PreviewDragEnterEvent, new DragEventHandler(OnPreviewDragEnter), true);
            element.AddHandler(ContentElement.PreviewDragLeaveEvent, new DragEventHandler(OnPreviewDragLeave), true);
        }

        private static void Register(DependencyObject obj)
        {
            // IsRegistered is set only when one of the AsIf calls returns true, so an object of
            // neither type stays unregistered.
            if (!GetIsRegistered(obj)
            && (obj.AsIf<UIElement>(RegisterUIElement) || obj.AsIf<ContentElement>(RegisterContentElement)))
            {
                SetIsRegistered(obj, true);
            }
        }

        private static void DeregisterUIElement(UIElement element)
        {
            // A new delegate removes the one added in RegisterUIElement because delegates to the
            // same static method compare equal.
            element.RemoveHandler(UIElement.PreviewDragEnterEvent, new DragEventHandler(OnPreviewDragEnter));
            element.RemoveHandler(UIElement.PreviewDragLeaveEvent, new DragEventHandler(OnPreviewDragLeave));
        }

        private static void DeregisterContentElement(ContentElement element)
        {
            element.RemoveHandler(ContentElement.PreviewDragEnterEvent, new DragEventHandler(OnPreviewDragEnter));
            element.RemoveHandler(ContentElement.PreviewDragLeaveEvent, new DragEventHandler(OnPreviewDragLeave));
        }

        private static void Deregister(DependencyObject obj)
        {
            if (GetIsRegistered(obj)
            && (obj.AsIf<UIElement>(DeregisterUIElement) || obj.AsIf<ContentElement>(DeregisterContentElement)))
            {
                ClearIsRegistered(obj);
            }
        }

        /// <summary>
        /// WPF calls this only when the value actually changes, so setting true twice reaches
        /// Register once.
        /// </summary>
        private static void OnMonitorDragOverPropertyChangedCallback(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            if ((bool)args.NewValue)
                Register(obj);
            else
                Deregister(obj);
        }
    }
}
