using System;
using System.Reflection;

namespace Ellevo.Data.TorriRix.Extensions
{
    internal static class TypeExtensions
    {
        /// <summary>
        /// The set accessor of the property of that name declared on the type, or null.
        /// </summary>
        public static MethodInfo GetSetter(this Type type, string propertyName) => type.GetProperty(propertyName)?.GetSetMethod();
    }
}
