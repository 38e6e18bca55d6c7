namespace Ellevo.Presentation
{
    public delegate void DragInitiatedEventHandler(object sender, DragInitiatedEventArgs e);
}
