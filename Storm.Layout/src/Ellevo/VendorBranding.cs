namespace Ellevo
{
    internal static class VendorBranding
    {
        public const string CompanyName = "Contoso";

        public const string SubsidiaryName = "Contoso Commodities";
        public const string SubsidiaryAbbreviation = "CC";
        public const string ProductFamily = "Tradeboard";
        public const string ProductFamilyAbbreviation = "TB";

        public const string CopyrightCompany = "Contoso";

        public const string Copyright = "©2019 Contoso";

        /// <summary>
        /// Names the per-user data folder; the registry root key below reuses this same value.
        /// </summary>
        public const string UserDataFolder = "BraveTia";

        /// <summary>
        /// Defined from UserDataFolder rather than as its own literal, so changing the folder name
        /// also changes the registry root key.
        /// </summary>
        public const string RegistryRootKey = UserDataFolder;

        public const string SupportEmail = "support@contoso.example";

        public const string SubsidiarySupportEmail = "support@tradeboard.example";

        public const string SalesEmail = "sales@contoso.example";

        public const string SupportUrl = "https://www.tradeboard.example/support-center/";

        public const string ContactUrl = "https://www.contoso.example/contact-us/";

        public const string SubsidiaryContactUrl = "https://www.tradeboard.example/about-us/contact-us/";

        public const string DataGuideUrl = "https://www.tradeboard.example/tradeboard/data-guide/index.html";

        public const string MarketScriptHelpUrl = "https://university.tradeboard.example/mscript/about-marketscript/";

        public const string SolutionsGalleryUrl = "https://www.tradeboard.example/market-data/solutions/";

        public const string UserFeedbackFormUrl = "https://www.tradeboard.example/feedback/";
    }
}
