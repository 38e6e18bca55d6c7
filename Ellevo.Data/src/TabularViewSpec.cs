using QuadeRex.Collections;

namespace Ellevo.Data
{
  // Specifies tabular view spec with the specified column spec type
  public interface TabularViewSpec<ColumnSpecType> where ColumnSpecType : TabularViewColumnSpec
  {
    string Name { get; }
    FieldSetId Id { get; }
    QuadeRex.Collections.ReadOnlyArray<ColumnSpecType> Columns { get; }
  }
}
