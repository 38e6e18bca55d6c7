namespace Ellevo.Data
{
  public enum UserDefinedFormulaVisibility
  {
    Public,
    Private,
    Company
  }
}
