using System;
using System.Reflection;

namespace QuadeRex.Reflection
{
    public static class DisplayNameHelpers
    {
        public static DisplayNameExAttribute TryGetDisplayName(MemberInfo member) =>
            member?.GetCustomAttribute<DisplayNameExAttribute>(false);

        /// <summary>
        /// The display name of the enum value, or its name when it has none.
        /// </summary>
        public static string ToDisplayName(this Enum value) => value.ToDisplayName(value.ToString());

        /// <summary>
        /// The display name of the enum value, or <paramref name="noDisplayName"/> when it has none.
        /// </summary>
        public static string ToDisplayName(this Enum value, string noDisplayName)
        {
            var field = value.GetType().GetField(value.ToString(), BindingFlags.Public | BindingFlags.Static);
            return TryGetDisplayName(field)?.DisplayName ?? noDisplayName;
        }
    }
}
