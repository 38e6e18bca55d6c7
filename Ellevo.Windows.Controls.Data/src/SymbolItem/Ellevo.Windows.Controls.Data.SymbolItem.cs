/*
 * Supports symbol list items that follow a market connection, and a store of per-unit
 * conversion-factor overrides. Setting Connection calls OnMarketConnectionChanged.
 * CurrencyAwareSymbolItem overrides it to fetch the new connection's exchange rate source list,
 * move its change handler, and notify subclasses through OnAvailableExchangeRateSourcesChanged.
 * UnitConversionFactorStore keeps only factors that differ from a unit's default and falls back to
 * that default when no override exists.
 */
using System;
using System.Collections;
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
using System.Xml.Linq;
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
using Newtonsoft.Json;

namespace Ellevo.Windows.Controls.Data.SymbolItem
{
	public class UnitConversionFactorStore
	{
		/// <summary>
		/// Holds overrides only, keyed by unit code.
		/// </summary>
		private readonly Dictionary<string, double> _unitConversionFactors = new Dictionary<string, double>();

		/// <summary>
		/// Write-only indexer: a value stores the override and null removes it, without the
		/// positive-value and default checks of SetConversionFactor.
		/// </summary>
		public double? this[string code]
		{
			set
			{
				if (value.HasValue)
				{
					_unitConversionFactors[code] = value.Value;
				}
				else
				{
					_unitConversionFactors.Remove(code);
				}
			}
		}

		public double? GetUnitConversionFactor(string code, IEnumerable<Unit> availableUnits)
		{
			if (code == null)
			{
				return null;
			}
			// Override first, then the unit's default: with an override of 2.5 the result is 2.5
			// whatever the unit's own factor is.
			return GetOverrideUnitConversionFactorByCode(code) ?? GetDefaultUnitConversionFactorByCode(code, availableUnits);
		}

		public double? GetOverrideUnitConversionFactorByCode(string code)
		{
			if (code != null && _unitConversionFactors.TryGetValue(code, out var value))
			{
				return value;
			}
			return null;
		}

		public double? GetDefaultUnitConversionFactorByCode(string code, IEnumerable<Unit> availableUnits)
		{
			if (code != null)
			{
				Unit byCode = CodeAndDescHelpers.GetByCode(availableUnits, code);
				if (byCode != null)
				{
					return byCode.ConversionFactor;
				}
			}
			return null;
		}

		/// <summary>
		/// Returns true only when the stored overrides change. A null code or a value of zero or
		/// below is refused, and a value epsilon-equal to the current override does nothing. Null
		/// clears the override, and a value equal to the unit default clears it rather than storing
		/// it.
		/// </summary>
		public bool SetConversionFactor(double? value, string code, IEnumerable<Unit> availableUnits)
		{
			if (value.HasValue && value.Value <= 0.0)
			{
				return false;
			}
			if (code == null)
			{
				return false;
			}
			double? overrideValue = GetOverrideUnitConversionFactorByCode(code);
			if (!EpsilonCompare.Equals(value, overrideValue))
			{
				if (!value.HasValue)
				{
					_unitConversionFactors.Remove(code);
				}
				else
				{
					// Example: with a default of 1.0 and an override of 2.0, passing 1.0 removes
					// the override and returns true; with no prior override the same call stores
					// nothing and returns false.
					if (EpsilonCompare.Equals(value, GetDefaultUnitConversionFactorByCode(code, availableUnits)))
					{
						_unitConversionFactors.Remove(code);
						if (!overrideValue.HasValue)
						{
							return false;
						}
						return true;
					}
					_unitConversionFactors[code] = value.Value;
				}
				return true;
			}
			return false;
		}
	}

	public abstract class MarketConnectionAwareSymbolItem : SymbolListItem
	{
		private MarketConnection _connection;

		public MarketConnectionAwareSymbolItem()
		{
		}

		public MarketConnectionAwareSymbolItem(MarketConnection connection)
		{
			_connection = connection;
		}

		public MarketConnection Connection {
			get {
				return _connection;
			}
			set {
				// Reference comparison: assigning the same connection does nothing, and the hook
				// gets both the old and new values.
				if (value != _connection) {
					MarketConnection oldValue = _connection;
					_connection = value;
					OnMarketConnectionChanged(oldValue, _connection);
				}
			}
		}

		protected virtual void OnMarketConnectionChanged(MarketConnection oldValue, MarketConnection newValue)
		{
		}
	}

	public abstract class CurrencyAwareSymbolItem : MarketConnectionAwareSymbolItem, IDisposable
	{
		private LiveList<ExchangeRateSource> _exchangeRateSourceList;

		public abstract bool HasCurrency { get; }

		protected LiveList<ExchangeRateSource> ExchangeRateSourcesList {
			get {
				return _exchangeRateSourceList;
			}
			private set {
				if (value != _exchangeRateSourceList) {
					// The handler moves from the old list to the new one, so only the current
					// list's changes reach this item.
					NotifyPropertyChangedHelpers.SafeRemoveHandler(_exchangeRateSourceList, OnExchangeRateSourceListPropertyChanged);
					_exchangeRateSourceList = value;
					NotifyPropertyChangedHelpers.SafeAddHandler(_exchangeRateSourceList, OnExchangeRateSourceListPropertyChanged);
					OnAvailableExchangeRateSourcesChanged();
				}
			}
		}

		public virtual IEnumerable<ExchangeRateSource> AvailableExchangeRateSources {
			get {
				// Sources appear only once the list reports Complete; before that, or with no
				// list, callers get an empty sequence instead of null.
				if (_exchangeRateSourceList != null && _exchangeRateSourceList.Status == SynchronizationStatus.Complete) {
					return _exchangeRateSourceList.Items;
				}
				return QuadeRex.Collections.EmptyEnumerable<ExchangeRateSource>.Instance;
			}
		}

		protected abstract void OnAvailableExchangeRateSourcesChanged();

		public CurrencyAwareSymbolItem()
		{
		}

		public CurrencyAwareSymbolItem(MarketConnection connection)
			: base(connection)
		{
			// The base constructor sets the connection without calling the change hook, so the
			// list is fetched and subscribed here; OnAvailableExchangeRateSourcesChanged is not
			// raised during construction.
			_exchangeRateSourceList = GetExchangeRateSourcesList(connection);
			NotifyPropertyChangedHelpers.SafeAddHandler(_exchangeRateSourceList, OnExchangeRateSourceListPropertyChanged);
		}

		protected override void OnMarketConnectionChanged(MarketConnection oldValue, MarketConnection newValue)
		{
			ExchangeRateSourcesList = GetExchangeRateSourcesList(newValue);
		}

		private LiveList<ExchangeRateSource> GetExchangeRateSourcesList(MarketConnection connection)
		{
			// Null when there is no connection or it lacks the facet, which leaves
			// AvailableExchangeRateSources empty.
			if (connection != null)
			{
				LiveExchangeRateSourceListFacet facet = connection.AsFacet<LiveExchangeRateSourceListFacet>();
				if (facet != null)
				{
					return facet.SupportedExchangeRateSources;
				}
			}
			return null;
		}

		private void OnExchangeRateSourceListPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			OnAvailableExchangeRateSourcesChanged();
		}

		/// <summary>
		/// The list handler is removed only on an explicit Dispose; the finalizer passes false and
		/// touches no other object.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				NotifyPropertyChangedHelpers.SafeRemoveHandler(_exchangeRateSourceList, OnExchangeRateSourceListPropertyChanged);
			}
		}

		~CurrencyAwareSymbolItem()
		{
			Dispose(disposing: false);
		}

		public void Dispose()
		{
			Dispose(disposing: true);
		}

		/// <summary>
		/// Rejects null, empty, and UNS in any letter case, so usd passes and Uns fails.
		/// </summary>
		public static bool IsValidCurrencyCode(string currencyCode)
		{
			if (!string.IsNullOrEmpty(currencyCode))
			{
				return !string.Equals(currencyCode, "UNS", StringComparison.OrdinalIgnoreCase);
			}
			return false;
		}
	}
}
