using System.Windows;

namespace Ellevo.Presentation
{
    public class DragOverMonitorStateEventArgs : RoutedEventArgs
    {
        public DragOverMonitorStateEventArgs(RoutedEvent routedEvent, object source, DragOverMonitorState state, DragEventArgs dragEventArgs)
            : base(routedEvent, source)
        {
            State = state;
            DragEventArgs = dragEventArgs;
        }

        public DragOverMonitorState State { get; }

        public DragEventArgs DragEventArgs { get; }
    }
}
