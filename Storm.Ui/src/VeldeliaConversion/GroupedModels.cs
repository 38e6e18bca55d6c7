namespace Storm.Ui.VeldeliaConversion;

using System.Collections.Generic;
using QuadeRex.Functional;
using Storm.Layout;

/// <summary>
///     Represents a group of models associated with a specific cell pointer and <see cref="QuotesDirection" />, which
///     represents the layout direction of the block of quotes.
/// </summary>
public record GroupedModels(
    CellPointer Range,
    IReadOnlyList<GdmModelData> Models,
    QuotesDirection QuotesDirection);
