namespace Ellevo.Windows.Controls
{
    public delegate void ThemeChangedEventHandler(object sender, ThemeChangedEventArgs e);
}
