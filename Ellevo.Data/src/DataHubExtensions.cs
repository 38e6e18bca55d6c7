/*
 * Groups symbol types that can stand in for each other: IR, FX and FXF form one group, and F and
 * SP form another. Any other type is compatible only with itself. The result always includes the
 * input type.
 */
using System.Collections.Generic;

namespace Ellevo.Data;

public static class DataHubExtensions
{
    public static IEnumerable<CdhSymbolType> GetCompatibleSymbolTypes(this CdhSymbolType symbolType)
    {
        switch (symbolType)
        {
        case CdhSymbolType.IR:
        case CdhSymbolType.FX:
        case CdhSymbolType.FXF:
            yield return CdhSymbolType.IR;
            yield return CdhSymbolType.FX;
            yield return CdhSymbolType.FXF;
            break;

        case CdhSymbolType.F:
        case CdhSymbolType.SP:
            yield return CdhSymbolType.F;
            yield return CdhSymbolType.SP;
            break;

        default:
            yield return symbolType;
            break;
        }
    }
}
