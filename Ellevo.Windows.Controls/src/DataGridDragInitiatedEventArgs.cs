/*
 * Routed drag-start event arguments that also carry the DataGrid cell the drag began on, built
 * either from existing drag arguments or from raw mouse data.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Ellevo.Presentation;

namespace Ellevo.Windows.Controls
{
    public class DataGridDragInitiatedEventArgs : DragInitiatedEventArgs
    {
        public DataGridCell SourceCell { get; private set; }

        /// <summary>
        /// Rewraps an existing DragInitiatedEventArgs under a new routed event and source, copying
        /// its mouse device, pressed button and mouse-down screen position.
        /// </summary>
        public DataGridDragInitiatedEventArgs(RoutedEvent routedEvent, Object source, DataGridCell sourceCell, DragInitiatedEventArgs args)
            : base(routedEvent, source, args.MouseDevice, args.PressedButton, args.MouseDownScreenPosition)
        {
            this.SourceCell = sourceCell;
        }
        public DataGridDragInitiatedEventArgs(RoutedEvent routedEvent, Object source, DataGridCell sourceCell, MouseDevice mouseDevice, MouseButton pressedButton, Point mouseDownScreenPosition)
            : base(routedEvent, source, mouseDevice, pressedButton, mouseDownScreenPosition)
        {
            this.SourceCell = sourceCell;
        }
    }
}
