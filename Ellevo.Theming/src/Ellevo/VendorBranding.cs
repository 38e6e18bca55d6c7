using Ellevo;


namespace Ellevo
{
	/// <summary>
	/// Branding strings used in dialogs, installers, paths, the registry and links. UserDataFolder
	/// and RegistryRootKey name on-disk and registry locations, so changing them separates existing
	/// installs from their saved data.
	/// </summary>
	internal static class VendorBranding
	{
		/// <summary>
		/// Company Name (for About Box, Installers, Dialogs, etc).
		/// </summary>
		public const string CompanyName = "Ixdevia";

		/// <summary>
		/// Company subsidiary Name (for About Box, Installers, Dialogs, etc).
		/// </summary>
		public const string SubsidiaryName = "Ixdevia Trading & Risk";

		/// <summary>
		/// <see cref="SubsidiaryName"/> abbreviation for use in product names, file names, etc.
		/// </summary>
		public const string SubsidiaryAbbreviation = "RENLEVIK";

		/// <summary>
		/// <see cref="CompanyName"/> product family or suite we create and sell.
		/// </summary>
		public const string ProductFamily = "TorriRix";

		/// <summary>
		/// Abbreviation of <see cref="ProductFamily"/> for use in product names, file names, etc.
		/// </summary>
		public const string ProductFamilyAbbreviation = "MV";

		/// <summary>
		/// Company name that holds copyright (usually <see cref="ProductFamily"/> or <see cref="CompanyName"/>.
		/// </summary>
		public const string CopyrightCompany = "Ixdevia";

		/// <summary>
		/// Application copyright (for About Box, Installers, Dialogs, etc).
		/// </summary>
		public const string Copyright = "©2020 Ixdevia";

		/// <summary>
		/// Client application official name (readable text, for main app window title, etc).
		/// </summary>
		public const string DataHubName = "Data Hub";

		/// <summary>
		/// Process Manager application official name (readable text, for main app window title, etc).
		/// </summary>
		public const string DataHubManagerName = "Data Hub Manager";

		/// <summary>
		/// Process Manager application branding ID.
		/// Optional (uses <see cref="DataHubManagerName"/> if not specified).
		/// </summary>
		public const string DataHubManagerBrandingId = null;

		/// <summary>
		/// User accessible products data folder name.
		/// </summary>
		public const string UserDataFolder = "BraveTia";

		/// <summary>
		/// Registry root key name.
		/// </summary>
		public const string RegistryRootKey = "BraveTia";

		/// <summary>
		/// Application support e-mail (for Error Reports which are not sent automatically).
		/// </summary>
		public const string SupportEmail = "cds.support@brabedex.example";

		/// <summary>
		/// Subsidiary's parent-brand (TorriRix) support e-mail (for "Support" links in configuration).
		/// </summary>
		public const string SubsidiarySupportEmail = "support@torririx.example";

		/// <summary>
		/// TorriRix team sales e-mail.
		/// </summary>
		public const string SalesEmail = "trading&risksales@ixdevia.example";

		/// <summary>
		/// TorriRix support URL address.
		/// </summary>
		public const string SupportUrl = "https://www.torririx.example/support-center/";

		/// <summary>
		/// TorriRix contact URL address.
		/// </summary>
		public const string ContactUrl = "https://www.ixdevia.example/contact-us/";

		/// <summary>
		/// TorriRix subsidiary contact URL address.
		/// </summary>
		public const string SubsidiaryContactUrl = "https://www.torririx.example/about-us/contact-us/";

		/// <summary>
		/// TorriRix data guide available at the TorriRix website.
		/// </summary>
		public const string DataGuideUrl = "https://www.torririx.example/torririx/data-guide/index.html";

		/// <summary>
		/// TorriRix MarketScript User Reference URL address.
		/// </summary>
		public const string MarketScriptHelpUrl = "https://university.torririx.example/mscript/about-marketscript/";

		/// <summary>
		/// TorriRix solutions available for use in the Data Hub.
		/// </summary>
		public const string SolutionsGalleryUrl = "https://www.torririx.example/market-data/solutions/";

		/// <summary>
		/// TorriRix user-feedback microsurvey available from the Data Hub.
		/// </summary>
		public const string UserFeedbackFormUrl = "https://www.torririx.example/feedback/";
	}
}
