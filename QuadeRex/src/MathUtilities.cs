using System;

namespace QuadeRex
{
    public static class MathUtilities
    {
        /// <summary>
        /// Determines the precision (number of digits after the decimal separator) that is
        /// required to accurately represent for fractional part of a sum of money, with
        /// fractional part denominator taken as the specified denominator.
        /// <param name="denominator">The decimal currency's fractional unit.</param>
        /// </summary>
        public static int? GetPrecision(long denominator)
        {
            int pow2 = 0, pow5 = 0;

            while (denominator > 1)
            {
                var (quotient, remainder) = MathEx.DivRem(denominator, 5L);
                if (remainder == 0) // see if the denominator divides evenly by 5
                {
                    ++pow5;
                    denominator = quotient;
                    continue;
                }

                if ((denominator & 1) == 0) // see if the denominator divides evenly by 2
                {
                    ++pow2;
                    denominator >>= 1;
                    continue;
                }

                // If the denominator isn't a multiple of 2 or 5, it can't be represented by a
                // decimal number.  For example, if the denominator is 7, the value would be 0.42857142857...,
                // but our decimal type has a maximum precision of 28 and thus cannot accurately represent this value.
                return null;
            }

            // The precision is determined by the larger power of 2 or 5.  The reason for this is that
            // a sum can be accurately represented by a decimal when it is divided by an equal power of
            // 2 and 5.

            return Math.Max(pow2, pow5);
        }

        /// <summary>Determines whether the specified value is prime.</summary>
        public static bool IsPrime(int candidate)
        {
            // Test whether the parameter is even or less than 2.
            if (candidate < 2) return false;
            if ((candidate & 1) == 0) return candidate == 2;

            int root = (int)Math.Sqrt(candidate);

            // Note:  There is a faster method (Sieve of Eratosthenes) for finding prime
            // numbers, but it uses more memory.
            for (int num = 3; num <= root; num += 2)
            {
                if (candidate % num == 0) return false;
            }
            return true;
        }

        //https://en.wikipedia.org/wiki/Binary_GCD_algorithm
        public static int GetGCD(int x, int y)
        {
            //store bitwise "common divisors of two".
            int shift;

            if (x == 0 || y == 0)
                return Math.Abs(x + y); //gcd(0, y) is |y|

            if (x == y)
                return Math.Abs(x); //Only one number

            x = Math.Abs(x);
            y = Math.Abs(y);
            //Looking at bit-0 which is the least significant bit
            //Common Divisor..2 is the only even prime number
            for (shift = 0; ((x | y) & 1) == 0; ++shift)
            {
                x >>= 1;
                y >>= 1;
            }

            var u = ((x & 1) == 1) ? -y : x >> 1;

            while (u != 0)
            {
                if ((u & 1) == 0)
                {
                    u >>= 1;
                }
                else
                {
                    if (u > 0) { x = u; }
                    else { y = -u; }
                    
                    u = x - y;
                    if (u == 0)
                        return x * (1 << shift);
                }
            }
            return 0;
        }
    }
}
