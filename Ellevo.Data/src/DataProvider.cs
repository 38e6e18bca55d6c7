/*
 * Names a data provider, with an optional set of exchanges. The name goes through a null check,
 * while a null exchange set is kept as null.
 */
using System.Collections.Generic;
using QuadeRex.Diagnostics;

namespace Ellevo.Data;

public class DataProvider
{
    public DataProvider(
        string               name,
        HashSet<string>?     exchanges)
    {
        ExceptionHelpers.ThrowIfNull(name, nameof(name));

        Name      = name!;
        Exchanges = exchanges;
    }

    public string Name { get; }

    public HashSet<string>? Exchanges { get; }
}
