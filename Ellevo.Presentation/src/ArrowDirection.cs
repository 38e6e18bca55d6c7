namespace Ellevo.Presentation
{
    public enum ArrowDirection
    {
        Left,
        Up,
        Right,
        Down
    }
}
