using System.Collections.Generic;

namespace Ellevo.Data
{
    /// <summary>
    /// User defined formulas found by a query.
    /// </summary>
    public interface GetUserDefinedFormulaResult : SynchronizedResult<IEnumerable<UserDefinedFormulaInfo>>
    {
    }
}
