/*
 * Filters characters typed or pasted into an element using a per-element predicate kept in the
 * CustomTextFilter attached property. Setting a non-null predicate attaches three handlers:
 * PreviewTextInput rejects input containing any rejected character, PreviewKeyDown blocks the
 * Space key when the predicate rejects ' ', and pasting replaces the pasted text with only its
 * accepted characters. Setting null removes the handlers. The handlers read the predicate from the
 * sender on every event, so they use whichever predicate is set at that moment.
 */
namespace Ellevo.Windows.Controls
{
    using System.Linq;
    using System.Windows;
    using System.Windows.Input;

    using QuadeRex.Collections;
    using Ellevo.Presentation;

    /// <summary> Contains functions to remove undesired input in TextBoxes. e.g. limit input to digits</summary>
    public static class TextInputFilters
    {
        #region Predifined Filters
        // Expression to deny all chars that are not digits
        private static bool IsPositiveNumber(char character) => char.IsDigit(character);

        /// <summary>
        /// char.IsDigit accepts every Unicode decimal digit, not only 0 to 9, and rejects signs and
        /// separators.
        /// </summary>
        public static IsValidSymbolDelegate PositiveNumberFilter => IsPositiveNumber;


        // Expression to deny all chars that are not letters, digits or underscores
        private static bool IsValidFormulaCharacter(char character) => (character == '_') || char.IsLetterOrDigit(character);

        /// <summary>
        /// Accepts underscore plus letters and digits of any script.
        /// </summary>
        public static IsValidSymbolDelegate FormulaNameFilter => IsValidFormulaCharacter;
        #endregion

        public delegate bool IsValidSymbolDelegate(char character);

        #region CustomTextFilterProperty
        public static DependencyProperty CustomTextFilterProperty =
            DependencyProperty.RegisterAttached("CustomTextFilter", typeof(IsValidSymbolDelegate), typeof(TextInputFilters),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.None, CustomTextFilterPropertyChanged));

        public static IsValidSymbolDelegate GetCustomTextFilter(DependencyObject src)
        {
            return (IsValidSymbolDelegate)src.GetValue(CustomTextFilterProperty);
        }

        public static void SetCustomTextFilter(DependencyObject src, IsValidSymbolDelegate value)
        {
            src.SetValue(CustomTextFilterProperty, value);
        }

        /// <summary>
        /// Register Eventhandler according to property change
        /// </summary>
        public static void CustomTextFilterPropertyChanged(DependencyObject src, DependencyPropertyChangedEventArgs args)
        {
            // Only null versus non-null matters here; replacing one predicate with another never
            // reaches the else branch.
            if (args.NewValue != null)
            {
                DataObject.AddPastingHandler(src, FilterCharactersOnTextPaste);
                Keyboard.AddPreviewKeyDownHandler(src, PreventSpaceOnKeyDown);
                TextCompositionManager.AddPreviewTextInputHandler(src, FilterCharatersOnTextInput);
            }
            else
            {
                DataObject.RemovePastingHandler(src, FilterCharactersOnTextPaste);
                Keyboard.RemovePreviewKeyDownHandler(src, PreventSpaceOnKeyDown);
                TextCompositionManager.RemovePreviewTextInputHandler(src, FilterCharatersOnTextInput);
            }
        }
        #endregion

        #region Event Handlers
        private static void FilterCharactersOnTextPaste(object sender, DataObjectPastingEventArgs e)
        {
            // Only string data is filtered; when there is none, the paste goes ahead unchanged.
            var text = e.SourceDataObject.TryGetData<string>();

            if (string.IsNullOrEmpty(text) == false)
            {
                text = FilterText(sender, text);
                // The replacement carries only UnicodeText, and a paste whose characters are all
                // rejected inserts an empty string.
                var data = new DataObject(DataFormats.UnicodeText, text);
                e.DataObject = data;
            }
        }

        private static void PreventSpaceOnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Space)
            {
                var isValidCharacter = GetIsValidCharacterFunc(sender);
                if (isValidCharacter == null)
                {
                    return;
                }

                var canInput = isValidCharacter(' ');
                // Handled set to true stops the key from reaching the control, so no space is
                // inserted.
                e.Handled = canInput == false;
            }
        }

        private static void FilterCharatersOnTextInput(object sender, TextCompositionEventArgs e)
        {
            var isValidCharacter = GetIsValidCharacterFunc(sender);
            if (isValidCharacter == null)
            {
                return;
            }

            var text = e.Text.Safe();
            // One rejected character cancels the whole input; none of it is inserted. Example:
            // with PositiveNumberFilter, "12" is accepted and "1a" is dropped entirely.
            var isValid = text.All(x => isValidCharacter(x));
            if (isValid == false)
            {
                e.Handled = true;
            }
        }
        #endregion

        #region Private Helpers
        /// <summary>
        /// Returns null when the sender is not a DependencyObject or has no filter set, and the
        /// handlers then let the input through.
        /// </summary>
        private static IsValidSymbolDelegate GetIsValidCharacterFunc(object sender)
        {
            if (sender is DependencyObject depObject)
            {
                return GetCustomTextFilter(depObject);
            }
            return null;
        }

        private static string FilterText(object sender, string text)
        {
            var isValidCharacter = GetIsValidCharacterFunc(sender);
            if (isValidCharacter == null)
            {
                return text;
            }

            for (int i = 0; i < text.Length; ++i)
            {
                if (isValidCharacter(text[i]) == false)
                {
                    // The i-- makes the loop check index i again, because Remove shifts the next
                    // character into it. Example: with PositiveNumberFilter, "1a2" loses 'a' at
                    // i=1, i returns to 1 after ++, and '2' is checked there, giving "12".
                    text = text.Remove(i--, 1);
                }
            }

            return text;
        }
        #endregion
    }
}
