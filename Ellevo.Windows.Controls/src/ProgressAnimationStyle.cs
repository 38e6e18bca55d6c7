namespace Ellevo.Windows.Controls
{
    public enum ProgressAnimationStyle
    {
        Disabled,
        Static,
        Linear,
        Revolving,
        Bouncing,
    }
}
