/*
 * Produces display text for an input gesture: a KeyGesture's own DisplayString when non-empty,
 * else converter text; a MouseGesture through its converter; null for null or any other gesture
 * type. The converters are shared static instances.
 */
using System.Windows.Input;

namespace Ellevo.Presentation
{
    public static class InputGestureHelper
    {
        static readonly KeyGestureConverter __keyGestureConverter = new KeyGestureConverter();
        static readonly MouseGestureConverter __mouseGestureConverter = new MouseGestureConverter();

        public static string GetDisplayText(InputGesture gesture)
        {
            if (gesture is KeyGesture keyGesture)
            {
                return !string.IsNullOrEmpty(keyGesture.DisplayString)
                    ? keyGesture.DisplayString
                    : __keyGestureConverter.ConvertToString(keyGesture);
            }
            else if (gesture is MouseGesture mouseGesture)
            {
                return __mouseGestureConverter.ConvertToString(mouseGesture);
            }

            return null;
        }
    }
}
