namespace Ellevo.Data
{
  // Provides unique identifier to the set of data fields
  public interface WithFieldSetId
  {
    Ellevo.Data.FieldSetId Id { get; }
  }
}
