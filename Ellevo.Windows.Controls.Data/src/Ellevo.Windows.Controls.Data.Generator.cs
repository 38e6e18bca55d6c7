using System.ComponentModel;
using System.Dynamic;
using System.Net.Http;
using System.Net.WebSockets;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using System.Windows.Annotations;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Text;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.Windows.Media.Converters;
using System.Windows.Markup;
using System.Windows.Threading;
using System.Xml.Serialization;
using IdentityModel.OidcClient;
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.IdentityModel.Tokens;
using Microsoft.Toolkit.Wpf.UI.Controls;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Ellevo;
using QuadeRex;
using QuadeRex.Authentication;
using QuadeRex.Authentication.OidcClient;
using QuadeRex.Functional;
using Ellevo.Data;
using Ellevo.Data.TorriRix;
using Ellevo.Theming;
using Ellevo.Windows.Controls;
using Ellevo.Windows.Controls.Data.Properties;

namespace Ellevo.Windows.Controls.Data
{
	public enum ActionImportance
	{
		Cardinal,
		Normal,
		Local,
		Transient,
		Update,
		High
	}

	public enum BindableQuoteFieldFamily
	{
		General,
		OptionAnalytics
	}

	public enum CellChangeColoringMode
	{
		None,
		Text,
		Background
	}

	public enum ColoringMode
	{
		Normal,
		Alternate,
		UpTick,
		DownTick
	}

	public interface IBindableQuoteSharedSettings : ISuppressableAnalyticsSettings, IOptionAnalyticsSettings, IOptionAnalyticsParameters, INotifyPropertyChanged
	{
		HeatMapMode HeatMapMode { get; set; }

		CellChangeColoringMode CellChangeColoringMode { get; set; }

		TimeDisplay TimeDisplay { get; set; }

		PriceFormatType PriceFormatType { get; set; }

		string PriceFormatOverride { get; set; }

		string FormulaPriceFormatOverride { get; set; }

		string DateFormatOverride { get; set; }

		bool ShowSymbolDescription { get; set; }

		bool AnalyticsEnabled { get; set; }

		string GetEffectivePriceFormatOverride(SymbolEntity inputSymbol);
	}

	public enum ConnectionStatus
	{
		Connected,
		Disconnected,
		Connecting
	}

	public enum HeatMapMode
	{
		None,
		RowText,
		RowBackground,
		NetPctChangeColumnsOnlyText,
		NetPctChangeColumnsOnlyBackground
	}

	public enum LoginStage
	{
		EnteringCredentials,
		AwaitingEnvironments,
		EnvironmentsSelection
	}

	public enum MVAuthenticationStatus
	{
		Success,
		ExpiredPassword,
		Unauthorized
	}

#if NAME_PROMPT_MODE_COPY // NamePromptMode builds from NamePromptDialog.cs
	public enum NamePromptMode
	{
		SymbolNameChooser,
		SimpleNameChooser
	}
#endif

	public enum QuoteChainPosition
	{
		Unknown = -1,
		None = 0,
		AbsoluteFirst = 1,
		First = 2,
		Inner = 3,
		Last = 4,
		AbosoluteLast = 5
	}

	public interface RecentSymbol : INotifyPropertyChanged
	{
		MarketSymbol Leaf { get; }

		bool Pinned { get; set; }

		bool Changed { get; }
	}

	public enum SearchMode
	{
		SearchInSymbol,
		SearchInDescription
	}

	public enum ServerSetProvider
	{
		None,
		Bootstrap,
		ServersXml
	}

	public enum SortingInfo
	{
		Sorted,
		RemovedSorting,
		ClearedSorting
	}

	public enum SpecialNodeType
	{
		Udf,
		DataHub,
		Local
	}

	public enum SymbolBrowserTreeDisplayMode
	{
		Slider,
		Tree
	}

	public enum SymbolEntryControlSuggestionType
	{
		Symbol,
		FuturesRoot,
		OptionUnderlier,
		GroupingHeader,
		Namespace
	}

	public enum SymbolTreeItemsComposition
	{
		None,
		FoldersOnly,
		MultipleSymbolsOrMixed,
		SingleSymbol
	}

	public enum WebRequestOutcome
	{
		None,
		Success,
		InvalidCredentials,
		PasswordExpired,
		ConnectivityIssues,
		Unknown
	}

	public enum TickDirection
	{
		None,
		Up,
		Down
	}

	public enum TimeDisplay
	{
		UTC,
		Local,
		Publisher
	}
}
