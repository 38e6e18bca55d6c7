using System;

namespace QuadeRex.Reflection
{
    /// <summary>
    /// The name (and description) that the user sees for a member, such as an enum value.
    /// </summary>
    [AttributeUsage(AttributeTargets.All, AllowMultiple = false)]
    public sealed class DisplayNameExAttribute : Attribute
    {
        public DisplayNameExAttribute(string displayName, string description = null)
        {
            DisplayName = displayName;
            Description = description;
        }

        public string DisplayName { get; }

        public string Description { get; }
    }
}
