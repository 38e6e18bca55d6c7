/*
 * Pairs a namespace with a description, both fixed at construction.
 */
namespace Ellevo.Data
{
  public class UserDataSource
  {
    public string Namespace { get; }
    public string Description { get; }

    /// <summary>
    /// Stores both arguments unchecked, so either property may be null.
    /// </summary>
    public UserDataSource(string ns, string description)
    {
      Namespace = ns;
      Description = description;
    }
  }
}
