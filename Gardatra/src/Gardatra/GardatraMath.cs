/*
 * Static helpers shared across the game: random numbers, colour blending, clamping, interpolation,
 * a fast approximate inverse square root, and wrapping radian angles into the range -π to π. The
 * only shared state is the single Random instance, so the helpers can be called in any order.
 */
using System;
using Microsoft.Xna.Framework;
using System.Runtime.InteropServices;

namespace Gardatra
{
    static class GardatraMath
    {
        /// <summary>
        /// One generator, seeded once when the class is first used; every Rand and Randf overload
        /// draws from it, so successive calls continue one sequence.
        /// </summary>
        private static Random rand = new Random();

        public const int CE_RAND_MAX = 32767;
        public const float TWO_PI = (float)(Math.PI * 2.0);

        /// <summary>
        /// Random.Next gives a non-negative value below int.MaxValue; it is not limited to
        /// CE_RAND_MAX.
        /// </summary>
        public static int Rand()
        {
            return rand.Next();
        }

        public static int Rand(int max)
        {
            return rand.Next(max);
        }

        /// <summary>
        /// min is inclusive and max is exclusive, as with Random.Next, so Rand(3, 6) yields 3, 4 or
        /// 5.
        /// </summary>
        public static int Rand(int min, int max)
        {
            return rand.Next(min, max);
        }

        public static float Randf()
        {
            return (float)rand.NextDouble();
        }

        public static float Randf(float max)
        {
            return (float)rand.NextDouble() * max;
        }

        /// <summary>
        /// Scales a sample in [0,1) into [min, max): with min 2 and max 6, a sample of 0.5 gives
        /// 0.5*4+2 = 4.
        /// </summary>
        public static float Randf(float min, float max)
        {
            return Randf() * (max - min) + min;
        }

        /// <summary>
        /// Blends each channel linearly: t = 0 gives s and t = 1 gives e. The byte cast truncates,
        /// so R values of 100 and 201 at t = 0.5 give 150.5, stored as 150.
        /// </summary>
        public static Color Mix(Color s, Color e, float t)
        {
            Color o = new Color();
            float a = (1.0f - t);

            o.R = (byte)((float)s.R * a + (float)e.R * t);
            o.G = (byte)((float)s.G * a + (float)e.G * t);
            o.B = (byte)((float)s.B * a + (float)e.B * t);
            o.A = (byte)((float)s.A * a + (float)e.A * t);

            return o;
        }

        /// <summary>
        /// max is tested before min, so if min exceeds max, any src above max still yields max.
        /// </summary>
        public static T Clamp<T>(T src, T min, T max) where T : IComparable<T>
        {
            if (src.CompareTo(max) > 0)
                return max;
            else if (src.CompareTo(min) < 0)
                return min;
            else
                return src;
        }

        public static void Swap<T>(ref T A, ref T B)
            where T : struct
        {
            T Temp;

            Temp = B;
            B = A;
            A = Temp;
        }

        /// <summary>
        /// An interpolate of 0 returns val1 and 1 returns val2; values outside [0,1] extrapolate.
        /// Lerp(10, 20, 0.25) = 12.5.
        /// </summary>
        public static float Lerp(float val1, float val2, float interpolate)
        {
            return val1 + (val2 - val1) * interpolate;
        }

        // Fast approximate reciprocal square root
        public static float InvSqrt(float x)
        {
            FloatConverter fi;
            // Both overlapping fields are assigned because the compiler tracks them separately for
            // definite assignment; without this, reading fi.i below would not compile.
            fi.i = 0;
            fi.x = 0;

            fi.x = x;
            float xhalf = 0.5f * x;
            // Halving the float's bit pattern as an integer and subtracting it from the constant
            // gives a first estimate of 1/sqrt(x). The step below then applies one Newton
            // iteration, x*(1.5 - 0.5*v*x*x), to refine it.
            fi.i = 0x5f3759df - (fi.i >> 1);
            x = fi.x;
            x *= (1.5f - xhalf * x * x);
            return x;
        }

        /// <summary>
        /// Explicit layout puts the float and the int at the same offset, so writing x and then
        /// reading i reinterprets the float's bits without unsafe code.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        internal struct FloatConverter
        {
            [FieldOffset(0)]
            public float x;
            [FieldOffset(0)]
            public int i;
        }

        /// <summary>
        /// Example: 4 is above π and becomes -(π - (4 - π)) = 4 - 2π ≈ -2.28. An input of 7 exceeds
        /// 2π, so it is first reduced to about 0.72 and then returned unchanged.
        /// </summary>
        public static float RadRelative(float angle)
        {
            // Only magnitudes above 2π are reduced here. The C# % operator keeps the sign, so -7
            // becomes about -0.72.
            if (angle > (Math.PI * 2) || angle < -(Math.PI * 2))
                angle = angle % MathHelper.TwoPi;

            if (angle > Math.PI)
                angle = (float)(-(Math.PI - (angle - Math.PI)));
            else if (angle < -Math.PI)
                angle = (float)(Math.PI + (angle + Math.PI));

            return angle;
        }
    }
}
