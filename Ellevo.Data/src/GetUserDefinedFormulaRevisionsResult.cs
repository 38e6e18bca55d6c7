using System.Collections.Generic;

namespace Ellevo.Data
{
    /// <summary>
    /// Revisions of a user defined formula.
    /// </summary>
    public interface GetUserDefinedFormulaRevisionsResult : SynchronizedResult<IEnumerable<UserDefinedFormulaRevision>>
    {
    }
}
