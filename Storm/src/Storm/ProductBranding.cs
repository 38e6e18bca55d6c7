namespace Storm
{
    /// <summary>
    /// Central place for name and version of the current product project. Helps users and developers.
    /// </summary>
    internal static class ProductBranding
    {
        /// <summary>
        /// Same as template-ization can use this as a seek-and-replace product name. 
        /// Do not use this when constructing absolute path names which should include the company name as well, or helper names.
        /// </summary>
        public const string ProductName = "ExcelTools";

        /// <summary>
        /// Shortened version of <see cref="ProductName"/>.
        /// Follow the same convention as the installer when deciding on this name to avoid disagreements about what it stands for.
        /// </summary>
        public const string ProductNameAbbreviation = "ET";

        /// <summary>
        /// This should include brand names and trademarks as appropriate. 
        /// </summary>
        public const string FullProductName = "TorriRix ExcelTools";

        /// <summary>
        /// Human-readable product name and version to (for instance) help with identification in application logs.
        /// Note that this is not "UserAgent" compliant as the version will be plain numeric.
        /// See https://github.com/dotnet/runtime/tree/main/src/libraries/System.Net.Http.WinHttpHandler#user-agent
        /// </summary>
        private const string __userAgentPrefix = ProductName;
        public static string GetUserAgent(string productVersion)
        {
            var version = productVersion?.Trim();
            if (string.IsNullOrEmpty(version))
            {
                return __userAgentPrefix;
            }
            return __userAgentPrefix + "/" + version;
        }
    }
}
