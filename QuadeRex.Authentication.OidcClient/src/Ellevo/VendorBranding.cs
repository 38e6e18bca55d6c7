namespace Ellevo
{
    #region Vendors

    internal static class VendorBranding
    {
        // This values do not require serialization across modules (unlike, say, registry paths)

        public const string CompanyName = "Ixdevia";
        public const string SubsidiaryName = "Ixdevia Trading & Risk";
        public const string SubsidiaryAbbreviation = "ETR";
        public const string ProductFamily = "TorriRix";
        public const string ProductFamilyAbbreviation = "MV";

        /// <summary>
        /// Defined from CompanyName, so it stays equal to it when this assembly is rebuilt.
        /// </summary>
        public const string CopyrightCompany = CompanyName;
        public const string Copyright = "©2025 Ixdevia";

        public const string DataHubName = "Data Hub";
        public const string DataHubManagerName = "Data Hub Manager";
        /// <summary>
        /// A const string may be null, so code reading this value must handle null instead of
        /// assuming a name is present.
        /// </summary>
        public const string DataHubManagerBrandingId = null; // to be used for legacy vendor brandings

        /// <summary>
        /// RegistryRootKey below holds the same text but is a separate constant, so changing one
        /// does not change the other.
        /// </summary>
        public const string UserDataFolder = "BraveTia"; // Local AppData product folder for this application
        public const string RegistryRootKey = "BraveTia";

        public const string SupportEmail = "cds.support@legacyvendor.example";
        public const string SubsidiarySupportEmail = "support@product.example";
        public const string SalesEmail = "trading&risksales@vendor.example";
        public const string SupportUrl = "https://www.product.example/support-center/";
        public const string ContactUrl = "https://www.vendor.example/contact-us/";
        public const string SubsidiaryContactUrl = "https://www.product.example/about-us/contact-us/";
        public const string DataGuideUrl = "https://www.product.example/product/data-guide/";
        public const string SearchGuideUrl = "https://www.product.example/product/search-guide/";
        public const string MarketScriptHelpUrl = "https://university.product.example/mscript/about-marketscript/";
        public const string SolutionsGalleryUrl = "https://www.product.example/market-data/solutions/";
        public const string UserFeedbackFormUrl = "https://www.product.example/feedback/";
    }
    #endregion
}
