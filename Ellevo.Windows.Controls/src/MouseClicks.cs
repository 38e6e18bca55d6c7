/*
 * An attached behaviour that adds two events to any UIElement. MouseClick fires when the same
 * button on the same device is pressed and released inside the element. DragInitiated fires when
 * the mouse moves past the system drag distance while a button is held. Setting
 * EnableMouseClickEvents or EnableDragEvents creates one MouseClickEnabler per element, stored in
 * a read-only attached property, and it is disposed and cleared once both flags are false. The
 * enabler carries the pending press across the element's mouse events: preview down records it,
 * preview move may turn it into a drag, preview up checks the release, and the bubbling MouseUp
 * raises MouseClick.
 */
namespace Ellevo.Windows.Controls
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Windows;
    using System.Windows.Input;
    using QuadeRex;
    using Ellevo.Presentation;

    [SuppressMessage("Microsoft.StyleCop.CSharp.NamingRules",
                     "SA1313:ParameterNamesMustBeginWithLowerCaseLetter",
                     Justification = "By design")]
    public static class MouseClicks
    {
        /// <summary>
        /// Both flags share one change callback, because either of them needs the same single
        /// enabler instance.
        /// </summary>
        public static readonly DependencyProperty EnableMouseClickEventsProperty =
            DependencyProperty.RegisterAttached("EnableMouseClickEvents", typeof(bool), typeof(MouseClicks),
                                                new FrameworkPropertyMetadata(BooleanBoxes.FalseBox,
                                                                              FrameworkPropertyMetadataOptions.None,
                                                                              OnEnableMouseEventsChanged));
        public static readonly DependencyProperty EnableDragEventsProperty =
            DependencyProperty.RegisterAttached("EnableDragEvents", typeof(bool), typeof(MouseClicks),
                                                new FrameworkPropertyMetadata(BooleanBoxes.FalseBox,
                                                                              FrameworkPropertyMetadataOptions.None,
                                                                              OnEnableMouseEventsChanged));

        private static void OnEnableMouseEventsChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            // Elements that are not UIElements are ignored, and so are writes that do not change
            // the value.
            var element = sender as UIElement;
            if (element != null)
            {
                bool newValue = (bool) args.NewValue;

                if (newValue != (bool) args.OldValue)
                {
                    var useMouseClickEnabler = GetShouldUseMouseClickEnabler(element, newValue, args.Property);
                    UpdateMouseClickEnablerInstance(element, useMouseClickEnabler);

                }
            }
        }


        #region MouseClickEnabler

        public static MouseClickEnabler GetMouseClickEnabler(DependencyObject obj)
        {
            // Returns null when the element has no enabler, because the read-only property has no
            // default instance.
            return obj.GetValue(MouseClickEnablerProperty) as MouseClickEnabler;
        }

        private static readonly DependencyPropertyKey MouseClickEnablerPropertyKey =
            DependencyProperty.RegisterAttachedReadOnly("MouseClickEnabler", typeof(MouseClickEnabler), typeof(MouseClicks),
                                                        new FrameworkPropertyMetadata());

        public static readonly DependencyProperty MouseClickEnablerProperty = MouseClickEnablerPropertyKey.DependencyProperty;

        private static void SetMouseClickEnabler(DependencyObject obj, MouseClickEnabler enabler)
        {
            // Passing null clears the value, so the property falls back to its null default
            // instead of storing null locally.
            if (enabler == null) obj.ClearValue(MouseClickEnablerPropertyKey);
            else obj.SetValue(MouseClickEnablerPropertyKey, enabler);
        }

        #endregion

        [SuppressMessage("ReSharper", "UnusedParameter.Local")]
        private static bool GetShouldUseMouseClickEnabler(UIElement element, bool newValue, DependencyProperty changedProperty)
        {
            bool any = false;

            // The property being changed contributes its new value and the other one its current
            // value. For example, clearing EnableMouseClickEvents while EnableDragEvents is true
            // still yields true, so the enabler is kept.
            any |= changedProperty == EnableMouseClickEventsProperty ? newValue : GetEnableMouseClickEvents(element);
            any |= changedProperty == EnableDragEventsProperty ? newValue : GetEnableDragEvents(element);

            return any;
        }

        [SuppressMessage("ReSharper", "UnusedParameter.Local")]
        private static void UpdateMouseClickEnablerInstance(UIElement element, bool enabled)
        {
            var enabler = GetMouseClickEnabler(element);
            // This is idempotent: enabling again keeps the existing enabler, so there are never
            // two sets of handlers on one element.
            if (enabled)
            {
                if (enabler == null)
                {
                    var newEnabler = new MouseClickEnabler(element);
                    SetMouseClickEnabler(element, newEnabler);
                }
            }
            else
            {
                if (enabler != null)
                {
                    // Unhooks the element's mouse events before the reference is dropped.
                    enabler.Dispose();
                    SetMouseClickEnabler(element, null);
                }
            }
        }

        public static void SetEnableMouseClickEvents(UIElement element, bool val)
        {
            element.SetValue(EnableMouseClickEventsProperty, BooleanBoxes.Box(val));
        }

        public static bool GetEnableMouseClickEvents(UIElement element)
        {
            return (bool)element.GetValue(EnableMouseClickEventsProperty);
        }

        public static void SetEnableDragEvents(UIElement element, bool val)
        {
            element.SetValue(EnableDragEventsProperty, BooleanBoxes.Box(val));
        }

        public static bool GetEnableDragEvents(UIElement element)
        {
            return (bool)element.GetValue(EnableDragEventsProperty);
        }

        public sealed class MouseClickEnabler : IDisposable
        {
            private readonly UIElement _element;
            /// <summary>
            /// _mouseDownButton holds the pending press. _mouseUpButton holds a release that
            /// matched it, waiting for the bubbling MouseUp. Both are null when no click is in
            /// progress.
            /// </summary>
            private MouseButton? _mouseDownButton;
            private MouseButton? _mouseUpButton;
            private MouseDevice _mouseDownDevice;
            private bool _capturing;
            private Point _mouseDownScreenPos;

            public MouseClickEnabler(UIElement element)
            {
                _element = element;
                _element.PreviewMouseDown += OnPreviewMouseDown;
                _element.PreviewMouseUp += OnPreviewMouseUp;
                _element.PreviewMouseMove += OnPreviewMouseMove;
                _element.MouseUp += OnMouseUp;
                _element.LostMouseCapture += OnLostMouseCapture;
            }

            #region EventHandling

            private void OnLostMouseCapture(object sender, MouseEventArgs e)
            {
                // Losing capture between the press and the bubbling MouseUp forgets the press, so
                // no MouseClick follows.
                _mouseDownButton = _mouseUpButton = null;
            }

            void OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
            {
                _mouseUpButton = null;

                // A press is recorded only when no other press is pending and the point lies
                // inside the element. Pressing a second button while one is held, or pressing
                // outside, clears the pending press instead, so neither button produces a click.
                if (!_mouseDownButton.HasValue && IsMouseClickWithin(_element as FrameworkElement, e.GetPosition(_element)))
                {
                    _mouseDownButton = e.ChangedButton;
                    _mouseDownDevice = e.MouseDevice;
                    // Stored in screen coordinates, so later moves are compared independently of
                    // where the element sits.
                    _mouseDownScreenPos = _element.PointToScreen(e.GetPosition(_element));
                }
                else
                {
                    _mouseDownButton = null;
                }
            }

            private bool IsMouseClickWithin(FrameworkElement element, Point point)
            {
                if (element != null)
                {
                    // The valid range is half-open: with ActualWidth 100, X from 0 up to 99.99 is
                    // inside and X = 100 is outside. Elements that are not FrameworkElements
                    // always count as inside.
                    if (element.ActualWidth <= point.X || element.ActualHeight <= point.Y || point.X < 0 || point.Y < 0)
                    {
                        return false;
                    }
                }

                return true;
            }

            void OnPreviewMouseUp(object sender, MouseButtonEventArgs e)
            {
                _mouseUpButton = null;
                try
                {
                    // A release counts only for the same button on the same MouseDevice as the
                    // recorded press. It is handed on to OnMouseUp through _mouseUpButton.
                    if (_mouseDownButton.HasValue && e.ChangedButton == _mouseDownButton.Value &&
                        ReferenceEquals(e.MouseDevice, _mouseDownDevice))
                    {
                        _mouseUpButton = _mouseDownButton;
                    }
                }
                finally
                {
                    // The press is cleared on every preview release, matching or not, so a later
                    // release cannot reuse it.
                    _mouseDownButton = null;
                }
            }

            private bool IsMouseMovementOverDragThreshold(Point mouseScreenPos)
            {
                // Without a pending press this is always false. Otherwise the move counts as a
                // drag once either axis reaches its system minimum, since the test is >=.
                bool result = _mouseDownButton.HasValue &&
                              (System.Math.Abs(mouseScreenPos.X - _mouseDownScreenPos.X) >= SystemParameters.MinimumHorizontalDragDistance ||
                               System.Math.Abs(mouseScreenPos.Y - _mouseDownScreenPos.Y) >= SystemParameters.MinimumVerticalDragDistance);

                return result;
            }

            void OnPreviewMouseMove(object sender, MouseEventArgs e)
            {
                // Set only while this handler captures the mouse and raises DragInitiated. Any
                // mouse move that arrives during that work is marked handled and skipped.
                if (_capturing)
                {
                    e.Handled = true;
                    return;
                }

                if (_mouseDownButton.HasValue && ReferenceEquals(e.MouseDevice, _mouseDownDevice))
                {
                    var mousePos = _element.PointToScreen(e.GetPosition(_element));
                    if (IsMouseMovementOverDragThreshold(mousePos))
                    {
                        try
                        {
                            // An original source that DragSourceHelper excludes from drag
                            // detection gets no DragInitiated. The finally below still clears the
                            // press, so that gesture produces no click either.
                            var originSource = e.OriginalSource as DependencyObject;

                            if (originSource != null)
                            {
                                bool exclude = DragSourceHelper.GetExcludeFromDragDetection(originSource);
                                if (exclude)
                                {
                                    return;
                                }
                            }

                            // Once the threshold is passed, the press is forgotten even when drag
                            // events are disabled, so a press that moved too far never yields a
                            // MouseClick.
                            if (GetEnableDragEvents(_element))
                            {
                                _capturing = true;
                                try
                                {
                                    // Capture is taken only when nothing holds it or it lies
                                    // outside this element. The original source is captured if it
                                    // is an IInputElement; otherwise VisualTreeUtils searches its
                                    // visual parents up to the element.
                                    if (Mouse.Captured == null || !_element.IsMouseCaptureWithin)
                                    {
                                        var toCapture = e.OriginalSource as IInputElement
                                                           ?? VisualTreeUtils.FindVisualParent<IInputElement>(e.OriginalSource, int.MaxValue, _element);

                                        Mouse.Capture(toCapture, CaptureMode.Element);
                                    }

                                    // The event carries the button and the screen position of the
                                    // original press, not the current ones.
                                    var eventArgs = new DragInitiatedEventArgs(DragInitiatedEvent, e.OriginalSource,
                                                                               e.MouseDevice, _mouseDownButton.Value, _mouseDownScreenPos);
                                    _element.RaiseEvent(eventArgs);

                                    // The move event takes over the drag handler's Handled flag
                                    // unless the drag was cancelled.
                                    if (!eventArgs.DragCancelled)
                                    {
                                        e.Handled = eventArgs.Handled;
                                    }
                                }
                                finally
                                {
                                    _capturing = false;
                                }
                            }
                        }
                        finally
                        {
                            _mouseDownButton = null;
                        }
                    }
                }
            }

            void OnMouseUp(object sender, MouseButtonEventArgs e)
            {
                // Requires the release that the preview stage matched. The press itself was
                // already cleared in OnPreviewMouseUp, which is why the pending release lives in
                // its own field.
                if (_mouseUpButton.HasValue && e.ChangedButton == _mouseUpButton.Value &&
                    ReferenceEquals(e.MouseDevice, _mouseDownDevice))
                {
                    try
                    {
                        if (GetEnableMouseClickEvents(_element))
                        {
                            var mousePos = _element.PointToScreen(e.GetPosition(_element));
                            if (!IsMouseMovementOverDragThreshold(mousePos))
                            {
                                // A new argument object carrying the original device, timestamp,
                                // button and stylus, raised as the bubbling MouseClick with the
                                // original source as Source.
                                var newEventArgs =
                                    new MouseButtonEventArgs (e.MouseDevice, e.Timestamp, e.ChangedButton, e.StylusDevice)
                                    {
                                        RoutedEvent = MouseClickEvent,
                                        Source = e.OriginalSource
                                    };
                                _element.RaiseEvent(newEventArgs);
                            }
                        }
                    }
                    finally
                    {
                        // Cleared whether or not the event was raised, so one release fires at
                        // most one MouseClick.
                        _mouseUpButton = null;
                    }
                }
            }

            #endregion // EventHandling

            #region IDisposable

            public void Dispose()
            {
                // Removes exactly the five handlers added in the constructor; the enabler holds
                // nothing else.
                _element.LostMouseCapture -= OnLostMouseCapture;
                _element.PreviewMouseDown -= OnPreviewMouseDown;
                _element.PreviewMouseUp -= OnPreviewMouseUp;
                _element.PreviewMouseMove -= OnPreviewMouseMove;
                _element.MouseUp -= OnMouseUp;
            }

            #endregion // IDisposable

        }

        /// <summary>
        /// A bubbling event raised on the element that has the enabler, with its Source set to the
        /// element the release actually hit.
        /// </summary>
        public static readonly RoutedEvent MouseClickEvent =
            EventManager.RegisterRoutedEvent("MouseClick", RoutingStrategy.Bubble,
                                             typeof(MouseButtonEventHandler), typeof(MouseClicks));

        public static void AddMouseClickHandler(UIElement element,
                                                MouseButtonEventHandler handler)
        {
            element.AddHandler(MouseClickEvent, handler);
        }

        public static void RemoveMouseClickHandler(UIElement element,
                                                   MouseButtonEventHandler handler)
        {
            element.RemoveHandler(MouseClickEvent, handler);
        }


        /// <summary>
        /// AddOwner keeps the same routed event identity, so handlers added through MouseClicks or
        /// through DragDropSupport receive the same raises.
        /// </summary>
        public static readonly RoutedEvent DragInitiatedEvent =
            DragDropSupport.DragInitiatedEvent.AddOwner(typeof(MouseClicks));

        public static void AddDragInitiatedHandler(UIElement element,
                                                 DragInitiatedEventHandler handler)
        {
            element.AddHandler(DragInitiatedEvent, handler);
        }

        public static void RemoveDragInitiatedHandler (UIElement element,
                                                     DragInitiatedEventHandler handler)
        {
            element.RemoveHandler(DragInitiatedEvent, handler);
        }
    }
}
