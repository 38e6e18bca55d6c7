using System;

namespace Ellevo.Presentation
{
    /// <summary>
    /// A property of some instance whose current value can be read; disposing stops listening to it.
    /// </summary>
    public interface IPropertyValue<out TValue> : IDisposable
    {
        TValue Value { get; }
    }
}
