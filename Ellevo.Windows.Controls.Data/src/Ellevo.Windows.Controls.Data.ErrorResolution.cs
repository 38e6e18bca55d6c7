/*
 * Defines the contracts and event delegate signatures shared by the data controls: readiness and
 * provider-selection notifications, selectable provider and exchange entries, history suppression,
 * batched analytics-settings updates, and the hooks a symbol browser uses to edit formulas, build
 * its tree root and run searches. These types hold no logic, so implementers decide the behaviour.
 * The delegates fix the sender and argument shapes that raisers and handlers must agree on.
 */
using System;
using System.Collections.Generic;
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
	public interface IBagReady
	{
		event Action<bool, object> OnReady;
	}

	internal interface IDataProvidersBagObservable
	{
		/// <summary>
		/// Handlers get the selection as a HashSet&lt;string&gt;, so no entry can appear twice.
		/// </summary>
		event Action<HashSet<string>> DataProvidersSelected;
	}

	/// <summary>
	/// IComparable and IEquatable let provider lists be ordered and checked for equality, and
	/// INotifyPropertyChanged lets bindings follow changes to Selected.
	/// </summary>
	public interface IDataProviderItem : IComparable<IDataProviderItem>, IEquatable<IDataProviderItem>, INotifyPropertyChanged
	{
		string Name { get; }

		HashSet<string> Exchanges { get; }

		bool Selected { get; set; }
	}

	public interface IExchangeItem : INotifyPropertyChanged
	{
		string Name { get; }

		string Code { get; }

		bool Selected { get; set; }
	}

	/// <summary>
	/// IsHistorySuppressed reports the state that the two methods change, and each method returns a
	/// bool to its caller.
	/// </summary>
	public interface IHistorySuppressable
	{
		bool IsHistorySuppressed { get; }

		bool SuppressHistory();

		bool UnsuppressHistory();
	}

	/// <summary>
	/// Callers pair BeginUpdate with EndUpdate around changes to the inherited analytics settings
	/// and parameters, and EndUpdate returns a bool result.
	/// </summary>
	public interface ISuppressableAnalyticsSettings : INotifyPropertyChanged, IOptionAnalyticsSettings, IOptionAnalyticsParameters
	{
		void BeginUpdate();

		bool EndUpdate();
	}

	/// <summary>
	/// Show and Open return a nullable bool, so a third outcome besides true and false can come
	/// back; IsModal tells the caller which kind of editor it is dealing with.
	/// </summary>
	public interface ISymbolBrowserFormulaEditorProvider
	{
		bool IsModal { get; }

		bool? Show(SymbolBrowser symbolBrowser, bool newFormula);

		bool? Open(SymbolBrowser symbolBrowser, UserDefinedFormulaSymbolTreeLeaf formula);
	}

	public interface ISymbolBrowserTreeRootProvider
	{
		string PinnedFoldersStoreKey { get; }

		string ExpandedBranchesStoreKey { get; }

		string SymbolBrowserDisplayModeKey { get; }

		SymbolTreeBranch GetRootBranch(MarketConnection dataSource);

		/// <summary>
		/// criteria defaults to 0 and searchRootFolder to null, so a caller may pass only the
		/// connection and the search text.
		/// </summary>
		SymbolSearchResult SymbolSearch(MarketConnection dataSource, string searchString, int criteria = 0, string searchRootFolder = null);

		Ellevo.Presentation.ITelemetryLogger TelemetryLogger { get; set; }
	}

	public delegate void AddFormulaRequestedEventHandler(object sender, AddFormulaRequestedEventArgs args);

	public delegate void AddSymbolRequestedEventHandler(object sender, AddSymbolRequestedEventArgs args);

	public delegate void DeclareActionEventHandler(object sender, DeclareActionEventArgs e);

	public delegate void FormulaChangedEventHandler(object sender, FormulaChangedEventArgs args);

	public delegate void FormulaSendToRequestedEventHandler(object sender, FormulaSendToRequestedEventArgs e);

	/// <summary>
	/// Unlike the other delegates this one is a predicate returning bool over a read-only array of
	/// node attributes, not an event handler.
	/// </summary>
	public delegate bool NodeAttributesCondition(QuadeRex.Collections.ReadOnlyArray<SymbolTreeNodeAttribute> attributes);

	public delegate void PasswordChangedEventHandler(object sender, PasswordChangedEventArgs args);

	public delegate void QuoteSortOrderChangedEventHandler(object sender, QuoteSortOrderChangedEventArgs args);

	public delegate void RegisterInterestEventHandler(object sender, RegisterInterestEventArgs e);

	public delegate void SendToRequestedEventHandler(object sender, SendToRequestedEventArgs e);

	public delegate void ShowRevisionHistoryRequestedHandler(object sender, ShowRevisionHistoryRequestedEventArgs args);

	public delegate void SymbolBrowserOpenFolderRequestHandler(object sender, SymbolBrowserOpenFolderRequestEventArgs e);
}
