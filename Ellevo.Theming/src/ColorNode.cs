/*
 * Holds either a concrete Color or another ColorNode it refers to, and resolves reads of Color and
 * Brush by following that chain to the concrete colour. The brush is built once per concrete node
 * and cached with atomic compare-exchange, so concurrent first reads settle on one instance.
 * GetBrush and GetPen build new brushes and pens when an alpha or brightness change is asked for,
 * and return the cached brush when nothing changes. Reflection.Update writes a new colour into an
 * existing node's readonly field and clears that node's cache. Implicit conversions let Color,
 * HsbColor, int and uint values be used where a node is expected.
 */
using System;
using System.Reflection;
using System.Threading;
using System.Windows.Media;
using Ellevo.Presentation;

namespace Ellevo.Theming
{
    public sealed class ColorNode
    {
        internal static class Reflection
        {
            /// <summary>
            /// Reads the node held by the given field, which is a static field when
            /// fieldOwnerInstance is null, and overwrites its readonly _value through reflection. A
            /// node that referred to another node becomes a plain colour node. With no colour
            /// given, the call only checks that the field holds a node.
            /// </summary>
            internal static void Update(FieldInfo colorNodeField, System.Windows.Media.Color? color = null, object fieldOwnerInstance = null)
            {
                var colorNode = (ColorNode)colorNodeField.GetValue(fieldOwnerInstance);
                if (colorNode == null)
                {
                    throw new NullReferenceException("Cannot update ColorNode instance: null reference.");
                }

                if (color.HasValue)
                {
                    ValueFieldInfo.SetValue(colorNode, color.Value);
                    // Clears the cached brush so the next Brush read rebuilds it from the new
                    // colour. Nodes that refer to this one read this node's brush, so they see it too.
                    Interlocked.Exchange(ref colorNode._brush, null);
                }
            }

            /// <summary>
            /// Looked up once when the nested class is initialised, and reused for every Update.
            /// </summary>
            private static readonly FieldInfo ValueFieldInfo = ThemeReflection.ColorNodeType.GetField("_value", BindingFlags.Instance | BindingFlags.DeclaredOnly | BindingFlags.NonPublic);
        }

        /// <summary>
        /// Holds a boxed Color or a ColorNode. The constructor rejects null, and any other type
        /// makes Color, Brush and ToString throw NotSupportedException.
        /// </summary>
        private readonly object _value;
        /// <summary>
        /// Filled lazily, and only on nodes that hold a Color. A reference node returns its
        /// source's brush without storing it here.
        /// </summary>
        private SolidColorBrush _brush;

        private ColorNode(object value)
        {
            _value = value ?? throw new ArgumentNullException(nameof(value));
        }

        private ColorNode(Color color)
            : this((object)color)
        { }

        /// <summary>
        /// Casting to object routes to the private object constructor, so the new node refers to
        /// source instead of copying its colour.
        /// </summary>
        private ColorNode(ColorNode source)
            : this((object)source)
        { }

        /// <summary>
        /// nodePath is accepted but not stored.
        /// </summary>
        internal ColorNode(Color color, NodePath nodePath)
            : this((object)color)
        {
            // Nothing to do here.
        }

        /// <summary>
        /// Recurses through references. For a chain A to B to C, reading A returns the colour
        /// stored in C.
        /// </summary>
        public Color Color
        {
            get
            {
                var colorNode = _value as ColorNode;
                if (colorNode != null)
                {
                    return colorNode.Color;
                }

                if (_value is Color color)
                {
                    return color;
                }

                throw new NotSupportedException("Unknown value type for a " + nameof(ColorNode) + ".");
            }
        }

        public SolidColorBrush Brush
        {
            get
            {
                // A compare-exchange of null with null changes nothing, so this line serves as an
                // atomic read of the cached brush.
                var solidColorBrush = Interlocked.CompareExchange(ref _brush, null, null);
                if (solidColorBrush != null)
                {
                    return solidColorBrush;
                }

                switch (_value)
                {
                    case ColorNode colorNode:
                        {
                            return colorNode.Brush;
                        }
                    case Color color:
                        {
                            solidColorBrush = color.Solid();

                            break;
                        }
                    default:
                        {
                            throw new NotSupportedException("Unknown value type for a " + nameof(ColorNode) + ".");
                        }
                }

                // If another thread stored a brush first, that brush is returned and the local one
                // is dropped, so every caller sees the same instance.
                return Interlocked.CompareExchange(ref _brush, solidColorBrush, null) ?? solidColorBrush;
            }
        }

        /// <summary>
        /// A null alpha keeps the colour's own alpha.
        /// </summary>
        private static Color GetColor(Color color, int? alpha)
        {
            return alpha == null ? color : color.SetAlpha((byte)alpha.Value);
        }

        /// <summary>
        /// brightnessAdjust is a percentage: 10 calls AdjustBrightness(0.1), after any alpha has
        /// been applied. alpha is cast straight to byte here; only the double overloads clamp it.
        /// An alpha equal to the colour's current alpha falls through to the shared cached Brush.
        /// </summary>
        public SolidColorBrush GetBrush(int? alpha = null, int brightnessAdjust = 0)
        {
            var color = Color;

            if (brightnessAdjust != 0)
            {
                return ((Color)HsbColor.FromColor(GetColor(color, alpha)).AdjustBrightness(brightnessAdjust * 0.01)).Solid();
            }

            if (alpha != null && alpha.Value != color.A)
            {
                return color.SetAlpha((byte)alpha.Value).Solid();
            }

            return Brush;
        }

        public SolidColorBrush GetBrush(double opacity, int brightnessAdjust = 0)
        {
            // Maps opacity to a byte alpha. For example, 0.5 gives (int)127.5 = 127, 1.5 gives
            // 382, which is clamped to 255, and negative values are clamped to 0.
            return GetBrush(new int?(Math.Max(byte.MinValue, Math.Min(byte.MaxValue, (int)(opacity * byte.MaxValue)))), brightnessAdjust);
        }

        public Pen GetPen(double thickness, int? alpha = null, int brightnessAdjust = 0)
        {
            var brush = GetBrush(alpha, brightnessAdjust);
            var pen = new Pen(brush, thickness);
            // Freezing makes the pen read-only, so it can be shared across threads.
            pen.Freeze();
            return pen;
        }

        public Pen GetPen(double thickness, double opacity, int brightnessAdjust = 0)
        {
            return GetPen(thickness, new int?(Math.Max(byte.MinValue, Math.Min(byte.MaxValue, (int)(opacity * byte.MaxValue)))), brightnessAdjust);
        }

        /// <summary>
        /// Derived nodes hold a colour computed now, so they do not follow later Updates of this
        /// node.
        /// </summary>
        internal ColorNode SetAlpha(byte alpha)
        {
            return new ColorNode(Color.SetAlpha(alpha));
        }

        internal ColorNode SetAlphaPercent(double alphaPercent)
        {
            return new ColorNode(Color.SetAlphaPercent(alphaPercent));
        }

        internal ColorNode AdjustBrightness(double amount)
        {
            return new ColorNode(Color.AdjustBrightness(amount));
        }

        internal ColorNode AdjustSaturation(double amount)
        {
            return new ColorNode(Color.AdjustSaturation(amount));
        }

        /// <summary>
        /// Unlike the derived nodes above, a reference follows this node, so an Update here shows
        /// through it.
        /// </summary>
        internal ColorNode GetReference()
        {
            return new ColorNode(this);
        }

        internal ColorNode GetBaseSourceNode()
        {
            // Walks the chain and returns the last node, the one that holds the concrete colour.
            return (_value as ColorNode)?.GetBaseSourceNode() ?? this;
        }

        public override string ToString()
        {
            switch (_value)
            {
                case ColorNode colorNode:
                    // Reference nodes print the resolved colour followed by " (ref)".
                    return colorNode.Color + " (ref)";
                case Color color:
                    return color.ToString();
                default:
                    throw new NotSupportedException("Unknown value type for a " + nameof(ColorNode) + ".");
            }
        }

        public static implicit operator ColorNode(Color color)
        {
            return new ColorNode(color);
        }

        public static implicit operator ColorNode(HsbColor hsbColor)
        {
            return new ColorNode(hsbColor.ToColor());
        }

        public static implicit operator Color(ColorNode colorNode)
        {
            return colorNode.Color;
        }

        public static implicit operator SolidColorBrush(ColorNode colorNode)
        {
            return colorNode.Brush;
        }

        public static implicit operator ColorNode(int color)
        {
            return new ColorNode(color.ColorFrom());
        }

        public static implicit operator ColorNode(uint color)
        {
            return new ColorNode(color.ColorFrom());
        }
    }
}
