/*
 * Collects WPF helper routines for building bindings in code, parsing, freezing and comparing
 * brushes and colors, writing to the clipboard with retries, turning loosely typed values into
 * colors, alpha bytes or fractional percents, and reading or clearing the content of content
 * controls. The helper classes do not depend on one another's state; they share only the static
 * converter instances each class keeps. ColorConverterHelpers parses strings through
 * ColorHelpers.TryParseInvariant, and BrushHelpers.SetAlpha builds on ColorHelpers.SetAlpha. The
 * synchronous clipboard path schedules its own retries through the thread pool and, when one is
 * given, a dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;
using QuadeRex;
using QuadeRex.Diagnostics;

namespace Ellevo.Presentation
{
    public static class BindingHelpers
    {
        /// <summary>
        /// Checks for a plain Binding expression first and then for a MultiBinding expression,
        /// because GetBindingExpression does not return MultiBinding expressions. If the property
        /// has neither, or either argument is null, the call does nothing.
        /// </summary>
        public static void TryUpdateBindingTarget(this FrameworkElement element, DependencyProperty property)
        {
            if (element == null || property == null)
                return;

            var bindingExpression = (BindingExpressionBase)element.GetBindingExpression(property) ??
                                    BindingOperations.GetMultiBindingExpression(element, property);

            bindingExpression?.UpdateTarget();
        }

        /// <summary>
        /// A null target throws NullReferenceException. The converter parameter is applied only
        /// when a converter is given. TargetNullValue and FallbackValue are set only when non-null,
        /// so passing null leaves the Binding defaults in place. Returns the expression created by
        /// SetBinding.
        /// </summary>
        public static BindingExpressionBase Bind(this DependencyObject target, DependencyProperty targetProperty, object source, string sourcePropertyPath, 
            BindingMode mode = BindingMode.OneWay, IValueConverter converter = null, object converterParameter = null, object targetNullValue = null, object fallbackValue = null)
        {
            if (target == null)
                throw new NullReferenceException();

            var binding = new Binding(sourcePropertyPath)
            {
                Source = source,
                Mode = mode,
            };

            if (converter != null)
            {
                binding.Converter = converter;
                binding.ConverterParameter = converterParameter;
            }

            if (targetNullValue != null)
                binding.TargetNullValue = targetNullValue;
            if (fallbackValue != null)
                binding.FallbackValue = fallbackValue;

            return BindingOperations.SetBinding(target, targetProperty, binding);
        }

        /// <summary>
        /// Same as the string-path overload, but the path is built from a DependencyProperty, the
        /// source is a DependencyObject, and there is no fallback value parameter.
        /// </summary>
        public static BindingExpressionBase Bind(this DependencyObject target, DependencyProperty targetProperty, DependencyObject source, DependencyProperty sourceProperty, 
            BindingMode mode = BindingMode.OneWay, IValueConverter converter = null, object converterParameter = null, object targetNullValue = null)
        {
            if (target == null)
                throw new NullReferenceException();

            var binding = new Binding
            {
                Path = new PropertyPath(sourceProperty),
                Source = source,
                Mode = mode,
            };

            if (converter != null)
            {
                binding.Converter = converter;
                binding.ConverterParameter = converterParameter;
            }

            if (targetNullValue != null)
                binding.TargetNullValue = targetNullValue;

            return BindingOperations.SetBinding(target, targetProperty, binding);
        }

        /// <summary>
        /// Resolves the source through a RelativeSource, such as Self or FindAncestor, instead of
        /// an explicit source object.
        /// </summary>
        public static BindingExpressionBase Bind(this DependencyObject target, DependencyProperty targetProperty, RelativeSource relativeSource, DependencyProperty sourceProperty,
            BindingMode mode = BindingMode.OneWay, IValueConverter converter = null, object converterParameter = null, object targetNullValue = null)
        {
            if (target == null)
                throw new NullReferenceException();

            var binding = new Binding
            {
                Path = new PropertyPath(sourceProperty),
                RelativeSource = relativeSource,
                Mode = mode,
            };

            if (converter != null)
            {
                binding.Converter = converter;
                binding.ConverterParameter = converterParameter;
            }

            if (targetNullValue != null)
                binding.TargetNullValue = targetNullValue;

            return BindingOperations.SetBinding(target, targetProperty, binding);
        }
    }

    public static class BrushHelpers
    {
        /// <summary>
        /// A single BrushConverter shared by every parse and format call in this class.
        /// </summary>
        private static readonly BrushConverter __converter = new BrushConverter();

        public static string ToStringInvariant(this Brush brush) => __converter.ConvertToInvariantString(brush);

        /// <summary>
        /// Returns null when the text is null or empty, when conversion throws (the exception is
        /// swallowed), or when the parsed brush is not a TBrush. For example, "#FF0000" parses to a
        /// SolidColorBrush, so asking for a LinearGradientBrush yields null. Freezing happens only
        /// when it is requested and the brush allows it.
        /// </summary>
        public static TBrush ParseInvariant<TBrush>(string s, bool freeze = true) where TBrush : Brush
        {
            if (!String.IsNullOrEmpty(s))
            {
                try
                {
                    if (__converter.ConvertFromInvariantString(s) is TBrush brush)
                    {
                        if (freeze && brush.CanFreeze)
                            brush.Freeze();

                        return brush;
                    }
                }
                catch {}
            }

            return default;
        }

        /// <summary>
        /// Returns null for null or non-solid brushes.
        /// </summary>
        public static Color? TryGetColor(this Brush brush) => (brush as SolidColorBrush)?.Color;

        /// <summary>
        /// Builds a new brush through BrushFactory.Solid from the brush's color with its alpha
        /// replaced. The passed brush itself is left unchanged.
        /// </summary>
        public static SolidColorBrush SetAlpha(this SolidColorBrush brush, byte alpha)
        {
            if (brush is null)
                throw new ArgumentNullException(nameof(brush));

            return BrushFactory.Solid(brush.Color.SetAlpha(alpha));
        }

        /// <summary>
        /// GetAsFrozen returns a frozen copy, so callers must use the returned brush. An
        /// unfreezable brush is returned as-is, and a null brush throws.
        /// </summary>
        public static Brush EnsureFrozen(this Brush brush)
        {
            if (brush.CanFreeze)
                return !brush.IsFrozen
                    ? (Brush)brush.GetAsFrozen()
                    : brush;

            return brush;
        }

        public static bool EqualSolidColorBrushes(SolidColorBrush x, SolidColorBrush y)
        {
            // Two null brushes are caught by the reference check. With exactly one null, the
            // comparison of nullable Colors is false.
            if (!ReferenceEquals(x, y))
                return x?.Color == y?.Color; // supports nulls

            return true;
        }

        /// <summary>
        /// A brightness of 0.5 or more counts as a light background and gets black text; anything
        /// darker gets white. A null brush throws.
        /// </summary>
        public static SolidColorBrush GetOptimalForegroundBrush(SolidColorBrush backgroundBrush)
        {
            return HsbColor.FromColor(backgroundBrush.Color).B >= 0.5 ? Brushes.Black : Brushes.White;
        }

        public static SolidColorBrush GetOptimalForegroundBrush(Color backgroundColor)
        {
            return HsbColor.FromColor(backgroundColor).B >= 0.5 ? Brushes.Black : Brushes.White;
        }

        /// <summary>
        /// Only two SolidColorBrush instances with equal colors, or the same reference, count as
        /// equal. Distinct non-solid brushes are never equal, even when their contents match.
        /// </summary>
        public static bool EqualSolidBrushes(Brush x, Brush y)
        {
            if (ReferenceEquals(x, y))
                return true;

            if (x is null || y is null)
                return false;

            if (x is SolidColorBrush xbrush && 
                y is SolidColorBrush ybrush)
                return xbrush.Color.Equals(ybrush.Color);

            return false;
        }
    }

    public static class ClipboardHelpers
    {
        /// <summary>
        /// The attempt argument holds the number of tries still allowed. The result reflects only
        /// this synchronous try: retries run later and their outcome is discarded, so false can
        /// mean "not yet set" rather than "failed for good". With 3 attempts, each failure
        /// schedules the next try with 2 and then 1, and when the count reaches 0 nothing more is
        /// scheduled, for 3 tries in all.
        /// </summary>
        private static bool TrySetClipboardDataInternal(IDataObject data, bool copy, int attempt, Dispatcher dispatcher, int timeout, string traceCategory)
        {
            if (data == null)
                return false;

            if (attempt <= 0)
                return false;

            try
            {
                Clipboard.SetDataObject(data, copy);
                return true;
            }
            catch (Exception e)
            {
                TraceExt.TraceError(traceCategory ?? nameof(ClipboardHelpers), "Error occured while settings Clipboard data (attempt counter -" + attempt + "): " + e.Message, e.ToString());

                if (--attempt > 0)
                {
                    // Sleeps on a thread-pool thread so the caller is not blocked. The retry then
                    // runs on the given dispatcher, or directly on the pool thread when there is
                    // none.
                    ThreadPool.QueueUserWorkItem(obj =>
                        {
                            Thread.Sleep(timeout);

                            if (dispatcher != null)
                                dispatcher.BeginInvoke((Action)(() => TrySetClipboardDataInternal(data, copy, attempt, dispatcher, timeout, traceCategory)));
                            else
                                TrySetClipboardDataInternal(data, copy, attempt, null, timeout, traceCategory);
                        }
                    );
                }

                return false;
            }
        }

        /// <summary>
        /// Dispatcher.FromThread returns null when the calling thread has no dispatcher, in which
        /// case retries run on the thread-pool thread.
        /// </summary>
        public static bool TrySetClipboardData(IDataObject data, bool copy = true, int attempts = 3, int timeout = 100, string traceCategory = null) => TrySetClipboardDataInternal(data, copy, attempts, Dispatcher.FromThread(Thread.CurrentThread), timeout, traceCategory);
        public static bool TrySetClipboardData(Dispatcher dispatcher, IDataObject data, bool copy = true, int attempts = 3, int timeout = 100, string traceCategory = null) => TrySetClipboardDataInternal(data, copy, attempts, dispatcher, timeout, traceCategory);

        /// <summary>
        /// Uses the defaults of 3 attempts spaced 100 ms apart.
        /// </summary>
        public static bool TrySetClipboardText(Dispatcher dispatcher, string text) => TrySetClipboardData(dispatcher, new DataObject(DataFormats.Text, text));

        /// <summary>
        /// Retries in a loop, waiting between failures; there is no wait after the last failure.
        /// With attempts of 0 or less, the loop never runs and the method returns false without
        /// trying.
        /// </summary>
        public static async Task<bool> TrySetClipboardDataAsync(IDataObject data, bool copy = true, int attempts = 3, int timeout = 100, string traceCategory = null)
        {
            for (int attempt = 0; attempt < attempts; attempt++)
            {
                try
                {
                    Clipboard.SetDataObject(data, copy);
                    return true;
                }
                catch (Exception e)
                {
                    TraceExt.TraceError(traceCategory ?? nameof(ClipboardHelpers), $"Error occured while settings Clipboard data (attempt={attempt + 1}): " + e.Message, e.ToString());

                    if (attempt + 1 < attempts)
                        await TaskEx.Delay(TimeSpan.FromMilliseconds(timeout));
                }
            }

            return false;
        }

        public static Task<bool> TrySetClipboardTextAsync(string text) => TrySetClipboardDataAsync(new DataObject(DataFormats.Text, text));
    }

    public static class ColorHelpers
    {
        /// <summary>
        /// A single ColorConverter shared by the invariant format and parse helpers.
        /// </summary>
        private static readonly ColorConverter __colorConverter = new ColorConverter();

        public static string ToStringInvariant(this Color color) => __colorConverter.ConvertToInvariantString(color);

        /// <summary>
        /// Null or empty text yields null. Any other text goes straight to the converter, so
        /// invalid input throws instead of returning null.
        /// </summary>
        public static Color? FromInvariantString(string colorStr) => !String.IsNullOrEmpty(colorStr)
            ? (Color?)__colorConverter.ConvertFromInvariantString(colorStr)
            : null;

        /// <summary>
        /// Only NotSupportedException and FormatException are turned into null; any other exception
        /// still propagates.
        /// </summary>
        public static Color? TryParseInvariant(string s)
        {
            try
            {
                return FromInvariantString(s);
            }
            catch (Exception e) when (e is NotSupportedException || e is FormatException)
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the original value when the alpha already matches.
        /// </summary>
        public static Color SetAlpha(this Color color, byte alpha) => color.A != alpha ? Color.FromArgb(alpha, color.R, color.G, color.B) : color;

        /// <summary>
        /// Accepts 0 to 1 inclusive. For example, 0.5 gives Math.Round(127.5) = 128, since .NET's
        /// default rounding goes to the even neighbour.
        /// </summary>
        public static Color SetAlphaPercent(this Color color, double alphaPercent)
        {
            if (alphaPercent < 0 || alphaPercent > 1)
                throw new ArgumentOutOfRangeException(nameof(alphaPercent), "Value for alpha percentage has to be between 0 and 1.");

            byte alpha = (byte)Math.Round(255 * alphaPercent);

            return color.A != alpha ? Color.FromArgb(alpha, color.R, color.G, color.B) : color;
        }

        public static Color AdjustBrightness(this Color color, double amount)
        {
            var hsb = HsbColor.FromColor(color);
            hsb = hsb.AdjustBrightness(amount);

            return hsb.ToColor();
        }

        public static Color AdjustSaturation(this Color color, double amount)
        {
            var hsb = HsbColor.FromColor(color);
            hsb = hsb.AdjustSaturation(amount);

            return hsb.ToColor();
        }

        /// <summary>
        /// Uses the same 0.5 brightness threshold as GetContrastingColor and
        /// GetOptimalForegroundBrush.
        /// </summary>
        public static bool IsLightColor(this Color color)
        {
            var hsb = HsbColor.FromColor(color);
            return hsb.B >= 0.5;
        }

        public static Color GetContrastingColor(Color color)
        {
            var hsb = HsbColor.FromColor(color);
            return hsb.B >= 0.5 ? Colors.Black : Colors.White;
        }

        /// <summary>
        /// Shifts brightness by half its range and wraps around. For example, 0.2 becomes 0.7, 0.8
        /// becomes 0.3, and 0.5 becomes 0.0.
        /// </summary>
        public static Color GetInverseBrightnessColor(Color color)
        {
            double originalBrightness = HsbColor.GetBrightness(color);
            double inverseBrightness = (originalBrightness + 0.5) % 1;

            var hsb = HsbColor.FromColor(color);
            hsb = hsb.SetBrightness(inverseBrightness);

            return hsb.ToColor();
        }
    }

    /// <summary>
    /// Equality uses Color.Equals. Ordering compares the unsigned values that RgbColor.ToArgb
    /// returns for each color.
    /// </summary>
    public sealed class ColorComparer : IEqualityComparer<Color>, IComparer<Color>
    {
        public static ColorComparer Default { get; } = new ColorComparer();

        public bool Equals(Color x, Color y) => x.Equals(y);
        int IComparer<Color>.Compare(Color x, Color y) => Compare(x, y);
        int IEqualityComparer<Color>.GetHashCode(Color obj) => obj.GetHashCode();

        public static int Compare(Color x, Color y)
        {
            uint ux = RgbColor.ToArgb(x);
            uint uy = RgbColor.ToArgb(y);

            return ux.CompareTo(uy);
        }
    }

    public static class ColorConverterHelpers
    {
        // converters

        public static Color? TryGetColor(object value)
        {
            switch (value)
            {
                case null: return null;
                case Color color: return color;
                case SolidColorBrush brush: return brush.Color;
                case string str: return ColorHelpers.TryParseInvariant(str);
                case HsbColor hsb: return hsb.ToColor();
                case HslColor hsl: return hsl.ToColor();

                default: return null;
            }
        }

        /// <summary>
        /// A null value throws ArgumentNullException before conversion. An unsupported type or
        /// unparsable string throws NotSupportedException.
        /// </summary>
        public static Color GetColor(object value) => TryGetColor(value ?? throw new ArgumentNullException(nameof(value))) ??
            throw new NotSupportedException($"Unable to convert to color: unsupported value type ({value?.GetType().Name ?? "null"}).");
        

        /// <summary>
        /// Integer types are read as raw alpha values and kept within 0..255, so int 300 gives 255
        /// and -5 gives 0. A ulong is capped at long.MaxValue before that. A byte passes through
        /// unchanged, and a negative sbyte gives 0.
        /// </summary>
        public static byte? TryGetAlpha(object value, bool? isFractionalInput = null, CultureInfo cultureInfo = null)
        {
            switch (value)
            {
                case null: return null;

                case int i: return GetAlphaFromLong(i);
                case double d: return GetAlphaFromDouble(d, isFractionalInput);
                case byte b: return b; // shortcut
                case string str: return GetAlphaFromString(str, isFractionalInput, cultureInfo);
                case long l: return GetAlphaFromLong(l);
                case ulong ul: return GetAlphaFromLong((long)Math.Min(ul, long.MaxValue));
                case float f: return GetAlphaFromDouble(f, isFractionalInput);
                case short s: return GetAlphaFromLong(s);
                case ushort us: return GetAlphaFromLong(us);
                case sbyte sb: return (byte)Math.Max(0, (int)sb);

                default: return null;
            }
        }

        /// <summary>
        /// A null value throws ArgumentException here rather than ArgumentNullException.
        /// </summary>
        public static byte GetAlpha(object value, bool? isFractionalInput = null, CultureInfo cultureInfo = null) => TryGetAlpha(value ?? throw new ArgumentException(nameof(value)), isFractionalInput, cultureInfo) ??
            throw new NotSupportedException($"Unable to convert to Alpha value: unsupported value type ({value?.GetType().Name ?? "null"}).");


        private static byte GetAlphaFromLong(long l) => (byte)Math.Max(0, Math.Min(l, 255));

        /// <summary>
        /// NaN yields null and negatives yield 0. A value above 1 is read as a raw 0..255 alpha
        /// unless isFractionalInput is true; null counts as false. For example, 128.4 rounds to
        /// 128, while 0.5 becomes Math.Round(127.5) = 128. Both results then pass through
        /// MathEx.Bracket with bounds 0 and 255. Exactly 1.0 is read as a fraction, giving 255.
        /// </summary>
        private static byte? GetAlphaFromDouble(double d, bool? isFractionalInput)
        {
            if (double.IsNaN(d))
                return null;
            else if (d < 0.0) 
                return 0;
            else if (d > 1.0 && !isFractionalInput.GetValueOrDefault())
                return (byte)MathEx.Bracket(0.0, Math.Round(d), 255.0);
            else
                return (byte)MathEx.Bracket(0.0, Math.Round(d * 255), 255.0);
        }

        /// <summary>
        /// Text is tried as a long first and then as a double, using the invariant culture unless
        /// one is given. For example, "200" takes the integer path and gives 200, while "0.5" takes
        /// the double path and gives 128. NumberStyles.Number also accepts thousands separators.
        /// </summary>
        private static byte? GetAlphaFromString(string s, bool? isFractionalInput, CultureInfo cultureInfo = null)
        {
            if (long.TryParse(s, NumberStyles.Number, cultureInfo ?? CultureInfo.InvariantCulture, out var l))
                return GetAlphaFromLong(l);

            if (double.TryParse(s, NumberStyles.Number, cultureInfo ?? CultureInfo.InvariantCulture, out double d))
                return GetAlphaFromDouble(d, isFractionalInput);

            return null;
        }

        /// <summary>
        /// Integer types are read as whole percents, so 50 gives 0.5. They are bounded to 0..100,
        /// or -100..100 when negatives are allowed. Doubles and floats follow the
        /// fraction-or-percent rule in GetPercentFromDouble, and unparsable strings give null.
        /// </summary>
        public static double? TryGetFractionalPercent(object value, bool allowNegative, bool? isFractionalInput = null, CultureInfo cultureInfo = null)
        {
            switch (value)
            {
                case null: return null;

                case int i: return GetPercentFromLong(i, allowNegative);
                case double d: return GetPercentFromDouble(d, allowNegative, isFractionalInput);
                case byte b: return GetPercentFromLong(b, allowNegative);
                case string str: return GetPercentFromString(str, allowNegative, isFractionalInput, cultureInfo);
                case long l: return GetPercentFromLong(l, allowNegative);
                case ulong ul: return GetPercentFromLong((long)Math.Min(ul, long.MaxValue), allowNegative);
                case float f: return GetPercentFromDouble(f, allowNegative, isFractionalInput);
                case short s: return GetPercentFromLong(s, allowNegative);
                case ushort us: return GetPercentFromLong(us, allowNegative);
                case sbyte sb: return GetPercentFromLong(sb, allowNegative);

                default: return null;
            }
        }

        /// <summary>
        /// A null value throws ArgumentException. An unsupported type or unparsable string throws
        /// NotSupportedException.
        /// </summary>
        public static double GetFractionalPercent(object value, bool allowNegative, bool? isFractionalInput = null, CultureInfo cultureInfo = null) => TryGetFractionalPercent(value ?? throw new ArgumentException(nameof(value)), allowNegative, isFractionalInput, cultureInfo) ??
            throw new NotSupportedException($"Unable to convert to Fractional Percent value: unsupported value type ({value?.GetType().Name ?? "null"}).");

        /// <summary>
        /// For example, 250 is bounded at 100 and gives 1.0. With allowNegative, -30 gives -0.3.
        /// </summary>
        private static double GetPercentFromLong(long l, bool allowNegative)
        {
            long min = allowNegative ? -100 : 0;

            return 0.01 * MathEx.Bracket(min, l, 100L);
        }

        /// <summary>
        /// NaN is returned as NaN rather than null. A value whose magnitude exceeds 1 is taken as a
        /// percent unless isFractionalInput is true: 50.0 becomes 0.5, while 0.5 and 1.0 stay as
        /// they are. The result then passes through MathEx.Bracket with the lower bound -1 or 0.
        /// </summary>
        private static double GetPercentFromDouble(double d, bool allowNegative, bool? isFractionalInput)
        {
            if (double.IsNaN(d))
                return d;

            if (Math.Abs(d) > 1.0 && !isFractionalInput.GetValueOrDefault())
                d *= 0.01;

            double min = allowNegative ? -1 : 0;
            return MathEx.Bracket(min, d, 1.0);
        }

        private static double? GetPercentFromString(string s, bool allowNegative, bool? isFractionalInput, CultureInfo cultureInfo = null)
        {
            if (long.TryParse(s, NumberStyles.Number, cultureInfo ?? CultureInfo.InvariantCulture, out var l))
                return GetPercentFromLong(l, allowNegative);

            if (double.TryParse(s, NumberStyles.Number, cultureInfo ?? CultureInfo.InvariantCulture, out double d))
                return GetPercentFromDouble(d, allowNegative, isFractionalInput);

            return null;
        }

        /// <summary>
        /// Brush or any subtype as the target type yields a brush from BrushFactory.Solid. Every
        /// other type, including object, yields the Color itself; so does a null type, because
        /// IsAssignableFrom(null) is false.
        /// </summary>
        public static object GetReturnValue(Color color, Type targetType)
        {
            if (typeof(Brush).IsAssignableFrom(targetType)) // shall return brush?                    
                return BrushFactory.Solid(color);

            return color;
        }

        /// <summary>
        /// Reinterprets the int's bits as unsigned, so -1 becomes 0xFFFFFFFF.
        /// </summary>
        public static Color ColorFrom(this int color) => ColorFrom((uint)color);

        /// <summary>
        /// An alpha byte of 0 is read as fully opaque, so 0x336699 gives A=255, R=0x33, G=0x66,
        /// B=0x99. A fully transparent color cannot be produced this way.
        /// </summary>
        public static Color ColorFrom(this uint color)
        {
            byte alpha = (byte)((color & 0xFF000000) >> 24);
            return Color.FromArgb(alpha == 0 ? (byte)0xff : alpha, (byte)((color & 0xFF0000) >> 16), (byte)((color & 0xFF00) >> 8), (byte)(color & 0xFF));
        }
    }

    public static class ContentControlHelpers
    {
        /// <summary>
        /// Returns null when the object is not a ContentControl.
        /// </summary>
        public static object TryGetContent(object obj) => (obj as ContentControl)?.Content;

        /// <summary>
        /// ClearValue removes the local value, so a style or other lower-precedence value can take
        /// effect again; assigning null would not allow that. Returns false when the object is not
        /// a ContentControl.
        /// </summary>
        public static bool TryClearContent(object obj)
        {
            if (obj is ContentControl cc)
            {
                cc.ClearValue(ContentControl.ContentProperty);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Objects other than ContentControl are ignored without notice.
        /// </summary>
        public static void TrySetContent(object obj, object content)
        {
            if (obj is ContentControl cc)
                cc.Content = content;
        }
    }

    public static class ContentElementHelpers
    {
        /// <summary>
        /// Attached boolean that defaults to false. Its accessors are typed for ContentElement, and
        /// the setter stores the value through BooleanBoxes.Box.
        /// </summary>
        public static readonly DependencyProperty IsMouseDownProperty = DependencyProperty.RegisterAttached("IsMouseDown", typeof(bool), typeof(ContentElementHelpers), new FrameworkPropertyMetadata(BooleanBoxes.FalseBox));
        public static bool GetIsMouseDown(ContentElement obj) => (bool)obj.GetValue(IsMouseDownProperty);
        public static void SetIsMouseDown(ContentElement obj, bool value) => obj.SetValue(IsMouseDownProperty, BooleanBoxes.Box(value));
    }
}
