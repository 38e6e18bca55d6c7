using QuadeRex.Collections;

namespace Ellevo.Data
{
  public interface UserDefinedFormulaInfo : MarketSymbol, UserDefinedFormulaItem, WithNamespace, WithParentId
  {
    QuadeRex.Suid? Id { get; }
    string Definition { get; } // data of udf script
    int? SyntaxVersion { get; }
    // Note: This is strictly local for current user - not cross user namespace (yet)
    string FolderPath { get; }
    System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, string>> Attributes { get; }
    bool TryGetAttributeValue(string attribute, out string value);
    QuadeRex.Suid? OriginalParentId { get; }
  }
}
