/*
 * Holds one daily price bar in fixed-size, non-nullable fields and exposes them as nullable
 * properties. Missing values use sentinels: NaN for prices, long.MinValue for volume and open
 * interest, and -1 for the date. The date is stored as the binary form of its date part, so any
 * time of day is dropped. Weight is never missing, because null becomes 1. A genuine NaN price or
 * a volume equal to long.MinValue therefore reads back as null.
 */
using System;
using QuadeRex.Diagnostics;


namespace Ellevo.Data;

/// <summary>
/// A default-initialized instance skips the constructor and has every field zero. TradeDate then
/// reads as DateTime.MinValue, and prices, volumes and Weight read as 0 rather than as missing.
/// </summary>
public struct DailyBar : IStandardDailyBar, IWithTradeDate
{
    #region Constructors

    /// <summary>
    /// Omitted parameters become the missing sentinels, except weight, which defaults to 1.
    /// </summary>
    public DailyBar(
    DateTime?  tradeDate    = default,
    double?    open         = default,
    double?    high         = default,
    double?    low          = default,
    double?    close        = default,
    double?    weight       = 1,
    long?      volume       = default,
    long?      openInterest = default
    )
    {
        _tradeDate    = tradeDate?.Date.ToBinary() ?? -1;
        _open         = open       ?? double.NaN;
        _high         = high       ?? double.NaN;
        _low          = low        ?? double.NaN;
        _close        = close      ?? double.NaN;
        _weight       = weight     ?? 1;
        _volume       = volume     ?? long.MinValue;
        _openInterest = openInterest ?? long.MinValue;
    }

    #endregion

#region Private fields

    // LONG Sized (8 Bytes) - Trade date of the observation
    private long _tradeDate;

    // double Sized (8 Bytes) - Bar "Open" value
    private double _open;

    // double Sized (8 Bytes) - Bar "High" value
    private double _high;

    // double Sized (8 Bytes) - Bar "Low" value
    private double _low;

    // double Sized (8 Bytes) - Bar "Close" value
    private double _close;

    // double Sized (8 Bytes) -  Bar "Weight" value : defaults to 1.0 if not set
    private double _weight;

    // LONG Sized (8 Bytes) - Bar "Volume" value
    private long _volume;

    // LONG Sized (8 Bytes) - Bar "Open Interest" value
    private long _openInterest;

#endregion

#region Public Properties

    /// <summary>
    /// Any assignment, true or false, resets every field to its missing sentinel and Weight to 1;
    /// the assigned value is never read.
    /// </summary>
    public bool ClearValues
    {
        set
        {
            _tradeDate    = -1;
            _open         = double.NaN;
            _high         = double.NaN;
            _low          = double.NaN;
            _close        = double.NaN;
            _weight       = 1.0;
            _volume       = long.MinValue;
            _openInterest = long.MinValue;
        }
    }

    /// <summary>
    /// Only the date part is stored, so the getter returns midnight of the given day with the same
    /// Kind.
    /// </summary>
    public DateTime? TradeDate
    {
        get => _tradeDate != -1 ? DateTime.FromBinary(_tradeDate) : null;
        set => _tradeDate = value?.Date.ToBinary() ?? -1;
    }

    public double? Open
    {
        get => !double.IsNaN(_open) ? _open : null;
        set => _open = value ?? double.NaN;
    }

    public double? High
    {
        get => !double.IsNaN(_high) ? _high : null;
        set => _high = value ?? double.NaN;
    }

    public double? Low
    {
        get => !double.IsNaN(_low) ? _low : null;
        set => _low = value ?? double.NaN;
    }

    public double? Close
    {
        get => !double.IsNaN(_close) ? _close : null;
        set => _close = value ?? double.NaN;
    }

    /// <summary>
    /// The public getter returns the stored weight. It can be set only through the interface
    /// property, where null maps to 1.
    /// </summary>
    public double Weight
    {
        get => _weight;
    }

    double? IStandardDailyBar.Weight
    {
        get => _weight;
        set => _weight = value ?? 1.0;
    }

    public long? Volume
    {
        get => _volume != long.MinValue ? _volume : null;
        set => _volume = value ?? long.MinValue;
    }

    public long? OpenInterest
    {
        get => _openInterest != long.MinValue ? _openInterest : null;
        set => _openInterest = value ?? long.MinValue;
    }

#endregion

#region Overridden Methods

    public override string ToString() => DebuggingHelper.ToStructuralString(this, ", ");

#endregion
}
