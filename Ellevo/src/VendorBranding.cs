namespace Ellevo
{
    internal static class VendorBranding
    {
        #region Company information
        public const string CompanyName = @"Northwind";
        public const string SubsidiaryName = @"Northwind Energy Desk";
        public const string SubsidiaryAbbreviation = @"NED";
        public const string ProductFamily = @"PriceScope";
        public const string ProductFamilyAbbreviation = @"PS";
        /// <summary>
        /// Holds the same value as CompanyName, but the two are separate constants and can differ.
        /// </summary>
        public const string CopyrightCompany = @"Northwind";
        public const string Copyright = @"©2023 Northwind";
        #endregion

        #region Data products

        public const string DataHubName = @"Data Hub";
        public const string DataHubManagerName = @"Data Hub Manager";
        /// <summary>
        /// Declared as a null string constant, so code that reads it has to allow for a missing
        /// value.
        /// </summary>
        public const string DataHubManagerBrandingId = null;
        #endregion

        #region User profile and registry key
        /// <remarks>The user data folder also represents a concise common name for the product.</remarks>
        public const string UserDataFolder = @"BraveTia";
        /// <summary>
        /// Same value as UserDataFolder, so the registry root key and the user data folder share
        /// one name.
        /// </summary>
        public const string RegistryRootKey = @"BraveTia";
        #endregion

        #region Contact Details
        /// <summary>
        /// Contact and help values are constants, so a change takes effect only once the code that
        /// uses them is rebuilt.
        /// </summary>
        public const string SupportEmail = @"cds.support@oldparent.example";
        public const string SubsidiarySupportEmail = @"support@pricescope.example";
        public const string SalesEmail = @"sales@northwind.example";
        public const string SupportUrl = @"https://www.pricescope.example/support-center/";
        public const string ContactUrl = @"https://www.northwind.example/contact-us/";
        public const string SubsidiaryContactUrl = @"https://www.pricescope.example/about-us/contact-us/";
        #endregion

        #region Help and References
        public const string DataGuideUrl = @"https://www.pricescope.example/pricescope/data-guide/";
        public const string SearchGuideUrl = @"https://www.pricescope.example/pricescope/search-guide/";
        public const string MarketScriptHelpUrl = @"https://university.pricescope.example/mscript/about-marketscript/";
        public const string SolutionsGalleryUrl = @"https://www.pricescope.example/market-data/solutions/";
        #endregion

        #region UI
        public const string UserFeedbackFormUrl = @"https://www.pricescope.example/feedback/";
        #endregion
    }
}
