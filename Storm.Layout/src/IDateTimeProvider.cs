using System;

namespace Storm.Layout
{
    /// <summary>
    /// A date given either as a value or by a cell that holds it.
    /// </summary>
    public interface IDateTimeProvider
    {
        DateTime? Value { get; }
    }
}
