/*
 * Holds three saveable settings for a forward-curve conversion: the number of result leafs, the
 * number of rows, and whether dates are displayed.
 */
using Storm.Layout;

namespace Storm.Ui.VeldeliaConversion;

public class ConversionForwardCurveConfig
{
    [Saveable(SaveType.SP)]
    public int NumberOfResultLeafs;

    [Saveable(SaveType.SP)]
    public int NumberOfRows;

    [Saveable(SaveType.SP)]
    public bool DisplayDates;

    public ConversionForwardCurveConfig()
    {
    }
}
