namespace Ellevo.Data
{
  public enum UserDefinedFormulaVisibility
  {
    Public,
    PublicFolder = Public,
    Global = Public,
    Private,
    User = Private,
    Local = Private,
    Hidden = Private,
    Company,
    CompanyFolder = Company,
    // Names callers give to the members above, and members of their own.
    Builtin,
    All
  }
}
