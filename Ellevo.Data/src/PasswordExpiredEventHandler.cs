/*
 * Handler given the change-password facet and a message when a password expires.
 */
namespace Ellevo.Data
{
    public delegate void PasswordExpiredEventHandler(ChangePasswordFacet changePasswordFacet, string message);
}
