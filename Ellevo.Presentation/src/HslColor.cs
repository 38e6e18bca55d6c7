namespace Ellevo.Presentation {
    using System;
    using System.Windows.Media;
	using QuadeRex;
	using System.Text;

	public struct HslColor: IEquatable<HslColor> {
		int myValue;

		const int HslMax = 240;
        const int Undefined = 160;

        public const byte MaxHue = 239;
        public const byte MaxSaturation = 240;
        public const byte MaxLuminosity = 240;

		public const int AOffset = 24;
		public const int HOffset = 16;
		public const int SOffset = 8;
		public const int LOffset = 0;

		HslColor(int alpha, int hue, int sat, int lum) {
			myValue = (lum) | (alpha << AOffset) | (hue << HOffset) | (sat << SOffset);
		}

		public byte A {
			get { return(byte)((myValue >> AOffset) & 0xff); }
		}

		public byte H {
			get { return (byte)((myValue >> HOffset) & 0xff); }
		}

		public byte S {
			get { return(byte)((myValue >> SOffset) & 0xff); }
		}

		public byte L {
			get { return(byte)(myValue & 0xff); }
		}

		/// <summary>
		/// Builds an HslColor from a preset color.
		/// </summary>
		public static HslColor FromColor(Color color) {
			return FromArgbInternal(color.A, color.R, color.G, color.B);
		}

		/// <summary>
		/// Builds an HslColor from an 8-bit ARGB value.
		/// </summary>
		public static HslColor FromArgb(int argb) {
			return FromColor(RgbColor.FromArgb((uint)argb));
		}

        /// <summary>
        /// Builds an HslColor with the specified alpha value and base color.
        /// </summary>
        public static HslColor FromArgb(int alpha, Color baseColor) {
			return FromArgb(alpha, (int)baseColor.R, (int)baseColor.G, (int)baseColor.B);
		}

		/// <summary>
		/// Builds a fully opaque (Alpha = 255) HslColor
		/// </summary>
		public static HslColor FromArgb(int red, int green, int blue) {
			return FromArgb(255, red, green, blue);
		}

		/// <summary>
		/// Builds an HslColor with specified alpha and RGB components.
		/// </summary>
		public static HslColor FromArgb(int alpha, int red, int green, int blue) {
			RgbColor.VerifyValues(alpha, red, green, blue);
			return FromArgbInternal(alpha, red, green, blue);
		}

        /// <summary>
        /// Builds a fully opaque (Alpha = 255) HslColor. Hue is
        /// normalized to be between 0 and MaxHue. Saturation and Brightness are mapped
        /// to a range between 0 and 240, inclusive of the endpoints.
        /// </summary>
        public static HslColor FromAhsl(int hue, int saturation, int luminosity) {
            return FromAhsl(255, hue, saturation, luminosity);
        }

        /// <summary>
        /// Builds an HslColor from an arbitrary opaque AHSL value. Hue is
        /// normalized to be between 0 and MaxHue. Saturation and Brightness are mapped
        /// to a range between 0 and 240, inclusive of the endpoints.
        /// </summary>
        public static HslColor FromAhsl(int alpha, int hue, int saturation, int luminosity) {
			VerifyValues(alpha, hue, saturation, luminosity);
			return new HslColor(alpha, hue, saturation, luminosity);
		}

		internal static void VerifyValues(int alpha, int hue, int saturation, int luminosity) {
			if(alpha < 0 || alpha > 255) {
				throw new ArgumentOutOfRangeException("alpha");
			}
			if(hue < 0 || hue > MaxHue) {
				throw new ArgumentOutOfRangeException("hue");
			}
			if(saturation < 0 || saturation > HslMax) {
				throw new ArgumentOutOfRangeException("saturation");
			}
			if(luminosity < 0 || luminosity > HslMax) {
				throw new ArgumentOutOfRangeException("luminosity");
			}
		}

		static HslColor FromArgbInternal(int a, int r, int g, int b) {
			int cmax = MathEx.Max(r, g, b);
			int cmin = MathEx.Min(r, g, b);
			var sum = cmax + cmin;
			var diff = cmax - cmin;
			var l = ((sum * HslMax) + 255) / (255 << 1);
			if (diff == 0) {
				return new HslColor(a, Undefined, 0, l);
			}
			var s = (l <= (HslMax >> 1)) ? ((diff * HslMax) + (sum / 2)) / sum : ((diff * HslMax) + ((255 * 2 - sum) / 2)) / (255 * 2 - sum);

            var h = Undefined;
            if (r == cmax)
                h = ((((cmax - b) * (HslMax / 6)) + (diff / 2)) / diff)
                                    - ((((cmax - g) * (HslMax / 6)) + (diff / 2)) / diff);
            else if (g == cmax)
                h = (HslMax / 3)
                          + (((((cmax - r) * (HslMax / 6)) + (diff / 2)) / diff)
                                     - ((((cmax - b) * (HslMax / 6)) + (diff / 2)) / diff));
            else
                h = ((HslMax * 2) / 3)
                          + (((((cmax - g) * (HslMax / 6)) + (diff / 2)) / diff)
                                     - ((((cmax - r) * (HslMax / 6)) + (diff / 2)) / diff));

            return new HslColor(a, h < 0 ? h + HslMax : h > HslMax ? h - HslMax : h, s, l);
		}

		static int HueToRGB(int p, int q, int hue) {
            if (hue <0)
                hue += HslMax;
            else if (hue > HslMax)
                hue -= HslMax;
			if (hue < (HslMax / 6))                q= (p + (((q-p)*hue)/ (HslMax/6)));
            else if (hue < (HslMax / 2))        q=q;
            else if (hue < (HslMax * 2)/3)        q=p+(((q-p)*((HslMax*2)/3-hue))/(HslMax/6));
            else                                q=p;
			return q;
		}

        static Color ColorFromAhsl(int alpha, int hue, int lum, int sat) {
            byte r, g, b;
            if (sat == 0) {
                b = g = r = (byte)((lum * 255) / HslMax);
            }
            else {
                var tempq = (lum < (HslMax >> 1)) ? (lum * (HslMax + sat)) / HslMax : lum + sat - (lum * sat) / HslMax;
                var tempp = 2 * lum - tempq;
                var tmpAdj = hue + (HslMax / 3);
				
                r = (byte)((HueToRGB(tempp, tempq, tmpAdj) * 255) / HslMax);
				
                g = (byte)((HueToRGB(tempp, tempq, hue) * 255) / HslMax);
			
                tmpAdj = hue - (HslMax / 3);
                b = (byte)((HueToRGB(tempp, tempq, tmpAdj) * 255) / HslMax);
            }

            return Color.FromArgb((byte)alpha, r, g, b);
        }

		public override int GetHashCode() {
			return myValue;
		}

		public override string ToString() {
			var sb = new StringBuilder("HslColor [");
			sb.Append("A=")
                .Append(A);
			sb.Append(", H=")
                .Append(H);
			sb.Append(", S=")
                .Append(S);
			sb.Append(", L=")
                .Append(L);
			sb.Append("]");
			return sb.ToString();
		}

		public override bool Equals(Object obj) {
			return obj is HslColor && Equals((HslColor)obj);
		}

		public bool Equals(HslColor other) {
			return this.myValue == other.myValue;
		}

		/// <summary>
		/// Builds a preset Color structure from this HSL color.
		/// </summary>
		public Color ToColor() {
			return ColorFromAhsl(A, H, L, S);
		}

        public HslColor ChangeHue(int hue) {
            if ((hue < 0) || (hue > MaxHue)) {
                throw new ArgumentOutOfRangeException("hue", string.Format(
                    "Hue must be a value in range from 0 to {0}.", MaxHue));
            }

            return new HslColor(A, hue, S, L);
        }

        public HslColor ChangeAlpha(int alpha) {
            if ((alpha < 0) || (alpha > 255)) {
                throw new ArgumentOutOfRangeException("alpha", string.Format(
                    "Alpha must be a value in range from 0 to {0}.", 255));
            }

            return new HslColor(alpha, H, S, L);
        }

        public HslColor AdjustLuminosity(int amount) {
			return amount != 0 ?
                new HslColor(A, H, S, Math.Max(0, Math.Min(HslMax, L + amount))):
					this;
		}

		/// <summary>
		/// Percentage change of aktual value. Smaller than zero will mean decrease and greater than 0 means increase.
		/// </summary>
		/// <param name="percent"> value between [-100, 100] of aktual value</param>
		public HslColor AdjustLuminosityP(double percent) {
			if (percent < -100 || percent > 100)
				throw new ArgumentOutOfRangeException("percent");
			if (Math.Abs(percent) < 1e-5f)
				return this;
			int lValue = L;
			return new HslColor(A, H, S, Math.Max(0, Math.Min(HslMax, lValue + (int)(((percent > 0 ? HslMax - lValue : lValue)*percent)/100))));
		}

		public HslColor AdjustSaturation(int amount) {
			return amount != 0 ?
                new HslColor(A, H, Math.Max(0, Math.Min(HslMax, S + amount)), L) :
					this;
		}

		/// <summary>
		/// Percentage change of aktual value. Smaller than zero will mean decrease and greater than 0 means increase.
		/// </summary>
		/// <param name="percent"> value between [-100, 100] of aktual value</param>
		public HslColor AdjustSaturationP(double percent) {
			if (percent < -100 || percent > 100)
				throw new ArgumentOutOfRangeException("percent");
			if (Math.Abs(percent) < 1e-5f)
				return this;
			int sValue = S;
			return new HslColor(A, H, Math.Max(0, Math.Min(HslMax, sValue + (int)(((percent > 0 ? HslMax - sValue : sValue) * percent) / 100))), L);
		}

		public HslColor AdjustAlpha(int amount) {
			return amount != 0 ?
                new HslColor(Math.Max(0, Math.Min(255, A + amount)), H, S, L) :
					this;
		}
		/// <summary>
		/// Percentage change of aktual value. Smaller than zero will mean decrease and greater than 0 means increase.
		/// </summary>
		/// <param name="percent"> value between [-100, 100] of aktual value</param>
		public HslColor AdjustAlphaP(float percent) {
			if (percent < -100 || percent > 100)
				throw new ArgumentOutOfRangeException("percent");
			if (Math.Abs(percent) < 1e-5f)
				return this;
			int sValue = A;
			return new HslColor(Math.Max(0, Math.Min(255, sValue + (int)(((percent > 0 ? 255 - sValue : sValue) * percent) / 100d))), H, S, L);
		}

		public static implicit operator Color(HslColor hsl) {
			return hsl.ToColor();
		}

		public static implicit operator HslColor(Color color) {
			return FromColor(color);
		}

		public static bool operator ==(HslColor c1, HslColor c2) {
			return c1.Equals(c2);
		}

		public static bool operator !=(HslColor c1, HslColor c2) {
			return !c1.Equals(c2);
		}
	}
}
