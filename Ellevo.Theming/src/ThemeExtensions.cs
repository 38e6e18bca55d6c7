/*
 * XAML markup extensions that turn a theme path string into a value read from ThemeCache,
 * converted to the type of the property being set. The base class checks the path at construction.
 * ProvideValue then works out the target type, parses the path into a NodePath and calls the
 * subclass's ReadValue, and keeps the result so later calls on the same instance skip the read. In
 * templates the extension returns itself, and for a Setter with no property it returns a one-time
 * Binding that resolves the value later. Each subclass maps one kind of theme value to a set of
 * target types by comparing RuntimeTypeHandles.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;
using QuadeRex;
using Ellevo.Presentation;

namespace Ellevo.Theming
{
    public abstract class ThemeBaseMarkupExtension : MarkupExtension
    {
        /// <summary>
        /// The handles are compared with Equals, so a match must be the exact type, and a subclass
        /// or interface target does not match. A null handle, meaning the target type is unknown,
        /// fails every check, and each ReadValue then returns its default form.
        /// </summary>
        protected static readonly RuntimeTypeHandle IntTypeHandle = typeof(int).TypeHandle;
        protected static readonly RuntimeTypeHandle NullableIntTypeHandle = typeof(int?).TypeHandle;
        protected static readonly RuntimeTypeHandle LongTypeHandle = typeof(long).TypeHandle;
        protected static readonly RuntimeTypeHandle NullableLongTypeHandle = typeof(long?).TypeHandle;
        protected static readonly RuntimeTypeHandle FloatTypeHandle = typeof(float).TypeHandle;
        protected static readonly RuntimeTypeHandle NullableFloatTypeHandle = typeof(float?).TypeHandle;
        protected static readonly RuntimeTypeHandle DoubleTypeHandle = typeof(double).TypeHandle;
        protected static readonly RuntimeTypeHandle NullableDoubleTypeHandle = typeof(double?).TypeHandle;
        protected static readonly RuntimeTypeHandle StringTypeHandle = typeof(string).TypeHandle;
        protected static readonly RuntimeTypeHandle BooleanTypeHandle = typeof(bool).TypeHandle;
        protected static readonly RuntimeTypeHandle NullableBooleanTypeHandle = typeof(bool?).TypeHandle;
        protected static readonly RuntimeTypeHandle ThicknessTypeHandle = typeof(Thickness).TypeHandle;
        protected static readonly RuntimeTypeHandle ColorTypeHandle = typeof(System.Windows.Media.Color).TypeHandle;
        protected static readonly RuntimeTypeHandle BrushTypeHandle = typeof(System.Windows.Media.Brush).TypeHandle;
        protected static readonly RuntimeTypeHandle PenTypeHandle = typeof(System.Windows.Media.Pen).TypeHandle;
        protected static readonly RuntimeTypeHandle GridLengthHandle = typeof(GridLength).TypeHandle;

        /// <summary>
        /// The binding's source is the extension itself. When the binding is applied, this
        /// converter calls ObtainValue with the binding's target type.
        /// </summary>
        private sealed class DeferredBindingConverter : IValueConverter
        {
            public static DeferredBindingConverter Default { get; } = new DeferredBindingConverter();
            #region IValueConverter Members

            object IValueConverter.Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                return ((ThemeBaseMarkupExtension)value).ObtainValue(targetType);
            }

            object IValueConverter.ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            {
                throw new NotSupportedException();
            }
            #endregion
        }

        /// <summary>
        /// After the first attempt, ProvideValue returns this field and does not read again. A read
        /// that throws still sets the flag, so later calls return whatever _value held, which is
        /// null if it was never set.
        /// </summary>
        private object _value;
        private bool _valueObtainAttempted;

        internal abstract object ReadValue(NodePath nodePath, RuntimeTypeHandle? targetTypeHandle);

        [ConstructorArgument("path")]
        public string Path { get; }

        protected ThemeBaseMarkupExtension(string path)
        {
            // Trimming means a path of only whitespace counts as empty and throws. Interning lets
            // equal paths share one string instance.
            path = path?.Trim();
            if (string.IsNullOrEmpty(path))
            {
                throw new ArgumentNullException(nameof(path));
            }

            Path = string.Intern(path);
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            if (_valueObtainAttempted)
            {
                return _value;
            }

            // Without target information, the extension returns itself and does not guess a type.
            var provideValueTarget = serviceProvider.TryGetTargetInformationService();
            if (provideValueTarget == null)
            {
                return this;
            }

            // A Setter with a known property is resolved at once, using that property's type.
            if (provideValueTarget.TargetObject is Setter)
            {
                var setter = (Setter)provideValueTarget.TargetObject;
                var dependencyProperty = setter.Property;
                if (dependencyProperty != null)
                {
                    return ObtainValue(dependencyProperty.PropertyType);
                }

                // Without a property, the target type is unknown now, so the value is deferred to
                // the binding's converter.
                return MakeBindingProxy(serviceProvider);
            }

            if (provideValueTarget.IsTemplateAssignment())
            {
                return this;
            }

            // The property type may be null, and ReadValue then receives a null handle.
            var targetPropertyType = provideValueTarget.TryGetTargetPropertyType();
            return ObtainValue(targetPropertyType);
        }

        private object ObtainValue(Type targetType)
        {
            try
            {
                return ObtainValueDirect(targetType);
            }
            finally
            {
                // Set in finally, so the flag is raised whether ReadValue returns or throws.
                _valueObtainAttempted = true;
            }
        }

        private object ObtainValueDirect(Type targetType)
        {
            var nodePath = NodePath.TryParse(Path);
            if (nodePath != null)
            {
                // Assigns and returns in one step, filling the cache used by ProvideValue.
                return _value = ReadValue(nodePath.Value, targetType?.TypeHandle);
            }

            throw new ThemeException("Invalid Theme value path \"" + Path + "\".");
        }

        private object MakeBindingProxy(IServiceProvider serviceProvider)
        {
            // OneTime, because the theme value is read once and the binding then has nothing
            // further to track.
            return new Binding
            {
                Source = this,
                Converter = DeferredBindingConverter.Default,
                Mode = BindingMode.OneTime,
            };
        }
    }

    [MarkupExtensionReturnType(typeof(bool))]
    public sealed class BoolExtension : ThemeBaseMarkupExtension
    {
        /// <summary>
        /// Pre-boxed results avoid an allocation per call. The int and long boxes are kept separate
        /// because unboxing must match the boxed type exactly.
        /// </summary>
        private static readonly object ZeroBox = 0;
        private static readonly object ZeroBoxLong = 0L;
        private static readonly object OneBox = 1;
        private static readonly object OneBoxLong = 1L;

        public BoolExtension(string path)
            : base(path)
        {
            // Nothing to do here.
        }

        internal override object ReadValue(NodePath nodePath, RuntimeTypeHandle? targetTypeHandle)
        {
            var value = ThemeCache.GetBoolean(nodePath);

            if (targetTypeHandle?.Equals(StringTypeHandle) == true)
            {
                // Gives "True" or "False".
                return value.ToString();
            }

            if (targetTypeHandle?.Equals(IntTypeHandle) == true || targetTypeHandle?.Equals(NullableIntTypeHandle) == true)
            {
                return value ? OneBox : ZeroBox;
            }

            if (targetTypeHandle?.Equals(LongTypeHandle) == true || targetTypeHandle?.Equals(NullableLongTypeHandle) == true)
            {
                return value ? OneBoxLong : ZeroBoxLong;
            }

            return value.Box();
        }
    }

    [MarkupExtensionReturnType(typeof(System.Windows.Media.Color))]
    public class ColorExtension : ThemeBaseMarkupExtension
    {
        /// <summary>
        /// Passed on unchanged to ThemeCache.GetBrush, together with BrightnessAdjust.
        /// </summary>
        public object Alpha { get; set; }
        public int BrightnessAdjust { get; set; }

        public ColorExtension(string path)
            : this(path, null)
        {
            // Nothing to do here.
        }

        protected ColorExtension(string path, object alpha)
            : base(path)
        {
            Alpha = alpha;
            BrightnessAdjust = 0;
        }

        internal override object ReadValue(NodePath nodePath, RuntimeTypeHandle? targetTypeHandle)
        {
            var brush = ThemeCache.GetBrush(nodePath, Alpha, BrightnessAdjust);
            // Only an exact Brush target gets the brush. Any other target, including a
            // SolidColorBrush property, gets the Color.
            if (targetTypeHandle?.Equals(BrushTypeHandle) == true)
            {
                return brush;
            }

            if (targetTypeHandle?.Equals(StringTypeHandle) == true)
            {
                return brush.Color.ToStringInvariant();
            }

            return brush.Color;
        }
    }

    [MarkupExtensionReturnType(typeof(System.Windows.Media.Brush))]
    public sealed class BrushExtension : ColorExtension
    {
        public BrushExtension(string path)
            : base(path)
        {
            // Nothing to do here.
        }

        public BrushExtension(string path, int alpha)
            : base(path, alpha)
        {
            // Nothing to do here.
        }

        /// <summary>
        /// Mirrors ColorExtension, but defaults to the brush, and only an exact Color target or a
        /// string target gets the colour.
        /// </summary>
        internal override object ReadValue(NodePath nodePath, RuntimeTypeHandle? targetTypeHandle)
        {
            var solidColorBrush = ThemeCache.GetBrush(nodePath, Alpha, BrightnessAdjust);
            if (targetTypeHandle?.Equals(ColorTypeHandle) == true)
            {
                return solidColorBrush.Color;
            }

            if (targetTypeHandle?.Equals(StringTypeHandle) == true)
            {
                return solidColorBrush.Color.ToStringInvariant();
            }

            return solidColorBrush;
        }
    }

    [MarkupExtensionReturnType(typeof(double))]
    public sealed class DoubleExtension : ThemeBaseMarkupExtension
    {
        public DoubleExtension(string path)
            : base(path)
        {
            // Nothing to do here.
        }

        internal override object ReadValue(NodePath nodePath, RuntimeTypeHandle? targetTypeHandle)
        {
            var value = ThemeCache.GetDouble(nodePath);

            if (targetTypeHandle?.Equals(IntTypeHandle) == true || targetTypeHandle?.Equals(NullableIntTypeHandle) == true)
            {
                // Math.Round rounds halves to even, so 2.5 gives 2 and 3.5 gives 4.
                return (int)Math.Round(value);
            }

            if (targetTypeHandle?.Equals(StringTypeHandle) == true)
            {
                // The "R" format with the invariant culture keeps every digit and adds no group
                // separators, so 1234.5 gives "1234.5".
                return value.ToString("R", CultureInfo.InvariantCulture);
            }

            if (targetTypeHandle?.Equals(ThicknessTypeHandle) == true)
            {
                // The same value is used for all four sides.
                return new Thickness(value);
            }

            if (targetTypeHandle?.Equals(BooleanTypeHandle) == true || targetTypeHandle?.Equals(NullableBooleanTypeHandle) == true)
            {
                // Any non-zero value is true, including NaN, because NaN != 0 holds.
                return (value != 0).Box();
            }

            if (targetTypeHandle?.Equals(LongTypeHandle) == true || targetTypeHandle?.Equals(NullableLongTypeHandle) == true)
            {
                return (long)Math.Round(value);
            }

            if (targetTypeHandle?.Equals(FloatTypeHandle) == true || targetTypeHandle?.Equals(NullableFloatTypeHandle) == true)
            {
                // The narrowing cast can lose precision.
                return (float)value;
            }

            if (targetTypeHandle?.Equals(GridLengthHandle) == true)
            {
                return new GridLength(value);
            }

            return value;
        }
    }

    [MarkupExtensionReturnType(typeof(int))]
    public sealed class IntExtension : ThemeBaseMarkupExtension
    {
        public IntExtension(string path)
            : base(path)
        {
            // Nothing to do here.
        }

        internal override object ReadValue(NodePath nodePath, RuntimeTypeHandle? targetTypeHandle)
        {
            var value = ThemeCache.GetInt(nodePath);

            if (targetTypeHandle?.Equals(DoubleTypeHandle) == true || targetTypeHandle?.Equals(NullableDoubleTypeHandle) == true)
            {
                // Converts the read int, so 3 gives 3.0.
                return (double)value;
            }

            if (targetTypeHandle?.Equals(StringTypeHandle) == true)
            {
                return value.ToString();
            }

            if (targetTypeHandle?.Equals(ThicknessTypeHandle) == true)
            {
                return new Thickness(value);
            }

            if (targetTypeHandle?.Equals(BooleanTypeHandle) == true || targetTypeHandle?.Equals(NullableBooleanTypeHandle) == true)
            {
                // Zero is false and every other value is true.
                return (value != 0).Box();
            }

            if (targetTypeHandle?.Equals(LongTypeHandle) == true || targetTypeHandle?.Equals(NullableLongTypeHandle) == true)
            {
                return (long)value;
            }

            if (targetTypeHandle?.Equals(FloatTypeHandle) == true || targetTypeHandle?.Equals(NullableFloatTypeHandle) == true)
            {
                return (float)value;
            }

            if (targetTypeHandle?.Equals(GridLengthHandle) == true)
            {
                return new GridLength(value);
            }

            return value;
        }
    }

    [MarkupExtensionReturnType(typeof(System.Windows.Media.Pen))]
    public sealed class PenExtension : ColorExtension
    {
        /// <summary>
        /// Stays 0 when the single-argument constructor is used.
        /// </summary>
        public double Thickness { get; }

        public PenExtension(string path)
            : base(path)
        {
            // Nothing to do here.
        }

        public PenExtension(string path, double thickness)
            : base(path)
        {
            Thickness = thickness;
        }

        /// <summary>
        /// The alpha is boxed as a byte, whereas BrushExtension boxes an int; either way it reaches
        /// ThemeCache through the Alpha property.
        /// </summary>
        public PenExtension(string path, double thickness, byte alpha)
            : base(path, alpha)
        {
            Thickness = thickness;
        }

        internal override object ReadValue(NodePath nodePath, RuntimeTypeHandle? targetTypeHandle)
        {
            // Always returns whatever ThemeCache.GetPen gives and ignores the target type.
            return ThemeCache.GetPen(nodePath, Thickness, Alpha, BrightnessAdjust);
        }
    }

    [MarkupExtensionReturnType(typeof(string))]
    public sealed class StringExtension : ThemeBaseMarkupExtension
    {
        public StringExtension(string path)
            : base(path)
        {
            // Nothing to do here.
        }

        internal override object ReadValue(NodePath nodePath, RuntimeTypeHandle? targetTypeHandle)
        {
            // Ignores the target type.
            return ThemeCache.GetString(nodePath);
        }
    }

    [MarkupExtensionReturnType(typeof(Thickness))]
    public sealed class ThicknessExtension : ThemeBaseMarkupExtension
    {
        /// <summary>
        /// Keeps only the sides named in the string and zeroes the others. The letters l, t, r and
        /// b are single sides, h adds left and right (flags 1|4), and v adds top and bottom (flags
        /// 2|8). Case is ignored, and other characters are skipped. For example, "hT" gives flags
        /// 7, which keeps left, top and right and sets bottom to 0. A null or empty string keeps
        /// all sides, but a string of only unknown letters zeroes all of them.
        /// </summary>
        private static Thickness GetThicknessSides(Thickness thickness, string sides)
        {
            if (string.IsNullOrEmpty(sides))
            {
                return thickness;
            }

            var sideFlags = default(int);
            for (var i = 0; i < sides.Length; i++)
            {
                switch (char.ToLowerInvariant(sides[i]))
                {
                    case 'l':
                    {
                        sideFlags |= 1;

                        break;
                    }
                    case 't':
                    {
                        sideFlags |= 2;

                        break;
                    }
                    case 'r':
                    {
                        sideFlags |= 4;

                        break;
                    }
                    case 'b':
                    {
                        sideFlags |= 8;

                        break;
                    }
                    case 'h':
                    {
                        sideFlags |= 5;

                        break;
                    }
                    case 'v':
                    {
                        sideFlags |= 10;

                        break;
                    }
                }

                // Once all four flags are set the result is the input unchanged, so the loop
                // returns early.
                if (sideFlags == 15)
                {
                    return thickness;
                }
            }

            return new Thickness((sideFlags & 1) != 0 ? thickness.Left : 0,
                (sideFlags & 2) != 0 ? thickness.Top : 0,
                (sideFlags & 4) != 0 ? thickness.Right : 0,
                (sideFlags & 8) != 0 ? thickness.Bottom : 0);
        }

        public string Sides { get; set; }

        public ThicknessExtension(string path)
            : this(path, null)
        {
            // Nothing to do here.
        }

        public ThicknessExtension(string path, string sides)
            : base(path)
        {
            Sides = sides;
        }

        internal override object ReadValue(NodePath nodePath, RuntimeTypeHandle? targetTypeHandle)
        {
            // Sides are trimmed before any conversion, so every target form reflects only the kept
            // sides.
            var thickness = GetThicknessSides(ThemeCache.GetThickness(nodePath), Sides);

            if (targetTypeHandle?.Equals(StringTypeHandle) == true)
            {
                return thickness.ToInvariantString();
            }

            if (targetTypeHandle?.Equals(DoubleTypeHandle) == true || targetTypeHandle?.Equals(NullableDoubleTypeHandle) == true)
            {
                // Sums the four sides, so a thickness of (1,2,1,2) gives 6.
                return thickness.Left + thickness.Top + thickness.Right + thickness.Bottom;
            }

            if (targetTypeHandle?.Equals(IntTypeHandle) == true || targetTypeHandle?.Equals(NullableIntTypeHandle) == true)
            {
                // Rounds the same sum, with halves going to even.
                return (int)Math.Round(thickness.Left + thickness.Top + thickness.Right + thickness.Bottom);
            }

            return thickness;
        }
    }
}
