/*
 * Makes a PasswordChangeResult awaitable by wrapping it in an awaiter whose result is a nullable
 * bool.
 */
#nullable enable

namespace Ellevo.Data;

public static class ChangePasswordFacetHelper
{
    #region Public methods: GetAwaiter()

    public static SynchronizedResultHelpers.SynchronizedResultAwaiter<bool?> GetAwaiter(this PasswordChangeResult operation) => new(operation);

    #endregion
}
