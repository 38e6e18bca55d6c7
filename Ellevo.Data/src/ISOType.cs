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

        // The layouts' names of the blocks above (with the same display names, whichever name an alias prints as).
        [DisplayNameEx("Off-Peak")]
        Offpeak = OffPeak,
        Custom = Range,
        [DisplayNameEx("2X16")]
        Peak216 = _2X16,
        [DisplayNameEx("7X8")]
        OffPeak78 = _7X8,
        [DisplayNameEx("7X16")]
        OffPeak716 = _7X16,
        [DisplayNameEx("5X8")]
        Peak58 = _5X8,
        [DisplayNameEx("2X8")]
        Peak28 = _2X8,
        [DisplayNameEx("5X24")]
        Peak524 = _5X24,
        [DisplayNameEx("2X24")]
        Peak224 = _2X24,
        [DisplayNameEx("2X16")]
        SchedC_2_16 = _2X16,
        [DisplayNameEx("2X24")]
        SchedE_2_24 = _2X24,
        [DisplayNameEx("2X8")]
        SchedJ_2_8 = _2X8,
        [DisplayNameEx("5X24")]
        SchedK_5_24 = _5X24,
        [DisplayNameEx("5X8")]
        SchedM_5_8 = _5X8,
        [DisplayNameEx("7X16")]
        SchedN_7_16 = _7X16,
        [DisplayNameEx("7X8")]
        SchedO_7_8 = _7X8,
        // The three modes of a converted workbook's ISO argument (0, 1, 2).
        GraphERNever = 11,
        GraphERNormal = 12,
        GraphERForce = 13,
        // The aggregates of normalized data that the history query asks for (gv.aggregatetype), and on-demand hours (a range).
        Triple = 14,
        Quad,
        Quintuple,
        Crude,
        Mogas87,
        Mogas92,
        Mogas95,
        Diesel50,
        Jet54,
        LPG,
        Ondemand = Range,
    }
}
