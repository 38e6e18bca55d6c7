/*
 * Moves a text box's caret to the character under the mouse pointer, never placing it before a
 * given index.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Ellevo.Windows.Controls.Data
{
    public static class TextBoxHelpers
    {
        /// <summary>
        /// Returns false for a null text box; otherwise it uses the mouse position relative to the
        /// box.
        /// </summary>
        public static bool PlaceCaretOnTextBox(TextBox textBox, int minCaretPosition)
        {
            if (textBox is null)
            {
                return false;
            }
            else
            {
                return PlaceCaretOnTextBox(textBox, Mouse.GetPosition(textBox), minCaretPosition);
            }
        }
        static bool PlaceCaretOnTextBox(TextBox textBox, Point position, int minCaretPosition = 0)
        {
            var pos = textBox.GetCharacterIndexFromPoint(position, false);
            if (pos >= 0)
            {
                // The index is clamped. For example, with minimum 3, hit index 1 and length 10,
                // the caret goes to 3.
                textBox.Select(Math.Min(textBox.Text.Length, Math.Max(minCaretPosition, pos)), 0);
                return true;
            }

            return false;
        }
    }
}
