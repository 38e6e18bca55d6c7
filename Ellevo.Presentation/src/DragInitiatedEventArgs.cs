/*
 * Event data for DragInitiated, carrying the mouse device, the button that started the press and
 * the screen position where it happened. The button-state properties read the MouseDevice live, so
 * they show the state at the time of reading, while the press position stays fixed. Handlers can
 * set DragCancelled, which starts out false.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace Ellevo.Presentation
{
    public class DragInitiatedEventArgs : RoutedEventArgs
    {
        readonly Point _mouseDownPos;
        readonly MouseDevice _mouseDevice;
        readonly MouseButton _pressedButton;

        /// <summary>
        /// The two constructors differ only in whether a source is given; both reject a null
        /// mouseDevice.
        /// </summary>
        public DragInitiatedEventArgs(RoutedEvent routedEvent, MouseDevice mouseDevice, MouseButton pressedButton, Point mouseDownScreenPosition)
            : base(routedEvent)
        {
            if (mouseDevice == null)
                throw new ArgumentNullException(nameof(mouseDevice));

            _mouseDevice = mouseDevice;
            _pressedButton = pressedButton;
            _mouseDownPos = mouseDownScreenPosition;
            DragCancelled = false;
        }

        public DragInitiatedEventArgs(RoutedEvent routedEvent, object source, MouseDevice mouseDevice, MouseButton pressedButton, Point mouseDownScreenPosition)
            : base(routedEvent, source)
        {
            if (mouseDevice == null)
                throw new ArgumentNullException(nameof(mouseDevice));

            _mouseDevice = mouseDevice;
            _pressedButton = pressedButton;
            _mouseDownPos = mouseDownScreenPosition;
            DragCancelled = false;
        }

        public MouseButton PressedButton => _pressedButton;

        public MouseButtonState LeftButton => _mouseDevice.LeftButton;
        public MouseButtonState MiddleButton => _mouseDevice.MiddleButton;
        public MouseButtonState RightButton => _mouseDevice.RightButton;
        public MouseButtonState XButton1 => _mouseDevice.XButton1;
        public MouseButtonState XButton2 => _mouseDevice.XButton2;

        public MouseDevice MouseDevice => _mouseDevice;

        // position where the drag operation was initiated when LeftMouseButton was pressed
        public Point MouseDownScreenPosition => _mouseDownPos;

        // get the current mouse position
        public Point GetMousePosition(IInputElement relativeTo)
        {
            // Current position, not the press position, relative to the given element.
            return _mouseDevice.GetPosition(relativeTo);
        }

        /// <summary>
        /// A null relativeTo returns the stored screen point; otherwise PointFromScreen converts
        /// it, which throws InvalidOperationException when the visual is not connected to a
        /// PresentationSource.
        /// </summary>
        public Point GetMouseDownPosition(Visual relativeTo)
        {
            return relativeTo == null
                ? _mouseDownPos
                : relativeTo.PointFromScreen(_mouseDownPos);
        }

        public bool DragCancelled { get; set; }
    }
}
