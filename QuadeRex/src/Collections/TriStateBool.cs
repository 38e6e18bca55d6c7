using QuadeRex.Diagnostics;

namespace QuadeRex.Collections
{
    /// <summary>
    /// Packs tri-state bools in a 2-bit wide fashion as compact as possible.
    /// </summary>
    internal static class TriStateBool
    {
        public const int False = 0b00;
        public const int True = 0b01;
        public const int Null = 0b10;

        public static int ToBinary(bool? value)
        {
            return value == null
                    ? Null
                    : (value == false ? False : True);
        }

        public static bool? FromBinary(int value)
        {
            switch (value)
            {
                case False: return false;
                case True: return true;
                default: return null;
            }
        }
    }
}
