/*
 * Single flag telling whether the user is permissioned for an item.
 */
namespace Ellevo.Data
{
  public interface UserPermissioning
  {
    bool IsUserPermissioned { get; }
  }
}
