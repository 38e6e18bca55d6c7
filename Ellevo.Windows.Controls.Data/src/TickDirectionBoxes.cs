/*
 * Maps each TickDirection value to one pre-boxed object, so callers that need an object get the
 * same shared instance every time instead of a new box per call.
 */
namespace Ellevo.Windows.Controls.Data
{
    public static class TickDirectionBoxes
    {
        public static object Box(this TickDirection tickDirection)
        {
            switch (tickDirection)
            {
                case TickDirection.None: return None;
                case TickDirection.Up: return Up;
                case TickDirection.Down: return Down;
                // Any value outside the three named members throws, and the message reports its
                // numeric value.
                default: throw new System.ArgumentException(string.Format("Unexpected value for {0} enum: {1}", nameof(TickDirection), (int)tickDirection));
            }
        }
        public static object None { get; } = TickDirection.None;
        public static object Up { get; } = TickDirection.Up;
        public static object Down { get; } = TickDirection.Down;
    }
}
