/*
 * Pairs a frequency with a fill type. ToString joins their display names with a space, fill type
 * first. Both values are fixed at construction.
 */
using QuadeRex.Reflection;

namespace Ellevo.Data;

public class DataFilling
{
    public DataFilling(DataFillingFrequency frequency, DataFillingFillType fillType)
    {
        Frequency = frequency;
        FillType  = fillType;
    }

    public DataFillingFrequency Frequency { get; private set; }

    public DataFillingFillType FillType { get; private set; }

    public override string ToString() => $"{FillType.ToDisplayName()} {Frequency.ToDisplayName()}";
}
