using QuadeRex.Reflection;

namespace Ellevo.Data
{
    /// <summary>
    /// Types of ISO hour blocks
    /// </summary>
    public enum ISOType
    {
        [DisplayNameEx("All")]
        All,
        [DisplayNameEx("Peak")]
        Peak,
        [DisplayNameEx("Off-Peak")]
        OffPeak,
        Range,
        [DisplayNameEx("2X16")]
        _2X16,
        [DisplayNameEx("7X8")]
        _7X8,
        [DisplayNameEx("7X16")]
        _7X16,
        [DisplayNameEx("5X8")]
        _5X8,
        [DisplayNameEx("2X8")]
        _2X8,
        [DisplayNameEx("5X24")]
        _5X24,
        [DisplayNameEx("2X24")]
        _2X24,
    }
}
