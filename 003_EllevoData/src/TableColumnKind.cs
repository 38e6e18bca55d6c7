namespace Ellevo.Data
{
  // Data - usually contains a DateTime column and one or more data columns
  // Metadata - usually contains a key column and one or more metadata columns
  public enum TableColumnKind
  {
    Data,
    Metadata
  }
}
