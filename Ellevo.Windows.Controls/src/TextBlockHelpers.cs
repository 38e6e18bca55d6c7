/*
 * Tracks whether a TextBlock's text is cut off and can copy the full text into its ToolTip.
 * Turning AutoToolTipTrimmedText on subscribes to SizeChanged and queues a measurement on the
 * dispatcher. Each later size change queues another measurement while TextTrimming is not None,
 * unless one is already pending, which the private IsTextMeasureDirty flag records. The queued
 * work measures the untrimmed text with FormattedText and stores the answer in the read-only
 * IsTextTrimmed property. The change callback of IsTextTrimmed then sets or clears ToolTip when
 * AutoSetToolTip is true, so AutoSetToolTip only has an effect together with
 * AutoToolTipTrimmedText.
 */
namespace Ellevo.Windows.Controls
{
    using System;
    using System.Globalization;
    using System.Threading;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using System.Windows.Threading;

    using QuadeRex;

    // <summary>Provide helper dependency properties for TextBlock</summary>
    public static class TextBlockHelpers
    {
        /// <summary>
        /// Switch that drives the whole mechanism: its change callback adds or removes the
        /// SizeChanged handler and starts the first measurement.
        /// </summary>
        public static readonly DependencyProperty AutoToolTipTrimmedTextProperty;

        /// <summary>
        /// Read only in the IsTextTrimmed change callback and has no callback of its own, so
        /// setting it affects ToolTip only at the next change of IsTextTrimmed.
        /// </summary>
        public static readonly DependencyProperty AutoSetToolTipProperty;

        /// <summary>
        /// Kept private so that only this class can write IsTextTrimmed, while outside code can
        /// still read it through IsTextTrimmedProperty.
        /// </summary>
        private static readonly DependencyPropertyKey IsTextTrimmedPropertyKey;

        public static readonly DependencyProperty IsTextTrimmedProperty;

        /// <summary>
        /// Key for the private flag that is true from the moment a measurement is queued until the
        /// queued action starts; it merges a burst of SizeChanged events into one dispatcher
        /// operation.
        /// </summary>
        private static readonly DependencyPropertyKey IsTextMeasureDirtyPropertyKey;

        private static readonly DependencyProperty IsTextMeasureDirtyProperty;

        static TextBlockHelpers()
        {
            AutoToolTipTrimmedTextProperty = DependencyProperty.RegisterAttached(
                "AutoToolTipTrimmedText",
                typeof(bool),
                typeof(TextBlockHelpers),
                new FrameworkPropertyMetadata(BooleanBoxes.FalseBox, AutoToolTipTrimmedTextChangedCallback));

            AutoSetToolTipProperty = DependencyProperty.RegisterAttached(
                "AutoSetToolTip",
                typeof(bool),
                typeof(TextBlockHelpers),
                new FrameworkPropertyMetadata(BooleanBoxes.FalseBox));

            IsTextMeasureDirtyPropertyKey = DependencyProperty.RegisterAttachedReadOnly(
                "IsTextMeasureDirty",
                typeof(bool),
                typeof(TextBlockHelpers),
                new PropertyMetadata(BooleanBoxes.FalseBox));
            IsTextMeasureDirtyProperty = IsTextMeasureDirtyPropertyKey.DependencyProperty;

            // The metadata carries IsTextTrimmedChangedCallback, which is where ToolTip gets
            // updated.
            IsTextTrimmedPropertyKey = DependencyProperty.RegisterAttachedReadOnly(
                "IsTextTrimmed",
                typeof(bool),
                typeof(TextBlockHelpers),
                new PropertyMetadata(BooleanBoxes.FalseBox, IsTextTrimmedChangedCallback));
            IsTextTrimmedProperty = IsTextTrimmedPropertyKey.DependencyProperty;
        }

        public static void SetAutoToolTipTrimmedText(TextBlock textBlock, bool value)
        {
            textBlock.SetValue(AutoToolTipTrimmedTextProperty, BooleanBoxes.Box(value));
        }

        [AttachedPropertyBrowsableForType(typeof(TextBlock))]
        public static bool GetAutoToolTipTrimmedText(TextBlock textBlock)
        {
            return (bool)textBlock.GetValue(AutoToolTipTrimmedTextProperty);
        }

        [AttachedPropertyBrowsableForType(typeof(TextBlock))]
        public static void SetAutoSetToolTip(TextBlock textBlock, bool value)
        {
            textBlock.SetValue(AutoSetToolTipProperty, BooleanBoxes.Box(value));
        }

        public static bool GetAutoSetToolTip(TextBlock textBlock)
        {
            return (bool)textBlock.GetValue(AutoSetToolTipProperty);
        }

        private static bool GetIsTextMeasureDirty(TextBlock textBlock)
        {
            return (bool)textBlock.GetValue(IsTextMeasureDirtyProperty);
        }

        private static void SetIsTextMeasureDirty(TextBlock textBlock, bool value)
        {
            textBlock.SetValue(IsTextMeasureDirtyPropertyKey, BooleanBoxes.Box(value));
        }

        [AttachedPropertyBrowsableForType(typeof(TextBlock))]
        public static bool GetIsTextTrimmed(TextBlock textBlock)
        {
            return (bool)textBlock.GetValue(IsTextTrimmedProperty);
        }

        private static void SetIsTextTrimmed(TextBlock textBlock, bool value)
        {
            textBlock.SetValue(IsTextTrimmedPropertyKey, BooleanBoxes.Box(value));
        }

        /// <summary>
        /// Builds a NumberSubstitution from the element's three attached NumberSubstitution values,
        /// so the measured digits use the same substitution settings as the TextBlock.
        /// </summary>
        private static NumberSubstitution GetNumberSubstitution(FrameworkElement fe)
        {
            NumberCultureSource cultureSource = NumberSubstitution.GetCultureSource(fe);
            CultureInfo cultureOverride = NumberSubstitution.GetCultureOverride(fe);
            NumberSubstitutionMethod substitution = NumberSubstitution.GetSubstitution(fe);

            return new NumberSubstitution(cultureSource, cultureOverride, substitution);
        }

        /// <summary>
        /// Measures the full, untrimmed text with the TextBlock's font, flow direction, brush,
        /// formatting mode and DPI, and compares it with the space the TextBlock was given.
        /// </summary>
        private static bool CalculateIsTextTrimmed(TextBlock textBlock)
        {
            // Before arrange, ActualWidth and ActualHeight may not be current, so the stored value
            // is returned and IsTextTrimmed stays as it was.
            if (textBlock.IsArrangeValid == false)
            {
                return TextBlockHelpers.GetIsTextTrimmed(textBlock);
            }

            var typeface = new Typeface(textBlock.FontFamily, textBlock.FontStyle, textBlock.FontWeight, textBlock.FontStretch);

            double pixelsPerDip = VisualTreeHelper.GetDpi(textBlock).PixelsPerDip;

            // Uses the thread's CurrentCulture; Trimming = None makes Width the natural width of
            // the whole text, however narrow the TextBlock is.
            var formattedText =
                new FormattedText(
                    textBlock.Text,
                    Thread.CurrentThread.CurrentCulture,
                    textBlock.FlowDirection,
                    typeface,
                    textBlock.FontSize,
                    textBlock.Foreground,
                    GetNumberSubstitution(textBlock),
                    TextOptions.GetTextFormattingMode(textBlock),
                    pixelsPerDip)
                    {
                        Trimming = TextTrimming.None
                    };

            double width = formattedText.Width;

            // Negative overhangs mean the drawn glyphs lie inside the advance box, so adding them
            // shrinks the width to the drawn extent; positive overhangs are ignored. Example:
            // Width 120, OverhangLeading -2 and OverhangTrailing -3 give 115, which is then
            // compared with ActualWidth.
            if (formattedText.OverhangLeading < 0)
            {
                width += formattedText.OverhangLeading;
            }

            if (formattedText.OverhangTrailing < 0)
            {
                width += formattedText.OverhangTrailing;
            }

            // >eps (positive) if width is larger than the actual width. <eps (negative) when the width is smaller than actual width (the text is trimmed)
            if (EpsilonCompare.Compare(width, textBlock.ActualWidth, PixelConverter.ToLogical(1.0, 1.0).Width) > 0)
            {
                // the text is trimmed, but if the TextBlock has TextWrapping="Wrap" multiple lines might be visible
                if (textBlock.TextWrapping != TextWrapping.NoWrap)
                {
                    // in this case, we check if the text fits in the available space by setting MaxTextWidth
                    formattedText.MaxTextWidth = textBlock.ActualWidth;
                    // With MaxTextWidth set to ActualWidth the text wraps as the TextBlock would;
                    // it counts as trimmed if the wrapped lines are taller than ActualHeight or if
                    // one unbreakable piece (MinWidth) is still wider than a line. Example: a
                    // natural width of 180 against ActualWidth 100 wraps to two lines of about 16
                    // each; Height 32 against ActualHeight 16 gives true, and against 40 gives
                    // false unless a single word exceeds 100.
                    return
                        EpsilonCompare.Compare(formattedText.Height, textBlock.ActualHeight, 1e-09) > 0
                        || EpsilonCompare.Compare(formattedText.MinWidth, formattedText.MaxTextWidth, 1e-09) > 0;
                }

                // NoWrap and a natural width above ActualWidth by more than the tolerance: the
                // text is trimmed.
                return true;
            }

            return false;
        }

        /// <summary>
        /// Queues one measurement; IsTextMeasureDirty stays true until the queued action runs, and
        /// OnTextBlockSizeChanged queues nothing while it is set.
        /// </summary>
        private static void PostMeasure(TextBlock textBlock)
        {
            SetIsTextMeasureDirty(textBlock, true);

            // When TextTrimming is set, we have to calculate width of the text without setting TextTrimming because
            // the base TextBlock class has NoClipping constraint in OnRender and actual width is bigger than the available width (reverse calculation is not supported).
            textBlock.Dispatcher.BeginInvoke(
                new Action(() =>
                    {
                        // Cleared before measuring, so any SizeChanged from now on queues a new
                        // pass instead of being absorbed by this one.
                        SetIsTextMeasureDirty(textBlock, false);

                        // The feature may have been switched off between queuing and running, so
                        // the flag is read again here.
                        if (TextBlockHelpers.GetAutoToolTipTrimmedText(textBlock))
                        {
                            SetIsTextTrimmed(textBlock, CalculateIsTextTrimmed(textBlock));
                        }
                        else
                        {
                            // Clearing returns IsTextTrimmed to its default false and still raises
                            // the change callback if it was true, which removes an automatic
                            // ToolTip.
                            textBlock.ClearValue(TextBlockHelpers.IsTextTrimmedPropertyKey);
                        }
                    }),
                DispatcherPriority.DataBind);
        }

        private static void OnTextBlockSizeChanged(TextBlock textBlock)
        {
            // Without trimming the TextBlock never cuts its text, so no measurement is queued and
            // any earlier result is dropped.
            if (textBlock.TextTrimming == TextTrimming.None)
            {
                textBlock.ClearValue(TextBlockHelpers.IsTextTrimmedPropertyKey);
                return;
            }

            // Skips queuing while a measurement is pending, so many SizeChanged events in one
            // layout pass lead to a single measurement.
            if (GetIsTextMeasureDirty(textBlock) == false)
            {
                PostMeasure(textBlock);
            }
        }

        /// <summary>
        /// Event adapter; senders that are not TextBlocks are ignored.
        /// </summary>
        private static void OnTextBlockSizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (sender is TextBlock textBlock)
            {
                OnTextBlockSizeChanged(textBlock);
            }
        }

        /// <summary>
        /// Runs whenever IsTextTrimmed changes, including changes made through ClearValue in the
        /// methods above.
        /// </summary>
        private static void IsTextTrimmedChangedCallback(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            if (obj is TextBlock textBlock)
            {
                if (GetAutoSetToolTip(textBlock))
                {
                    // ToolTip receives Text as it is at this moment; a later Text change that
                    // leaves IsTextTrimmed unchanged does not update it.
                    if ((bool)e.NewValue)
                    {
                        string text = textBlock.Text;
                        if (String.IsNullOrEmpty(textBlock.Text) == false)
                        {
                            textBlock.ToolTip = textBlock.Text;

                            return;
                        }
                    }

                    // Reached when the text is no longer trimmed or is null or empty; ClearValue
                    // removes the local ToolTip, including one set by other code, whenever
                    // AutoSetToolTip is true.
                    textBlock.ClearValue(FrameworkElement.ToolTipProperty);
                }
            }
        }

        /// <summary>
        /// Turning on enables tracking and queues one measurement right away without waiting for a
        /// size change; turning off unsubscribes and resets both read-only values.
        /// </summary>
        private static void AutoToolTipTrimmedTextChangedCallback(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            if (obj is TextBlock textBlock)
            {
                if ((bool)e.NewValue)
                {
                    // A property change callback fires only when the value really changes, so
                    // setting true twice does not subscribe twice.
                    textBlock.SizeChanged += OnTextBlockSizeChanged;
                    TextBlockHelpers.PostMeasure(textBlock);
                }
                else
                {
                    // Clearing IsTextTrimmed raises its callback, which clears an automatic
                    // ToolTip when AutoSetToolTip is true.
                    textBlock.SizeChanged -= OnTextBlockSizeChanged;
                    textBlock.ClearValue(TextBlockHelpers.IsTextTrimmedPropertyKey);
                    textBlock.ClearValue(TextBlockHelpers.IsTextMeasureDirtyPropertyKey);
                }
            }
        }
    }
}
