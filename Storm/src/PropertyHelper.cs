/*
 * Builds three maps for a type: compiled getter delegates for its own public instance properties,
 * a map from property names and their aliases to the property name, and the PropertyInfo of each
 * property. All three share one string comparer.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;

using QuadeRex.Collections;

namespace Storm
{
    public static class PropertyHelper
    {
        /// <summary>
        /// Properties marked DontDisplay are skipped entirely, and inherited properties are left
        /// out by DeclaredOnly. Passing a comparer such as StringComparer.OrdinalIgnoreCase makes
        /// every lookup in the three maps use it; null means case-sensitive default equality.
        /// </summary>
        public static Tuple<Dictionary<string, Func<T, object>>, Dictionary<string, string>, Dictionary<string, PropertyInfo>>
            GetAccesorsAliasesAndInfo<T>(IEqualityComparer<string> comparer = null)
        {
            if (comparer == null)
            {
                comparer = EqualityComparer<string>.Default;
            }

            var result = new Dictionary<string, Func<T, object>>(comparer);
            var aliases = new Dictionary<string, string>(comparer);
            var infoMap = new Dictionary<string, PropertyInfo>(comparer);
            var type = typeof(T);
            var dontDisplayAttribute = typeof(DontDisplayAttribute);
            var aliasAttribute = typeof(AliasAttribute);

            foreach (var property in type.GetProperties(BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.Instance))
            {
                var attributes = property.GetCustomAttributes(dontDisplayAttribute, true);
                if (attributes.Length != 0)
                {
                    continue;
                }

                // The expression reads the property into a typed local and converts it to object,
                // boxing value types. It is compiled once, so later reads avoid reflection.
                var param = Expression.Parameter(type, "param");
                var val = Expression.Variable(property.PropertyType, "val");
                var accessor = Expression.Lambda(
                    typeof(Func<T, object>),
                    Expression.Block
                    (
                        new ParameterExpression[] { val },
                        Expression.Assign(val, Expression.Property(param, property)),
                        Expression.Convert(val, typeof(object))
                    ),
                    new ParameterExpression[] {param}
                ).Compile() as Func<T, object>;

                result[property.Name] = accessor;
                // Each property is its own alias, so the alias map resolves both real names and
                // extra names.
                aliases[property.Name] = property.Name;
                infoMap[property.Name] = property;

                foreach (AliasAttribute attr in property.GetCustomAttributes(aliasAttribute, true))
                {
                    // Aliases are written after the property's own entry. An alias that equals
                    // another property's name, or that repeats across properties, points at
                    // whichever property is written last.
                    foreach (var x in attr.Aliases)
                    {
                        aliases[x] = property.Name;
                    }
                }
            }

            return Tuple.Create(result, aliases, infoMap);
        }
    }
}
