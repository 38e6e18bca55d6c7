using System;

namespace Storm.Ui
{
    /// <summary>
    /// Parts of a history table to leave out of its range.
    /// </summary>
    [Flags]
    public enum SkipOptions
    {
        None = 0,
        Header = 1,
        Footer = 2,
        Dates = 4
    }
}
