/*
 * Describes one column of a tabular view: its field, name, description, optional ordinal,
 * attributes and derivation.
 */
using QuadeRex.Collections;

namespace Ellevo.Data
{
  public interface TabularViewColumnSpec
  {
    Field Field { get; }
    string Name { get; }
    string Description { get; }
    int? Ordinal { get; }
    ColumnAttributeCollection Attributes { get; }
    TabularViewDerivation Derivation { get; }
  }
}
