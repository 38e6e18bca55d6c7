/*
 * Control base class that caches a Typeface built from its FontFamily, FontStyle, FontWeight and
 * FontStretch. The static constructor hooks the five font properties, with AffectsMeasure and
 * Inherits, to a callback that forwards to the virtual OnFontChanged, which drops the cache; the
 * next read of Typeface rebuilds it from the current values. Foreground and Background changes are
 * forwarded to empty virtual methods for derived classes to override.
 */
namespace Ellevo.Windows.Controls
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;

    using Ellevo.Presentation;

    /// <summary> A control that supports baseline and underline rendering</summary>
    public class TextControl : Control
    {
        #region Public Interface
        /// <summary>
        /// Built lazily on the first read after construction or after a font change; FontSize is
        /// not part of a Typeface, so a size change only causes an extra rebuild with the same
        /// result.
        /// </summary>
        public Typeface Typeface
        {
            get
            {
                if (_typeface == null)
                {
                    _typeface = new Typeface(FontFamily, FontStyle, FontWeight, FontStretch);

                }
                return _typeface;
            }
        }
        #endregion

        #region Construction
        static TextControl()
        {
            var changeCallback = new PropertyChangedCallback(OnFontChanged);

            OverridePropertyHelpers.OverrideMetadata(
                FontFamilyProperty,
                typeof(TextControl),
                changeCallback,
                FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.Inherits);

            OverridePropertyHelpers.OverrideMetadata(
                FontSizeProperty,
                typeof(TextControl),
                changeCallback,
                FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.Inherits);

            OverridePropertyHelpers.OverrideMetadata(
                FontStretchProperty,
                typeof(TextControl),
                changeCallback,
                FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.Inherits);

            OverridePropertyHelpers.OverrideMetadata(
                FontStyleProperty,
                typeof(TextControl),
                changeCallback,
                FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.Inherits);

            OverridePropertyHelpers.OverrideMetadata(
                FontWeightProperty,
                typeof(TextControl),
                changeCallback,
                FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.Inherits);

            OverridePropertyHelpers.OverrideMetadata(
                ForegroundProperty,
                typeof(TextControl),
                new PropertyChangedCallback(OnForegroundChanged));

            OverridePropertyHelpers.OverrideMetadata(
                BackgroundProperty,
                typeof(TextControl),
                new PropertyChangedCallback(OnBackgroundChanged));
        }
        #endregion

        #region Protected Interface

        /// <summary>
        /// An override that does not call this base method leaves _typeface built from the old font
        /// values.
        /// </summary>
        protected virtual void OnFontChanged(DependencyPropertyChangedEventArgs args)
        {
            _typeface = null;
        }

        protected virtual void OnForegroundChanged(DependencyPropertyChangedEventArgs args)
        {
        }

        protected virtual void OnBackgroundChanged(DependencyPropertyChangedEventArgs args)
        {
        }
        #endregion

        #region Private Interface
        /// <summary>
        /// The cast holds because the metadata is overridden for typeof(TextControl), so this
        /// callback only sees TextControl instances and subclasses.
        /// </summary>
        private static void OnFontChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            ((TextControl)obj).OnFontChanged(args);
        }


        private static void OnForegroundChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            ((TextControl)obj).OnForegroundChanged(args);
        }

        private static void OnBackgroundChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            ((TextControl)obj).OnBackgroundChanged(args);
        }
        #endregion

        /// <summary>
        /// Null means not built yet or stale; only the Typeface getter fills it and only
        /// OnFontChanged clears it.
        /// </summary>
        private Typeface _typeface;
    }
}
