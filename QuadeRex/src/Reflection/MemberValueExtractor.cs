using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace QuadeRex.Reflection
{
    /// <summary>
    /// Reads members found by reflection.
    /// </summary>
    public static class MemberValueExtractor
    {
        /// <summary>
        /// The values of the static fields and properties of type <typeparamref name="T"/>.
        /// </summary>
        public static IEnumerable<T> GetStaticMemberValues<T>(Type type, BindingFlags bindingFlags, MemberTypes memberTypes) =>
            GetStaticMembers<T>(type, bindingFlags, memberTypes).Select(m => m.Value);

        /// <summary>
        /// The values of the static fields and properties of type <typeparamref name="T"/>, named after the member
        /// and its <see cref="DisplayNameExAttribute"/>.
        /// </summary>
        public static IEnumerable<NamedValue<T>> GetStaticMemberNamedValues<T>(Type type, BindingFlags bindingFlags, MemberTypes memberTypes) =>
            GetStaticMembers<T>(type, bindingFlags, memberTypes).Select(m =>
            {
                var attribute = DisplayNameHelpers.TryGetDisplayName(m.Member);
                return new NamedValue<T>(m.Value, m.Member.Name, attribute?.DisplayName, attribute?.Description);
            });

        public static Func<TObject, TField> GetFieldReader<TObject, TField>(string fieldName, BindingFlags bindingFlags)
        {
            var field = GetField<TObject>(fieldName, bindingFlags);
            return target => (TField)field.GetValue(target);
        }

        public static Action<TObject, TField> GetFieldWriter<TObject, TField>(string fieldName, BindingFlags bindingFlags)
        {
            var field = GetField<TObject>(fieldName, bindingFlags);
            return (target, value) => field.SetValue(target, value);
        }

        private static FieldInfo GetField<TObject>(string fieldName, BindingFlags bindingFlags) =>
            typeof(TObject).GetField(fieldName, bindingFlags)
                ?? throw new MissingFieldException(typeof(TObject).FullName, fieldName);

        private static IEnumerable<(MemberInfo Member, T Value)> GetStaticMembers<T>(Type type, BindingFlags bindingFlags, MemberTypes memberTypes)
        {
            bindingFlags = (bindingFlags | BindingFlags.Static) & ~BindingFlags.Instance;

            if ((memberTypes & MemberTypes.Field) != 0)
            {
                foreach (var field in type.GetFields(bindingFlags).Where(f => typeof(T).IsAssignableFrom(f.FieldType)))
                    yield return (field, (T)field.GetValue(null));
            }

            if ((memberTypes & MemberTypes.Property) != 0)
            {
                foreach (var property in type.GetProperties(bindingFlags).Where(p => typeof(T).IsAssignableFrom(p.PropertyType) && p.GetIndexParameters().Length == 0))
                    yield return (property, (T)property.GetValue(null));
            }
        }
    }
}
