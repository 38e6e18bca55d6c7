namespace Ellevo.Windows.Controls
{
    public delegate void FloatingSidebarItemClickedEventHandler(object sender, FloatingSidebarItemClickedEventArgs e);
}
