// Stand-in for WellaRio.MC.Common.Tools: the flag test and string split that VeldeliaUriBase (Storm.Ui) calls.
namespace WellaRio.MC.Common.Tools
{
    public static class Extensions
    {
        /// <summary>True when every bit of <paramref name="flag"/> is set in <paramref name="value"/>.</summary>
        public static bool HasFlag(this int value, int flag) => (value & flag) == flag;

        /// <summary>Splits at the first <paramref name="separator"/>; false (both parts empty) when there is none.</summary>
        public static bool SplitInTwo(this string value, char separator, out string first, out string second)
        {
            int index = value?.IndexOf(separator) ?? -1;
            if (index < 0)
            {
                first = string.Empty;
                second = string.Empty;
                return false;
            }
            first = value.Substring(0, index);
            second = value.Substring(index + 1);
            return true;
        }
    }
}
