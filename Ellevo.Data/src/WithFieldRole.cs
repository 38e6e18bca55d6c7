/*
 * Gives a field's role and the name of its role group.
 */
namespace Ellevo.Data
{
  public interface WithFieldRole
  {
    Ellevo.Data.FieldRole Role { get; }
    string RoleGroup { get; }
  }
}
