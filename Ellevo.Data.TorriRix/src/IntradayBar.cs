using System;
using QuadeRex.Diagnostics;

namespace Ellevo.Data.TorriRix;

/// <summary>
/// Intraday Bar data.
/// </summary>
internal struct IntradayBar
{
    /// <summary>
    /// Trade Date.
    /// </summary>
    public DateTime? TradeDate { get; set; }

    /// <summary>
    /// Gets or sets the open.
    /// </summary>
    public double? Open { get; set; }

    /// <summary>
    /// Gets or sets the high.
    /// </summary>
    public double? High { get; set; }

    /// <summary>
    /// Gets or sets the low.
    /// </summary>
    public double? Low { get; set; }

    /// <summary>
    /// Gets or sets the close.
    /// </summary>
    public double? Close { get; set; }

    /// <summary>
    /// Gets or sets the volume.
    /// </summary>
    public long? Volume { get; set; }

    /// <inheritdoc/>
    public override string ToString()
    {
        return DebuggingHelper.ToStructuralString(this, ", ");
    }
}
