/*
 * Converts points, sizes, rectangles and thicknesses between 96-DPI logical units and device
 * pixels at the system DPI. The static constructor builds two scaling converters once, one per
 * direction, and every public method routes through them. The snap methods convert to device
 * pixels, round there and convert back, so a logical value lands on a whole pixel. Serialized and
 * Physical act as logical and device; empty sizes and rects pass through unchanged.
 */
using System.Windows;
using Ellevo.Windows.Native;

namespace Ellevo.Windows.Controls
{
    /// <summary>
    /// Windows.Forms.Padding is a more convenient alternative to WPF Thickness when it comes to native interop, since most
    /// struct fields here are of type int rather than the ubiquitous double.
    /// </summary>
    public class PixelConverter
    {
        /// <summary>
        /// Multiplies each X-axis quantity (X, width, left, right) by one factor and each Y-axis
        /// quantity by the other, with no rounding.
        /// </summary>
        public struct DpiConverter
        {
            readonly double _factorX, _factorY;
            public DpiConverter(double factorX, double factorY)
            {
                _factorX = factorX;
                _factorY = factorY;
            }
            public double ConvertX(double x) => x * _factorX;
            public double ConvertY(double y) => y * _factorY;
            public Point Convert(Point point) => new Point(point.X * _factorX, point.Y * _factorY);
            public Point ConvertPoint(double x, double y) => new Point(x * _factorX, y * _factorY);
            public Size Convert(Size size) => new Size(size.Width * _factorX, size.Height * _factorY);
            public Size ConvertSize(double width, double height) => new Size(width * _factorX, height * _factorY);
            public Rect Convert(Rect rect) => new Rect(rect.X * _factorX, rect.Y * _factorY, rect.Width * _factorX, rect.Height * _factorY);
            public Rect ConvertRect(double x, double y, double width, double height) => new Rect(x * _factorX, y * _factorY, width * _factorX, height * _factorY);
            public Thickness Convert(Thickness thickness) => new Thickness(thickness.Left * _factorX, thickness.Top * _factorY, thickness.Right * _factorX, thickness.Bottom * _factorY);
            public Thickness ConvertThickness(double left, double top, double right, double bottom) => new Thickness(left * _factorX, top * _factorY, right * _factorX, bottom * _factorY);
        }

        // .NET DPI is always 96
        public static int BaseDpi => 96;
        /// <summary>
        /// Per-axis system DPI, which sets both converter factors.
        /// </summary>
        public static int SystemDpiX => NativeSystemParams.SystemDpiX;
        public static int SystemDpiY => NativeSystemParams.SystemDpiY;

        /// <summary>
        /// Built once by the static constructor and read-only afterwards; __toDevice scales logical
        /// to device and __toLogical scales back.
        /// </summary>
        static readonly DpiConverter __toLogical, __toDevice;
        static PixelConverter()
        {
            // At the base DPI both directions use factor 1, so every conversion returns its input
            // values.
            if (NativeSystemParams.IsBaseSystemDpi)
            {
                __toLogical = __toDevice = new DpiConverter(1, 1);
                return;
            }
            // At 144 DPI, for example, __toLogical uses 96/144 ≈ 0.667 and __toDevice uses 144/96
            // = 1.5; the casts to double keep 96/144 from truncating to zero.
            __toLogical = new DpiConverter((double) BaseDpi / SystemDpiX, (double) BaseDpi / SystemDpiY);
            __toDevice = new DpiConverter((double) SystemDpiX / BaseDpi, (double) SystemDpiY / BaseDpi);
        }
        
        public static Point ToDevice(Point logicalPoint) => __toDevice.Convert(logicalPoint);
        public static Point ToLogical(Point devicePoint) => __toLogical.Convert(devicePoint);
        public static Size ToDevice(Size logicalSize) => __toDevice.Convert(logicalSize);
        public static System.Windows.Forms.Padding ToDeviceThickness(Thickness thickness)
            => ToDeviceThickness(thickness.Left, thickness.Top, thickness.Right, thickness.Bottom);
        public static System.Windows.Forms.Padding ToDeviceThickness(double horizontal, double vertical)
            => ToDeviceThickness(horizontal, vertical, horizontal, vertical);
        /// <summary>
        /// Rounds in device space and returns device pixels, e.g. 10.3 logical at scale 1.5 becomes
        /// 15.45 and then 15.
        /// </summary>
        public static Size ToDeviceSizeRounded(Size sz)
        {
            var deviceSize = ToDevice(sz);
            return new Size(
                System.Math.Round(deviceSize.Width, System.MidpointRounding.AwayFromZero),
                System.Math.Round(deviceSize.Height, System.MidpointRounding.AwayFromZero));
        }
        
        /// <summary>
        /// Default rounding is away from zero; at scale 1.5 a width of 10.3 becomes 15.45 device
        /// pixels, rounds to 15, and returns 10 logical units.
        /// </summary>
        public static double SnapWidthToPixels(double width, System.MidpointRounding? roundingType = null)
        {
            var toDevice = __toDevice.ConvertX(width);
            return __toLogical.ConvertX(
                System.Math.Round(
                    toDevice,
                    roundingType ?? System.MidpointRounding.AwayFromZero));
        }

        public static double SnapHeightToPixels(double height, System.MidpointRounding? roundingType = null)
        {
            var toDevice = __toDevice.ConvertY(height);
            return __toLogical.ConvertY(
                System.Math.Round(
                    toDevice,
                    roundingType ?? System.MidpointRounding.AwayFromZero));
        }

        /// <summary>
        /// Lets the caller choose the rounding function, such as Math.Floor or Math.Ceiling,
        /// applied in device pixels.
        /// </summary>
        public static double SnapWidthToPixels(double width, System.Func<double,double> rounding)
        {
            var toDevice = __toDevice.ConvertX(width);
            return __toLogical.ConvertX(rounding(toDevice));
        }
        
        public static double SnapHeightToPixels(double height, System.Func<double,double> rounding)
        {
            var toDevice = __toDevice.ConvertY(height);
            return __toLogical.ConvertY(rounding(toDevice));
        }

        public static Size SnapSizeToPixels(Size sz, System.MidpointRounding? roundingType = null)
        {
            sz = __toDevice.Convert(sz);
            return __toLogical.Convert(new Size(
                System.Math.Round(
                    sz.Width,
                    roundingType ?? System.MidpointRounding.AwayFromZero),
                System.Math.Round(
                    sz.Height,
                    roundingType ?? System.MidpointRounding.AwayFromZero)));
        }

        /// <summary>
        /// Position defaults to banker's rounding (2.5 becomes 2, 3.5 becomes 4) while width and
        /// height default to away from zero (2.5 becomes 3); a supplied roundingType overrides
        /// both.
        /// </summary>
        public static Rect SnapRectToPixels(Rect rect, System.MidpointRounding? roundingType = null)
        {
            rect = __toDevice.Convert(rect);
            return __toLogical.Convert(new Rect(
                System.Math.Round(
                    rect.X, roundingType ?? System.MidpointRounding.ToEven),
                System.Math.Round(
                    rect.Y, roundingType ?? System.MidpointRounding.ToEven),
                System.Math.Round(
                    rect.Width, roundingType ?? System.MidpointRounding.AwayFromZero),
                System.Math.Round(
                    rect.Height, roundingType ?? System.MidpointRounding.AwayFromZero)));
        }
        
        /// <summary>
        /// Packs left/top and right/bottom as width/height pairs to reuse the size converter, then
        /// rounds each edge away from zero and casts to int.
        /// </summary>
        public static System.Windows.Forms.Padding ToDeviceThickness(double l, double t, double r, double b)
        {
            var tl = ToDevice(l, t);
            var br = ToDevice(r, b);
            return new System.Windows.Forms.Padding(
                (int) System.Math.Round(tl.Width, System.MidpointRounding.AwayFromZero),
                (int) System.Math.Round(tl.Height, System.MidpointRounding.AwayFromZero),
                (int) System.Math.Round(br.Width, System.MidpointRounding.AwayFromZero),
                (int) System.Math.Round(br.Height, System.MidpointRounding.AwayFromZero));
        }
        
        public static Size ToDevice(double width, double height) => __toDevice.ConvertSize(width, height);
        public static Size ToLogical(Size deviceSize) => __toLogical.Convert(deviceSize);
        public static Size ToLogical(double width, double height) => __toLogical.ConvertSize(width, height);
        
        public static Rect ToDevice(Rect logicalRect) => __toDevice.Convert(logicalRect);
        public static Rect ToLogical(Rect deviceRect) => __toLogical.Convert(deviceRect);

        // Serialized is what NativeHelpers does. Device and Physical mean the same thing.
        public static Rect PhysicalToSerialized(Rect pixelBounds)
        {
            // Rect.Empty has negative-infinite width, which the Rect constructor inside the
            // converter would reject, so it is returned as it is.
            if (pixelBounds.IsEmpty)
                return Rect.Empty;
            return __toLogical.Convert(pixelBounds);
        }
        
        public static Rect SerializedToPhysical(Rect serializedBounds)
        {
            if (serializedBounds.IsEmpty)
                return Rect.Empty;
            return __toDevice.Convert(serializedBounds);
        }
        
        public static Size PhysicalToSerialized(Size pixelSize)
        {
            // Same guard for Size.Empty, whose negative-infinite dimensions would throw in the
            // Size constructor.
            if (pixelSize.IsEmpty)
                return Size.Empty;
            return __toLogical.Convert(pixelSize);
        }
        
        public static Size SerializedToPhysical(Size serializedSize)
        {
            if (serializedSize.IsEmpty)
                return Size.Empty;
            return __toDevice.Convert(serializedSize);
        }
        /// <summary>
        /// Points have no empty state, so they are scaled without a guard.
        /// </summary>
        public static Point PhysicalToSerialized(Point pixelPos)
            => __toLogical.Convert(pixelPos);
        public static Point SerializedToPhysical(Point serializedPos)
            => __toDevice.Convert(serializedPos);

        /// <summary>
        /// Unlike the Size overload, raw dimensions are scaled without an emptiness check.
        /// </summary>
        public static Size SerializedToPhysical(double width, double height)
            => __toDevice.ConvertSize(width, height);
    }
}
