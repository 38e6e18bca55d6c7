namespace Ellevo.Data.TorriRix;

internal abstract partial class DynamicForwardCurveTimeSeriesBase
{
    // The field of the curve that holds each contract's symbol (the price symbol), if the field set has it.
    private static Field<string>? FindSymbolField(FieldsCollection fields)
    {
        var index = 0;
        foreach (var spec in fields.Specs)
        {
            if (string.Equals(spec.Key, DefaultFieldSpecs.PriceSymbol.Key, System.StringComparison.OrdinalIgnoreCase))
                return fields.Fields[index] as Field<string>;
            index++;
        }
        return null;
    }
}
