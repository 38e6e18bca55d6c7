using System;

namespace QuadeRex.Functional
{
    /// <summary>
    /// Marks a parameter or result that may be null and is dealt with as such (a marker for readers and analyzers).
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue | AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class HandlesNullAttribute : Attribute
    {
    }
}
