namespace Ellevo
{
    /// <summary>
    /// Various constants for vendor branding. Do not edit, this file is auto-generated.
    /// </summary>
    internal static class VendorBranding
    {
        /// <summary>
        /// Partner company
        /// </summary>
        public const string CompanyName = @"Ixdevia";

        /// <summary>
        /// Brand
        /// </summary>
        public const string SubsidiaryName = @"Ixdevia Trading & Risk";

        /// <summary>
        /// Abbreviation, upper case limited to 3 characters
        /// </summary>
        public const string SubsidiaryAbbreviation = @"VTR";

        /// <summary>
        /// Product brand, e.g TorriRix or TorriRix Enterprise Edition
        /// </summary>
        public const string ProductFamily = @"TorriRix";

        /// <summary>
        /// Abbreviation for product brand, e.g MV or MVEE
        /// </summary>
        public const string ProductFamilyAbbreviation = @"MV";

        /// <summary>
        /// Name of the company that will appear in the copyright
        /// </summary>
        public const string CopyrightCompany = @"Ixdevia";

        /// <summary>
        /// Copyright banner
        /// </summary>
        public const string Copyright = @"©2025 Ixdevia";

        /// <summary>
        /// Data Hub name, e.g CommoditiesHub
        /// </summary>
        public const string DataHubName = @"Data Hub";

        /// <summary>
        /// Data Hub Manager name, e.g VaultManager
        /// </summary>
        public const string DataHubManagerName = @"Data Hub Manager";

        /// <summary>
        /// Data Hub Manager branding setting for the vendor where multiple vendors share the same Data Hub manager, or null if not required
        /// </summary>
        public const string DataHubManagerBrandingId = null;

        /// <summary>
        /// Name of the Vendor&apos;s user data folder, relative to %APPDATA%
        /// </summary>
        public const string UserDataFolder = @"BraveTia";

        /// <summary>
        /// Name of the Vendor&apos;s registry folder under HKEY_CURRENT_USER\Software
        /// </summary>
        public const string RegistryRootKey = @"BraveTia";

        /// <summary>
        /// Support email
        /// </summary>
        public const string SupportEmail = @"cds.support@legacy.example";

        /// <summary>
        /// Subsidiary Support email
        /// </summary>
        public const string SubsidiarySupportEmail = @"support@vendor.example";

        /// <summary>
        /// Sales Email
        /// </summary>
        public const string SalesEmail = @"trading&risksales@company.example";

        /// <summary>
        /// Subsidiary support website
        /// </summary>
        public const string SupportUrl = @"https://www.vendor.example/support-center/";

        /// <summary>
        /// Support website
        /// </summary>
        public const string ContactUrl = @"https://www.company.example/contact-us/";

        /// <summary>
        /// Subsidiary contact website
        /// </summary>
        public const string SubsidiaryContactUrl = @"https://www.vendor.example/about-us/contact-us/";

        /// <summary>
        /// Subsidiary data guide website
        /// </summary>
        public const string DataGuideUrl = @"https://www.vendor.example/product/data-guide/";

        /// <summary>
        /// Subsidiary searching guide website
        /// </summary>
        public const string SearchGuideUrl = @"https://www.vendor.example/product/search-guide/";

        /// <summary>
        /// Subsidiary MarketScript help site
        /// </summary>
        public const string MarketScriptHelpUrl = @"https://university.vendor.example/mscript/about-marketscript/";

        /// <summary>
        /// Subsidiary SolutionsGallery url
        /// </summary>
        public const string SolutionsGalleryUrl = @"https://www.vendor.example/market-data/solutions/";

        /// <summary>
        /// Subsidiary UserFeedbackForm url
        /// </summary>
        public const string UserFeedbackFormUrl = @"https://www.vendor.example/feedback/";
    }
}
