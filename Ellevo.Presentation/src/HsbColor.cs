/*
 * Holds a color as alpha, hue, saturation and brightness, packed into one 64-bit integer: 8 bits
 * of alpha, 16 bits of hue and 20 bits each of saturation and brightness. RGB input goes through
 * FromArgbInternal and HSB input through FromAhsb, which scales it; both end in the packing
 * constructor. The H, S and B properties undo the scaling, and ToColor rebuilds RGB by hue sector.
 * Set and Adjust methods return a new value with one bit field replaced, so an instance never
 * changes. ToString and TryParse share one text form: a "hsb#" prefix, an optional bracketed
 * alpha, then hue, saturation and brightness separated by semicolons, as fractions or percentages.
 */
namespace Ellevo.Presentation {
    using System;
    using System.Globalization;
    using System.Windows.Media;
    using System.Windows;
    using QuadeRex;

    public struct HsbColor : IEquatable<HsbColor> {
        /// <summary>
        /// Alpha sits in bits 56-63, hue in 40-55, saturation in 20-39 and brightness in 0-19.
        /// Opaque white is alpha 255, hue 0, saturation 0 and brightness 0xfffff.
        /// </summary>
        readonly ulong _value;

        HsbColor(ulong value) {
            this._value = value;
        }

        HsbColor(int alpha, int hue, int sat, int bri) {
            // A hue of 360 degrees scales to 65536, which does not fit in 16 bits. It is stored as
            // 0, the same angle.
            if (hue >= MaxHueStoreValue) {
                hue = 0;
            }
            _value = ((ulong)alpha << AOffset);
            _value |= ((ulong)hue << HOffset);
            _value |= ((ulong)sat << SOffset);
            _value |= (ulong)bri;
        }

        public byte A {
            get {
                return (byte)((_value & AMask) >> AOffset);
            }
        }

        int HueStoreValue {
            get {
                return (int)((_value & HMask) >> HOffset);
            }
        }

        public double H {
            get {
                // Undoes the hue scaling: a stored 32768 reads as 180 degrees, and the largest
                // stored value, 65535, reads as about 359.995.
                return HueStoreRenormalizationFactor * HueStoreValue;
            }
        }

        int SaturationStoreValue {
            get {
                return (int)((_value & SMask) >> SOffset);
            }
        }

        public double S {
            get {
                // Stored saturation 0xfffff reads as 1.0, and 0 reads as 0.0.
                return ComponentStoreRenormalizationFactor * SaturationStoreValue;
            }
        }

        int BrightnessStoreValue {
            get {
                return (int)(_value & BMask);
            }
        }

        public double B {
            get {
                return ComponentStoreRenormalizationFactor * BrightnessStoreValue;
            }
        }

        /// <summary>
        /// Builds an HsbColor from a preset color.
        /// </summary>
        public static HsbColor FromColor(Color color) {
            // No range check is needed here, because Color components are bytes and always lie in
            // 0..255.
            return FromArgbInternal(color.A, color.R, color.G, color.B);
        }

        /// <summary>
        /// Builds an opaque HsbColor with specified alpha and from a preset color.
        /// </summary>
        public static HsbColor FromColor(int alpha, Color baseColor) {
            // baseColor's own alpha is dropped and the given alpha is used instead, after RGB
            // range checking.
            return FromArgb(alpha, (int)baseColor.R, (int)baseColor.G, (int)baseColor.B);
        }

        /// <summary>
        /// Builds a fully opaque (Alpha = 255) HsbColor
        /// </summary>
        public static HsbColor FromRgb(int red, int green, int blue) {
            return FromArgb(255, red, green, blue);
        }

        /// <summary>
        /// Builds a HsbColor from an 8-bit ARGB value.
        /// </summary>
        public static HsbColor FromArgb(int argb) {
            // The int is read as an unsigned value, so a negative int with the top alpha bit set
            // still gives a high alpha.
            return FromColor(RgbColor.FromArgb((uint)argb));
        }

        /// <summary>
        /// Builds an HsbColor from an arbitrary opaque ARGB value.
        /// </summary>
        public static HsbColor FromArgb(int alpha, int red, int green, int blue) {
            RgbColor.VerifyValues(alpha, red, green, blue);
            return FromArgbInternal(alpha, red, green, blue);
        }

        /// <summary>
        /// Builds a fully opaque (Alpha = 255) HsbColor. Hue is
        /// normalized to be between 0 and MaxHue. Saturation and Brightness are mapped
        /// to a range between 0.0 and 1.0, inclusive of the endpoints.
        /// </summary>
        public static HsbColor FromHsb(double hue, double saturation, double brightness) {
            return FromAhsb(255, hue, saturation, brightness);
        }

        /// <summary>
        /// Builds an HsbColor from an arbitrary opaque AHSB value. Hue is
        /// normalized to be between 0 and MaxHue. Saturation and Brightness are mapped
        /// to a range between 0.0 and 1.0, inclusive of the endpoints.
        /// </summary>
        public static HsbColor FromAhsb(int alpha, double hue, double saturation, double brightness) {
            VerifyValues(alpha, hue, saturation, brightness);
            // FromAhsb(255, 90, 0.5, 1) stores hue round(90 × 65536 / 360) = 16384, saturation
            // round(524287.5) = 524288 (ties round to even) and brightness 0xfffff.
            return new HsbColor(alpha,
                                (int)Math.Round(hue * HueStoreNormalizationFactor),
                                (int)Math.Round(saturation * MaxComponentStoreValue),
                                (int)Math.Round(brightness * MaxComponentStoreValue));
        }

        /// <summary>
        /// Gets the HSB brightness (the largest RGB component normalized
        /// to the range between 0.0 and 1.0.)
        /// </summary>
        public static double GetBrightness(Color color) {
            return GetBrightness(color.R, color.G, color.B);
        }

        /// <summary>
        /// Gets the HSB brightness (the largest RGB component normalized
        /// to the range between 0.0 and 1.0.)
        /// </summary>
        public static double GetBrightness(int red, int green, int blue) {
            var max = MathEx.Max(red, green, blue);
            return (max == 0) ?
                       0 :
                       (ComponentMaxValueOverTwoBytesRenormalizationFactor * max);
        }

        /// <summary>
        /// Builds a preset Color structure from this HSB color.
        /// </summary>
        public Color ToColor() {
            return ColorFromAhsb(A, HueStoreValue, SaturationStoreValue, BrightnessStoreValue);
        }

        /// <summary>
        /// All four bounds are inclusive, so a hue of exactly 360 passes here and is wrapped to 0
        /// by the constructor.
        /// </summary>
        internal static void VerifyValues(int alpha, double hue, double saturation, double brightness) {
            if (alpha < 0 || alpha > 255) {
                throw new ArgumentOutOfRangeException("alpha");
            }
            if (hue < 0 || hue > MaxHue) {
                throw new ArgumentOutOfRangeException("hue");
            }
            if (saturation < 0 || saturation > MaxSaturation) {
                throw new ArgumentOutOfRangeException("saturation");
            }
            if (brightness < 0 || brightness > MaxBrightness) {
                throw new ArgumentOutOfRangeException("brightness");
            }
        }

        /// <summary>
        /// Turns 0-255 RGB into HSB. Brightness is max/255 and saturation is (max − min)/max. Hue
        /// comes from which channel is largest and how far the other two differ.
        /// </summary>
        static HsbColor FromArgbInternal(int alpha, int r, int g, int b) {
            var argbMax = MathEx.Max(r, g, b);
            // Black would make saturation divide by zero, so it is stored as hue 0, saturation 0
            // and brightness 0.
            if (argbMax == 0)
                return new HsbColor(alpha, 0, 0, 0);

            var brightness = ComponentMaxValueOverTwoBytesRenormalizationFactor * argbMax;

            var argbMin = MathEx.Min(r, g, b);
            var c = ComponentMaxValueOverTwoBytesRenormalizationFactor * argbMin;

            double saturation = (brightness - c) / brightness;
            // With equal channels there is no dominant color. Saturation is 0 here, and hue is
            // stored as 0.
            if (argbMin == argbMax)
                return new HsbColor(alpha,
                                    0,
                                    (int)Math.Round(saturation * MaxComponentStoreValue),
                                    (int)Math.Round(brightness * MaxComponentStoreValue));

            var diff = brightness - c;

            // diff × 255 equals max − min in raw channel units. xx therefore turns a channel
            // difference into a fraction of one 60-degree sector.
            var xx = 1 / (diff * ComponentMaxValue);

            double hue = 0;
            // Red at the maximum places the hue around sector 0, green around sector 2 and blue
            // around sector 4. If two channels tie for the maximum, the earlier branch wins. For
            // r=255, g=128, b=0: hue = 128/255 ≈ 0.502, which becomes about 30.1 degrees after
            // multiplying by 60.
            if (r == argbMax) {
                hue = (g - b) * xx;
            }
            else if (g == argbMax) {
                hue = (b - r) * xx + 2;
            }
            else {
                hue = (r - g) * xx + 4;
            }

            hue *= 60;
            // With red at the maximum and blue above green, the hue is negative. For r=255, g=0,
            // b=128 it is about −30.1, which becomes about 329.9.
            if (hue < 0)
                hue = hue + MaxHue;

            return new HsbColor(alpha,
                                (int)Math.Round(hue * HueStoreNormalizationFactor),
                                (int)Math.Round(saturation * MaxComponentStoreValue),
                                (int)Math.Round(brightness * MaxComponentStoreValue));
        }

        /// <summary>
        /// Caps each 0..1 channel at 1.0 before scaling, so rounding cannot produce a byte above
        /// 255.
        /// </summary>
        static Color MakeColor(byte alpha, double r, double g, double b) {
            return Color.FromArgb(alpha,
                                  (byte)Math.Round(Math.Min(1.0, r) * ComponentMaxValue),
                                  (byte)Math.Round(Math.Min(1.0, g) * ComponentMaxValue),
                                  (byte)Math.Round(Math.Min(1.0, b) * ComponentMaxValue));
        }

        static Color ColorFromAhsb(byte alpha, int hueStoreValue, int saturationStoreValue, int brightnessStoreValue) {
            // With zero saturation the color is gray. Brightness is scaled straight to a byte:
            // 0xfffff gives 255.
            if (saturationStoreValue == 0) {
                var v = (byte)Math.Round(BrightnessStoreRenormalizationFactor * brightnessStoreValue);
                return Color.FromArgb(alpha, v, v, v);
            }
            else {
                // Turns stored hue into a sector position from 0 up to just under 6. The integer
                // part picks the sector and f is the fraction inside it.
                var hue = HueSectorRenormalizationFactor * hueStoreValue;

                var brightness = ComponentStoreRenormalizationFactor*brightnessStoreValue;

                var saturation = ComponentStoreRenormalizationFactor*saturationStoreValue;

                double i = Math.Truncate(hue);
                double f = hue - i;

                // pv is the lowest channel. qv falls and tv rises across a sector. The switch
                // arranges them with brightness as the highest channel.
                var pv = brightness * (1 - saturation);
                var qv = brightness * (1 - saturation * f);
                var tv = brightness * (1 - saturation * (1 - f));

                // For hue 90 degrees (stored 16384) at full saturation and brightness, the
                // position is 1.5, so i=1 and f=0.5. That gives qv=0.5 and pv=0, so the result is
                // (128, 255, 0), since 127.5 rounds to even.
                switch ((int)i) {
                // Red is the dominant color
                case 0:
                    return MakeColor(alpha, brightness, tv, pv);

                // Green is the dominant color
                case 1:
                    return MakeColor(alpha, qv, brightness, pv);

                case 2:
                    return MakeColor(alpha, pv, brightness, tv);

                // Blue is the dominant color
                case 3:
                    return MakeColor(alpha, pv, qv, brightness);

                case 4:
                    return MakeColor(alpha, tv, pv, brightness);

                // Red is the dominant color
                default:
                    return MakeColor(alpha, brightness, pv, qv);
                }
            }
        }

        public override int GetHashCode() {
            // Folds the high 32 bits onto the low 32 bits, so every stored field affects the hash.
            return (int)this._value ^ (int)(this._value >> 32);
        }

        public override string ToString() {
            return ToString(true, CultureInfo.CurrentCulture);
        }

        public string ToString(bool asPercent) {
            return ToString(asPercent, CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// The bracketed alpha is written only when the color is not opaque. Hue always has one
        /// decimal place at most. An opaque color with hue 90, saturation 0.5 and brightness 1
        /// prints as "hsb#90;50;100" in percent form, or as "hsb#[128]90;50;100" with alpha 128.
        /// TryParse reads this form back.
        /// </summary>
        public string ToString(bool asPercent, IFormatProvider formatProvider) {
            var a = this.A;
            if (a != 255) {
                if (!asPercent) {
                    return String.Format("{0}[{1}]{2};{3};{4}",
                                         Preamble, a,
                                         H.ToString("0.#", formatProvider),
                                         S.ToString("0.####", formatProvider),
                                         B.ToString("0.####", formatProvider));
                }
                else {
                    return String.Format("{0}[{1}]{2};{3};{4}",
                                         Preamble, a,
                                         H.ToString("0.#", formatProvider),
                                         (S * 100).ToString("0.##", formatProvider),
                                         (B * 100).ToString("0.##", formatProvider));
                }
            }
            else {
                if (!asPercent) {
                    return Preamble + H.ToString("0.#", formatProvider) +
                           ";" + S.ToString("0.####", formatProvider) +
                           ";" + B.ToString("0.####", formatProvider);
                }
                else {
                    return Preamble + H.ToString("0.#", formatProvider) +
                           ";" + (S * 100).ToString("0.##", formatProvider) + ";" +
                           (B * 100).ToString("0.##", formatProvider);
                }
            }
        }

        public override bool Equals(object obj) {
            if (!(obj is HsbColor))
                return false;
            return this.Equals((HsbColor)obj);
        }

        public bool Equals(HsbColor other) {
            return this._value == other._value;
        }

        /// <summary>
        /// TryParse strips this prefix case-insensitively and also accepts text without it.
        /// </summary>
        public const string Preamble = "hsb#";

        /// <summary>
        /// Maximum hue value. Color.Hue represents hue as a value iRange that is between 
        /// 0 and MaxHue, inclusive of the endpoints.
        /// </summary>
        public const double MaxHue = 360.0;

        /// <summary>
        /// Maximum saturation value. Color.Saturation represents saturation as a value 
        /// that is between 0 and MaxSaturation, inclusive of the endpoints.
        /// </summary>
        public const double MaxSaturation = 1.0;

        /// <summary>
        /// Maximum brightness value. Color.Brightness represents hue as a value that is 
        /// between 0 and MaxBrightness, inclusive of the endpoints.
        /// </summary>
        public const double MaxBrightness = 1.0;

        /// <summary>
        /// There are 65536 hue steps per full turn, so one step is about 0.0055 degrees.
        /// </summary>
        const int MaxHueStoreValue = 65536;
        const double HueStoreNormalizationFactor = MaxHueStoreValue / MaxHue;
        const double HueStoreRenormalizationFactor = MaxHue / MaxHueStoreValue;
        const double HueSectorRenormalizationFactor = 6.0 / MaxHueStoreValue;
        /// <summary>
        /// Saturation and brightness use the full 20-bit field, so 0xfffff stands for 1.0.
        /// </summary>
        const int MaxComponentStoreValue = 0x000fffff;
        const double ComponentStoreRenormalizationFactor = MaxBrightness / MaxComponentStoreValue;
        const double ComponentMaxValue = 255.0;
        const double ComponentMaxValueOverTwoBytesRenormalizationFactor = 1.0 / ComponentMaxValue;
        /// <summary>
        /// Maps stored brightness straight to a 0..255 byte for the gray case in ColorFromAhsb.
        /// </summary>
        const double BrightnessStoreRenormalizationFactor = ComponentMaxValue / MaxComponentStoreValue;

        const ulong AMask = 0xff00000000000000;
        const ulong HMask = 0x00ffff0000000000;
        const ulong SMask = 0x000000fffff00000;
        const ulong BMask = 0x00000000000fffff;

        const int AOffset = 56;
        const int HOffset = 40;
        const int SOffset = 20;
        const int BOffset = 0;

        const NumberStyles __alphaNumberStyle = NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite;
        const NumberStyles __alphaHexNumberStyle = NumberStyles.HexNumber;
        /// <summary>
        /// Allows a decimal point and surrounding whitespace, but no sign, exponent or thousands
        /// separator. A leading minus sign therefore fails to parse.
        /// </summary>
        const NumberStyles __floatNumberStyle = NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite;

        /// <summary>
        /// Returns the index where the hue text starts, or −1 on a bad alpha. Without a leading
        /// '[', alpha stays 255 and the index is 0. "[]" keeps 255 and returns 2. "[0x80]" or
        /// "[&amp;h80]" are read as hex, "[128]" as decimal, and both return 6. The index comes
        /// from the original string even though str is replaced by the bracket contents.
        /// </summary>
        static int TryParseAlpha(string str, IFormatProvider formatProvider, out byte alpha) {
            alpha = 255;
            var startIndex = 0;
            if (str.StartsWith("[")) {
                startIndex++;
                var indexer = str.IndexOf(']', startIndex);
                if (indexer < startIndex)
                    return -1;
                if (indexer == startIndex)
                    return ++startIndex;
                str = str.Substring(startIndex, indexer - startIndex).TrimStart();
                if (str.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ||
                    str.StartsWith("&h", StringComparison.OrdinalIgnoreCase)) {
                    if (!byte.TryParse(str.Substring(2), NumberStyles.HexNumber, formatProvider, out alpha)) {
                        return -1;
                    }
                }
                else if (!byte.TryParse(str, __alphaNumberStyle, formatProvider, out alpha)) {
                    return -1;
                }
                startIndex = indexer + 1;
            }
            return startIndex;
        }

        /// <summary>
        /// Reads one field that ends at the next ';' or at the end of the string. It returns the
        /// index after the separator, or str.Length at the end. An empty field keeps defaultValue
        /// and only steps past the ';'. From index 0 of "90;50;100" it reads 90 and returns 3.
        /// </summary>
        static int TryParseDouble(string str, int startIndex, IFormatProvider formatProvider, double defaultValue, out double value) {
            value = defaultValue;
            var index = str.IndexOf(';', startIndex);
            if (index == startIndex) {
                return startIndex + 1;
            }
            string strv = null;
            if (index < 0) {
                strv = str.Substring(startIndex);
                startIndex = str.Length;
            }
            else if (index > startIndex) {
                strv = str.Substring(startIndex, index - startIndex);
                startIndex = index + 1;
            }
            if (strv != null &&
                double.TryParse(strv, __floatNumberStyle, formatProvider, out value)) {
                return startIndex;
            }
            return -1;
        }

        /// <summary>
        /// Fails when no text is left, so saturation and brightness must each be present, although
        /// either may be an empty field. It also fails for values above 100 in percent mode or
        /// above 1 otherwise.
        /// </summary>
        static int TryParseValue(string str, int startIndex, bool asPercent, IFormatProvider formatProvider, double defaultValue, out double value) {
            if (startIndex >= str.Length) {
                value = defaultValue;
                return -1;
            }
            startIndex = TryParseDouble(str, startIndex, formatProvider, defaultValue, out value);
            if (startIndex < 0)
                return -1;
            if (value < 0)
                return -1;
            if (value > (asPercent ? 100 : 1))
                return -1;
            return startIndex;
        }

        public static HsbColor? TryParse(string str) {
            return TryParse(str, true, CultureInfo.CurrentCulture);
        }

        public static HsbColor? TryParse(string str, bool asPercent) {
            return TryParse(str, asPercent, CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Returns null when the input is null, when only whitespace remains after the prefix, or
        /// when any field is malformed.
        /// </summary>
        public static HsbColor? TryParse(string str, bool asPercent, IFormatProvider formatProvider) {
            str = str?.TrimStart();
            if (str?.StartsWith(Preamble, StringComparison.OrdinalIgnoreCase) == true) {
                str = str.Substring(Preamble.Length);
            }
            if (string.IsNullOrWhiteSpace(str))
                return null;
            byte alpha = 255;
            var a = TryParseAlpha(str, formatProvider, out alpha);
            if (a >= 0) {
                // s and b start at the full value, so an empty field means full saturation or
                // brightness: "[0x80]200;;50" gives alpha 128, hue 200, saturation 1.0 and
                // brightness 0.5.
                double h = 0, s = asPercent ? 100 : 1, b = asPercent ? 100 : 1;
                //Hue
                a = TryParseDouble(str, a, formatProvider, 0, out h);
                if (a < 0)
                    return null;
                if (h < 0) {
                    h = MaxHue - Math.Abs(h % MaxHue);
                }
                else if (h > MaxHue) {
                    // A hue above 360 wraps around, so 400 becomes 40. Exactly 360 is kept here
                    // and stored as 0.
                    h = h % MaxHue;
                }
                //Saturation
                a = TryParseValue(str, a, asPercent, formatProvider, s, out s);
                if (a < 0)
                    return null;
                //Brightness
                a = TryParseValue(str, a, asPercent, formatProvider, b, out b);
                if (a < 0)
                    return null;
                // Percent input is scaled down to the 0..1 range that FromAhsb checks.
                return asPercent ? FromAhsb(alpha, h, s * 0.01, b * 0.01) : FromAhsb(alpha, h, s, b);
            }
            return null;
        }

        /// <summary>
        /// Returns this value unchanged when the alpha already matches.
        /// </summary>
        public HsbColor SetAlpha(byte alpha) {
            return alpha != this.A ?
                        this.ReplaceAlphaStoreValue(alpha) :
                        this;
        }

        /// <summary>
        /// The new alpha is clamped to 0..255: alpha 250 adjusted by +10 gives 255.
        /// </summary>
        public HsbColor AdjustAlpha(int amount) {
            return amount != 0 ?
                        this.ReplaceAlphaStoreValue((uint)(Math.Max(0, Math.Min(255, this.A + amount)))) :
                        this;
        }

        public HsbColor SetHue(double hue) {
            if ((hue < 0) || (hue > MaxHue)) {
                throw new ArgumentOutOfRangeException("hue", string.Format(
                    "Hue must be a value in range from 0 to {0}.", MaxHue));
            }
            // A hue of 360 scales to 65536. ReplaceHueStoreValue's mask cuts it to 0, so it wraps
            // like the constructor does.
            return this.ReplaceHueStoreValue((ulong)Math.Round(hue * HueStoreNormalizationFactor));
        }

        public HsbColor AdjustHue(double amount) {
            if (Double.IsNaN(amount)) {
                throw new ArgumentException("Invalid Hue adjustment value.", "amount");
            }
            if (amount == 0) {
                return this;
            }
            // Wraps the sum into range: 350 + 20 = 370 becomes 10, and 10 − 30 = −20 becomes 340.
            var hue = this.H + amount;
            if (hue < 0) {
                hue = MaxHue - Math.Abs(hue % MaxHue);
            }
            else if (hue > MaxHue) {
                hue = hue % MaxHue;
            }
            return this.ReplaceHueStoreValue((ulong)Math.Round(hue * HueStoreNormalizationFactor));
        }

        public HsbColor SetBrightness(double brightness) {
            if ((brightness < 0) || (brightness > MaxBrightness)) {
                throw new ArgumentOutOfRangeException("brightness", string.Format(
                    "Brightness must be a value in range from 0 to {0}.", MaxBrightness));
            }
            return this.ReplaceBrightnessStoreValue((ulong)Math.Round(brightness * MaxComponentStoreValue));
        }

        public HsbColor AdjustBrightness(double amount) {
            if (Double.IsNaN(amount)) {
                throw new ArgumentException("Invalid Brightness adjustment value.", "amount");
            }
            if (amount == 0) {
                return this;
            }
            // Clamps instead of throwing, so 0.9 + 0.3 gives 1.0.
            var brightness = Math.Max(0, Math.Min(MaxBrightness, B + amount));
            return this.ReplaceBrightnessStoreValue((ulong)Math.Round(brightness * MaxComponentStoreValue));
        }

        public HsbColor SetSaturation(double saturation) {
            if ((saturation < 0) || (saturation > MaxSaturation)) {
                throw new ArgumentOutOfRangeException("saturation", string.Format(
                    "Saturation must be a value in range from 0 to {0}.", MaxSaturation));
            }
            return this.ReplaceSaturationStoreValue((ulong)Math.Round(saturation * MaxComponentStoreValue));
        }

        public HsbColor AdjustSaturation(double amount) {
            if (Double.IsNaN(amount)) {
                throw new ArgumentException("Invalid Saturation adjustment value.", "amount");
            }
            if (amount == 0) {
                return this;
            }
            // Clamps to 0..MaxSaturation in the same way as AdjustBrightness.
            var saturation = Math.Max(0, Math.Min(MaxSaturation, S + amount));
            return this.ReplaceSaturationStoreValue((ulong)Math.Round(saturation * MaxComponentStoreValue));
        }

        /// <summary>
        /// Each Replace method clears its field and ORs in the new shifted value. Only the hue
        /// version masks the result, because callers cap the other values to their field widths.
        /// </summary>
        HsbColor ReplaceAlphaStoreValue(ulong alphaValue) {
            return new HsbColor((this._value & ~AMask) | (alphaValue << AOffset));
        }

        HsbColor ReplaceHueStoreValue(ulong hueValue) {
            // The mask drops any bit above the 16-bit field, so a value of 65536 is stored as 0.
            return new HsbColor((this._value & ~HMask) | ((hueValue << HOffset) & HMask));
        }

        HsbColor ReplaceSaturationStoreValue(ulong saturationValue) {
            return new HsbColor((this._value & ~SMask) | (saturationValue << SOffset));
        }

        HsbColor ReplaceBrightnessStoreValue(ulong brightnessValue) {
            return new HsbColor((this._value & ~BMask) | brightnessValue);
        }

        /// <summary>
        /// Both implicit conversions let an HsbColor be used wherever a Color is expected, and a
        /// Color be used as an HsbColor.
        /// </summary>
        public static implicit operator Color(HsbColor hsb) {
            return hsb.ToColor();
        }

        public static implicit operator HsbColor(Color color) {
            return FromColor(color);
        }

        /// <summary>
        /// Compares packed values, so two colors are equal only when alpha and every stored
        /// component match exactly.
        /// </summary>
        public static bool operator ==(HsbColor c1, HsbColor c2) {
            return c1.Equals(c2);
        }

        public static bool operator !=(HsbColor c1, HsbColor c2) {
            return !c1.Equals(c2);
        }
    }
}
