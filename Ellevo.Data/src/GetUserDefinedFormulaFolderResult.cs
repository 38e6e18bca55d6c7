using System.Collections.Generic;

namespace Ellevo.Data
{
    /// <summary>
    /// User defined formula folders found by a query.
    /// </summary>
    public interface GetUserDefinedFormulaFolderResult : SynchronizedResult<IEnumerable<UserDefinedFormulaFolderInfo>>
    {
    }
}
