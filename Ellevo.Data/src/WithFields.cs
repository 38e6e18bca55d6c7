namespace Ellevo.Data
{
  public interface WithFields
  {
    // These fields originally come from DSP layer MetaData, but can be overloaded by 
    // concrete instance of IDataMetaDataScope, as well.
    // This set tells what fields has this data provider available at all. Concrete MetaData
    // can declare what fields are actually available for the specific symbol, through 
    // its AvailableFields list.
    System.Collections.Generic.IEnumerable<Ellevo.Data.Field> AvailableFields { get; }

    // This field is available when dealing with IDataMetaDataScope
    // only and refers to a default available field. If no such field
    // exists this is reflected by AvailableFields being an empty list.
    // AvailableFields.Any() == true
    // AvailableFields.First() == DefaultField
    Ellevo.Data.Field DefaultField { get; }
  }
}
