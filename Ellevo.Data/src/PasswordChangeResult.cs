namespace Ellevo.Data
{
    /// <summary>
    /// Outcome of a password change: Result is true once the password is changed.
    /// </summary>
    public interface PasswordChangeResult : SynchronizedResult<bool?>
    {
    }
}
