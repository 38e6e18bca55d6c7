namespace Ellevo.Windows.Controls
{
    public delegate void HitTestEventHandler(object sender, HitTestEventArgs e);
}
