using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using System;
using QuadeRex;
using QuadeRex.Collections;

namespace Ellevo.Data
{
  public interface UserDefinedSymbolsFacet : MarketConnection
  {
    // Returns all UDFs
    Ellevo.Data.LiveList<Ellevo.Data.UserDefinedFormulaSymbolTreeLeaf> UserDefinedSymbols { get; }
    Ellevo.Data.UserDefinedFormulaOperationResult<bool?> Validate(UserDefinedFormulaSymbolTreeLeaf symbol);
    /// <summary>
    /// Get the specified number of days back of daily bar data for the specified UDF/symbol name.
    /// DayBack is inclusive of today, and daysBack is also the maximum number of records returned.
    /// So a 1 day back will return just today's bar, 
    /// a 2 day back request will return (at most) 2 records, starting with yesterday's bar and finishing with today's.
    /// </summary>
    /// <param name="udf">The UDF/symbol name.</param>
    /// <param name="daysBack">The days back.</param>
    /// <returns>A Task representing a List of DailyBar.</returns>
    Task<List<DailyBar>> GetDailyData(string udf, int daysBack);
    /// <summary>
    /// Gets the daily bar data for the specified time range (yyyy-M-d) - this range is inclusive
    /// </summary>
    /// <param name="udf">The UDF/symbol name.</param>
    /// <param name="from">The starting udfFromDate (DateTime).</param>
    /// <param name="to">The ending udfToDate (DateTime).</param>
    /// <returns>A Task representing a List of DailyBar.</returns>
    Task<List<DailyBar>> GetDailyData(string udf, DateTime @from, DateTime to);
    Ellevo.Data.UserDefinedFormulaSymbolTreeBranch UserDefinedSymbolsTreeRoot { get; }
    Ellevo.Data.SymbolTreeBranch UserDefinedSymbolsSubtreeRoot { get; }
    Ellevo.Data.SymbolTreeBranch UserDefinedCurveSubtreeRoot { get; }
    Ellevo.Data.SynchronizedResult<System.Collections.Generic.IEnumerable<Ellevo.Data.UserDefinedFormulaInfo>> GetFormula(string formulaName, string marketScriptNamespace = null, bool includeNameSpace = true);
    Ellevo.Data.GetUserDefinedFormulaRevisionsResult GetFormulaRevisions(string formulaName);
    Ellevo.Data.GetUserDefinedFormulaResult FindFormulas(string searchPattern, bool includeNamespace = true);
    Ellevo.Data.GetUserDefinedFormulaResult GetFormulas(QuadeRex.Suid? parentFolderId);
    Ellevo.Data.SynchronizedResult<System.Collections.Generic.IEnumerable<Ellevo.Data.UserDefinedFormulaInfo>> GetAllCurveFormulas();
    Ellevo.Data.GetUserDefinedFormulaFolderResult GetFolder(QuadeRex.Suid? folderId);
    Ellevo.Data.GetUserDefinedFormulaFolderResult GetFolders(QuadeRex.Suid? parentFolderId);
    Ellevo.Data.UserDefinedFormulaOperationResult<bool?> CreateFormula(UserDefinedFormulaInfo formulaDefinition, QuadeRex.Suid? parentFolderId, bool overloadPublic);
    Ellevo.Data.UserDefinedFormulaOperationResult<bool?> ModifyFormula(UserDefinedFormulaInfo formulaDefinition, QuadeRex.Suid? scriptId, QuadeRex.Suid? parentFolderId, bool isDirectRootChild);
    Ellevo.Data.UserDefinedFormulaOperationResult<bool?> RenameFormula(string formulaName, string newFormulaName, Ellevo.Data.UserDefinedFormulaVisibility visibility, QuadeRex.Suid? scriptId);
    Ellevo.Data.UserDefinedFormulaOperationResult<bool?> MoveFormula(string formulaName, QuadeRex.Suid? newParentFolderId, Ellevo.Data.UserDefinedFormulaVisibility visibility, QuadeRex.Suid? scriptId);
    Ellevo.Data.UserDefinedFormulaOperationResult<bool?> DeleteFormula(string formulaName, Ellevo.Data.UserDefinedFormulaVisibility visibility, QuadeRex.Suid? scriptId);
    Ellevo.Data.UserDefinedFormulaOperationResult<QuadeRex.Suid?> CreateFolder(string folderName, string description, QuadeRex.Suid? parentFolderId, Ellevo.Data.UserDefinedFormulaVisibility visibility);
    Ellevo.Data.UserDefinedFormulaOperationResult<QuadeRex.Suid?> ModifyFolder(QuadeRex.Suid folderId, string newFolderName, string newDescription);
    Ellevo.Data.UserDefinedFormulaOperationResult<bool?> RenameFolder(QuadeRex.Suid folderId, string newFolderName);
    Ellevo.Data.UserDefinedFormulaOperationResult<bool?> MoveFolder(QuadeRex.Suid folderId, QuadeRex.Suid? newParentFolderId);
    Ellevo.Data.UserDefinedFormulaOperationResult<bool?> DeleteFolder(QuadeRex.Suid folderId, bool deleteAll);
  }
}
