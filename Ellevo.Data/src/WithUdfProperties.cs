namespace Ellevo.Data
{
  public interface WithUdfProperties
  {
    // This is not a read from one of attributes of WithAttributes type,
    // because a combination of them can expand into the overall decision
    // on CanCreateFormula.
    //
    // That's the reason the name of the property is so much specific.
    bool CanCreateFormula { get; }
    bool CanCreateFolder { get; }
    Ellevo.Data.UserDefinedFormulaVisibility? Visibility { get; }
  }
}
