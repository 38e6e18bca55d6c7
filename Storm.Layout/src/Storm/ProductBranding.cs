using QuadeRex;

#nullable enable

namespace Storm
{
    /// <summary>
    /// Gathers and manages the branding assignments for the product and associated services.
    /// </summary>
    internal static class ProductBranding
    {
        /// <summary>
        /// The product name.
        /// </summary>
        /// <remarks>
        /// Avoid usage of the deprecated "for Excel" below as this is the name to be used elsewhere.
        /// </remarks>
        public const string ProductName = "ExcelTools";
        /// <summary>
        /// The product name abbreviation.
        /// </summary>
        /// <remarks>
        /// Avoid usage of the deprecated "for Excel" below as this is the name to be used elsewhere.
        /// </remarks>
        public const string ProductNameAbbreviation = "ET";
        /// <summary>
        /// The full product name.
        /// </summary>
        public const string FullProductName = $"TorriRix ExcelTools";

        /// <summary>
        /// The backing value for the User-Agent name.
        /// </summary>
        private const string __userAgentPrefix = ProductName;

        /// <summary>
        /// Gets the User-Agent value for the specified product version.
        /// </summary>
        /// <param name="productVersion">The product version.</param>
        /// <returns>The user agent as used in header values, e.g. "ExcelTools/6.6.8.2534"</returns>
        public static string GetUserAgent(string? productVersion)
        {
            var version = productVersion?.Trim();
            if (string.IsNullOrEmpty(version))
                return __userAgentPrefix;   //  Just "ExcelTools"

            return $"{__userAgentPrefix}/{version}";
        }
    }
}
