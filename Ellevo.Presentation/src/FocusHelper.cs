/*
 * Focus helpers separating logical focus within an element's focus scope from keyboard focus.
 * TryFocus needs both and tries the scope first; if that fails, keyboard focus is never attempted.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace Ellevo.Presentation
{
    public static class FocusHelper
    {
        /// <summary>
        /// Non-DependencyObject elements or elements without a focus scope give false. Sets the
        /// scope's focused element only if it differs, then reads it again, since setting it may
        /// not take effect.
        /// </summary>
        public static bool TryFocusInScope(IInputElement element)
        {
            if (element == null)
                throw new ArgumentNullException(nameof(element));

            if (element is DependencyObject _do)
            {
                var focusScope = FocusManager.GetFocusScope(_do);
                if (focusScope != null)
                {
                    if (element != FocusManager.GetFocusedElement(focusScope))
                        FocusManager.SetFocusedElement(focusScope, element);

                    if (element == FocusManager.GetFocusedElement(focusScope))
                        return true;
                }
            }

            return false;
        }

        public static bool TryKeyboardFocus(IInputElement element)
        {
            if (element == null)
                throw new ArgumentNullException(nameof(element));

            // Keyboard.Focus returns the element that actually holds focus, which differs when the
            // element refuses it.
            if (element == Keyboard.Focus(element))
                return true;

            return false;
        }

        public static bool TryFocus(IInputElement element)
            => TryFocusInScope(element)
            && TryKeyboardFocus(element);
    }
}
