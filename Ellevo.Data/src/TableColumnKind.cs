namespace Ellevo.Data
{
  // Data - usually contains a DateTime column and one or more data columns
  // Metadata - usually contains a key column and one or more metadata columns
  public enum TableColumnKind
  {
    Data,
    Metadata,
    // Names callers give to the members above, and members of their own.
    Regular = Data
  }
}
