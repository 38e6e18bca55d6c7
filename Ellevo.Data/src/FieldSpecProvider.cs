namespace Ellevo.Data
{
    /// <summary>
    /// Provides field properties.
    /// </summary>
    public interface FieldSpecProvider
    {
        /// <summary>
        /// Provides field spec for a field. May throw an exception if not supported.
        /// </summary>
        FieldSpec GetFieldSpec(Field field);

        /// <summary>
        /// Tries to obtain role by subscription group.
        /// </summary>
        bool TryGetFieldInRole(string subscriptionGroup, FieldRole role, out Field field);
    }
}
