namespace Ellevo.Data
{
    /// <summary>
    /// Encapsulates credentials service (context) string value.
    /// </summary>
    public static class CredentialsService
    {
        #region Constants

        /// <summary>
        /// Name of default service (aka context) for credentials.
        /// </summary>
        public const string DefaultName = "BraveTia";

        #endregion
    }
}
