namespace QuadeRex.Collections
{
    public static class HashMapHelpers
    {
        /// <summary>
        /// The smallest prime number not below <paramref name="min"/> (a hash table size).
        /// </summary>
        public static int GetPrime(int min)
        {
            for (int candidate = min < 2 ? 2 : min; ; candidate++)
            {
                if (IsPrime(candidate))
                    return candidate;
            }
        }

        private static bool IsPrime(int n)
        {
            if (n % 2 == 0)
                return n == 2;

            for (int divisor = 3; divisor * divisor <= n; divisor += 2)
            {
                if (n % divisor == 0)
                    return false;
            }

            return true;
        }
    }
}
