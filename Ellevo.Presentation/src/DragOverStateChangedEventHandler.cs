namespace Ellevo.Presentation
{
    public delegate void DragOverStateChangedEventHandler(object sender, DragOverMonitorStateEventArgs args);
}
