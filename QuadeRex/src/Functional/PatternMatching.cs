using System;

namespace QuadeRex.Functional
{
    public static class PatternMatching
    {
        /// <summary>
        /// Runs the action when the value is a <typeparamref name="T"/>; returns whether it was.
        /// </summary>
        public static bool AsIf<T>(this object value, Action<T> action)
        {
            if (value is T matched)
            {
                action(matched);
                return true;
            }

            return false;
        }
    }
}
