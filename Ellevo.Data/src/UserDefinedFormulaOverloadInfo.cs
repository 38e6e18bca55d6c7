namespace Ellevo.Data
{
  // Use this if you are able to check/confirm if the formula is overloading or not.
  public interface UserDefinedFormulaOverloadInfo
  {
    bool? IsOverloaded { get; }
  }
}
