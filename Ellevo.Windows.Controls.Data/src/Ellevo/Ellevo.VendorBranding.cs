using System.Diagnostics.CodeAnalysis;
using System.Dynamic;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Windows.Controls;
using System.Windows.Markup;
using Microsoft.CSharp.RuntimeBinder;

namespace Ellevo
{
	/// <summary>
	/// Being internal, these constants are visible only inside this assembly, and as const fields
	/// their values are copied into each use at compile time, so changing one needs a rebuild of
	/// every user.
	/// </summary>
	internal static class VendorBranding
	{
		public const string CompanyName = "Ixdevia";

		public const string SubsidiaryName = "Ixdevia Trading & Risk";

		public const string SubsidiaryAbbreviation = "VTR";

		public const string ProductFamily = "TorriRix";

		public const string ProductFamilyAbbreviation = "MV";

		public const string CopyrightCompany = "Ixdevia";

		public const string Copyright = "©2025 Ixdevia";

		public const string DataHubName = "Data Hub";

		public const string DataHubManagerName = "Data Hub Manager";

		/// <summary>
		/// This const is null, so code that builds text or lookups from it must handle a null
		/// value.
		/// </summary>
		public const string DataHubManagerBrandingId = null;

		/// <summary>
		/// UserDataFolder and RegistryRootKey share one value, so files and registry settings sit
		/// under the same name.
		/// </summary>
		public const string UserDataFolder = "BraveTia";

		public const string RegistryRootKey = "BraveTia";

		public const string SupportEmail = "support@vendor.example";

		public const string SubsidiarySupportEmail = "support@product.example";

		public const string SalesEmail = "sales@vendor.example";

		public const string SupportUrl = "https://www.product.example/support-center/";

		public const string ContactUrl = "https://www.vendor.example/contact-us/";

		public const string SubsidiaryContactUrl = "https://www.product.example/about-us/contact-us/";

		public const string DataGuideUrl = "https://www.product.example/data-guide/";

		public const string SearchGuideUrl = "https://www.product.example/search-guide/";

		public const string MarketScriptHelpUrl = "https://university.product.example/mscript/about-marketscript/";

		public const string SolutionsGalleryUrl = "https://www.product.example/market-data/solutions/";

		public const string UserFeedbackFormUrl = "https://www.product.example/feedback/";
	}
}
