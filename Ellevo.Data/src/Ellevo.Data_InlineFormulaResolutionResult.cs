/*
 * Represents a symbol written as an inline formula, whose resolution runs asynchronously through a
 * FormulaResolver started from the constructor. Until that finishes, Status is Synchronizing and
 * Symbol and Description hold the raw text. On success the symbol text is rewritten with
 * feed-compatible quotes, the symbols the formula refers to are kept, and node attributes and
 * native frequency are derived from them; on failure the error text is stored instead. After
 * either branch, PropertyChanged is raised for all properties if a handler is attached. The
 * market-info getters are recomputed on every read: each returns a value only when every resolved
 * symbol implements MarketSymbolInfo and all of them agree on it, and null otherwise.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using QuadeRex;
using QuadeRex.Collections;
using QuadeRex.Functional;
using Ellevo.Data.Curve;

namespace Ellevo.Data;

internal class InlineFormulaResolutionResult : SymbolResolutionResult, MarketSymbol, ForCurveBuilder, WithSynchronizationStatus, INotifyPropertyChanged, MarketSymbolInfo, WithFidGroup, WithAltExchanges, WithExchangeCode, WithTableSupported, WithNodeAttributes
{
	/// <summary>
	/// Null before a successful resolution, or when the resolver supplies no list; read it through
	/// ResolvedSymbols, which substitutes an empty sequence.
	/// </summary>
	private IEnumerable<SymbolResolutionResult> _resolvedSymbols;

	private IEnumerable<SymbolResolutionResult> ResolvedSymbols => _resolvedSymbols ?? EmptyEnumerable<SymbolResolutionResult>.Instance;

	public string Symbol { get; private set; }

	public string Description { get; private set; }

	public SynchronizationStatus Status { get; private set; }

	public string ErrorMessage { get; private set; }

	public bool? IsValidSymbol { get; private set; }

	public bool IsUserPermissioned => true;

	public bool IsEditable => false;

	public bool TableSupported => false;

	public bool CurveBuilderViable => false;

	public event PropertyChangedEventHandler PropertyChanged;

	public InlineFormulaResolutionResult(SymbolSearchFacet facet, string symbol)
	{
		Symbol = symbol;
		Description = symbol;
		Status = SynchronizationStatus.Synchronizing;
		ErrorMessage = null;
		// Resolve is async void and is not awaited, so the constructor returns at once and the
		// outcome arrives later through the property setters and PropertyChanged.
		Resolve(facet, symbol);
	}

	private async void Resolve(SymbolSearchFacet facet, string symbol)
	{
		FormulaResolver resolver = new FormulaResolver();
		(await resolver.Resolve(facet, symbol)).Match(delegate(string resolved)
		{
			// Symbol gets the quoted form meant for the feed, while Description keeps the resolved
			// text unchanged.
			Symbol = SymbolEntityRendering.EnsureFeedCompatibleQuotes(resolved);
			Description = resolved;
			_resolvedSymbols = resolver.ResolvedSymbols;
			NativeFrequency = DetermineNativeFrequency(_resolvedSymbols);
			Status = SynchronizationStatus.Stable;
			ErrorMessage = null;
			IsValidSymbol = true;
			IEnumerable<SymbolResolutionResult> enumerable = _resolvedSymbols;
			IEnumerable<SymbolTreeNodeAttribute> source;
			if (enumerable == null)
			{
				source = null;
			}
			else
			{
				IEnumerable<WithNodeAttributes> source2 = enumerable.OfType<WithNodeAttributes>();
				SymbolTreeNodeAttribute symbolTreeNodeAttribute = SymbolTreeNodeAttributes.MarketScript;
				// Takes IntersectAttributes over the resolved symbols that carry node attributes
				// and then adds MarketScript, so a successfully resolved formula carries the
				// MarketScript attribute.
				source = source2.IntersectAttributes().AddAttributes(symbolTreeNodeAttribute);
			}
			IEnumerable<SymbolTreeNodeAttribute> enumerable2 = source;
			// A null source, from a null symbol list, becomes an empty array so NodeAttributes is
			// not left null.
			NodeAttributes = enumerable2?.ToReadOnlyArray() ?? EmptyReadOnlyArray<SymbolTreeNodeAttribute>.Instance;
		}, delegate(string error)
		{
			// Symbol and Description are not touched here, so after a failure they still show the
			// raw formula text.
			Status = SynchronizationStatus.Error;
			ErrorMessage = error;
			IsValidSymbol = false;
			NodeAttributes = EmptyReadOnlyArray<SymbolTreeNodeAttribute>.Instance;
			NativeFrequency = null;
		});
		// Copying the handler to a local before the null check keeps an unsubscribe between the
		// check and the call from causing a null dereference.
		PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
		if (propertyChanged != null)
		{
			propertyChanged.RaiseAllPropertiesChanged(this);
		}
	}

	/// <summary>
	/// Returns the single NativeFrequency shared by the resolved symbols that implement
	/// MarketSymbolInfo; other symbols are skipped. The result is null for a null list, when no
	/// symbol qualifies, or when any value differs from the first under ordinal string comparison.
	/// For example, "D","D" gives "D", while "D","W" or "D",null gives null.
	/// </summary>
	private static string DetermineNativeFrequency(IEnumerable<SymbolResolutionResult> resolvedSymbols)
	{
		if (resolvedSymbols != null)
		{
			using IEnumerator<string> enumerator = resolvedSymbols.OfType<MarketSymbolInfo>().Select((MarketSymbolInfo info) => info.NativeFrequency).GetEnumerator();
			if (enumerator.MoveNext())
			{
				string text = enumerator.Current;
				while (enumerator.MoveNext())
				{
					if (enumerator.Current != text)
					{
						return null;
					}
				}
				return text;
			}
		}
		return null;
	}

	/// <summary>
	/// True only when there is at least one resolved symbol and every one implements
	/// MarketSymbolInfo. Each aggregate getter checks this first, because the Cast in SymbolsInfo
	/// throws on any other element.
	/// </summary>
	private bool HasValidResolvedSymbols
	{
		get
		{
			if (ResolvedSymbols.Any())
			{
				return ResolvedSymbols.All((SymbolResolutionResult s) => s is MarketSymbolInfo);
			}
			return false;
		}
	}

	private IEnumerable<MarketSymbolInfo> SymbolsInfo => ResolvedSymbols.Cast<MarketSymbolInfo>();

	public DateTime? ExpirationDate
	{
		get
		{
			// Each later symbol is compared with the first, so a single resolved symbol yields its
			// own value, and two nulls count as equal. For example, dates D,D give D, while D,E
			// give null.
			if (HasValidResolvedSymbols && SymbolsInfo.Skip(1).All((MarketSymbolInfo s) => s.ExpirationDate == SymbolsInfo.First().ExpirationDate))
			{
				return SymbolsInfo.First().ExpirationDate;
			}
			return null;
		}
	}

	public DateTime? DisplayDate
	{
		get
		{
			if (HasValidResolvedSymbols && SymbolsInfo.Skip(1).All((MarketSymbolInfo s) => s.DisplayDate == SymbolsInfo.First().DisplayDate))
			{
				return SymbolsInfo.First().DisplayDate;
			}
			return null;
		}
	}

	public string OptionRoot
	{
		get
		{
			if (HasValidResolvedSymbols && SymbolsInfo.Skip(1).All((MarketSymbolInfo s) => s.OptionRoot == SymbolsInfo.First().OptionRoot))
			{
				return SymbolsInfo.First().OptionRoot;
			}
			return null;
		}
	}

	public string Underlier
	{
		get
		{
			if (HasValidResolvedSymbols && SymbolsInfo.Skip(1).All((MarketSymbolInfo s) => s.Underlier == SymbolsInfo.First().Underlier))
			{
				return SymbolsInfo.First().Underlier;
			}
			return null;
		}
	}

	public string SecurityType
	{
		get
		{
			if (HasValidResolvedSymbols && SymbolsInfo.Skip(1).All((MarketSymbolInfo s) => s.SecurityType == SymbolsInfo.First().SecurityType))
			{
				return SymbolsInfo.First().SecurityType;
			}
			return null;
		}
	}

	public double? StrikePrice
	{
		get
		{
			// Nullable double equality is exact, so strikes 100.0 and 100.0000001 differ and the
			// result is null.
			if (HasValidResolvedSymbols && SymbolsInfo.Skip(1).All((MarketSymbolInfo s) => s.StrikePrice == SymbolsInfo.First().StrikePrice))
			{
				return SymbolsInfo.First().StrikePrice;
			}
			return null;
		}
	}

	public string ExchangeCurrency
	{
		get
		{
			if (HasValidResolvedSymbols && SymbolsInfo.Skip(1).All((MarketSymbolInfo s) => s.ExchangeCurrency == SymbolsInfo.First().ExchangeCurrency))
			{
				return SymbolsInfo.First().ExchangeCurrency;
			}
			return null;
		}
	}

	public string LotUnit
	{
		get
		{
			if (HasValidResolvedSymbols && SymbolsInfo.Skip(1).All((MarketSymbolInfo s) => s.LotUnit == SymbolsInfo.First().LotUnit))
			{
				return SymbolsInfo.First().LotUnit;
			}
			return null;
		}
	}

	public double? ConversionFactor
	{
		get
		{
			if (HasValidResolvedSymbols && SymbolsInfo.Skip(1).All((MarketSymbolInfo s) => s.ConversionFactor == SymbolsInfo.First().ConversionFactor))
			{
				return SymbolsInfo.First().ConversionFactor;
			}
			return null;
		}
	}

	public CurveNodePeriod CurvePeriod
	{
		get
		{
			if (HasValidResolvedSymbols && SymbolsInfo.Skip(1).All((MarketSymbolInfo s) => s.CurvePeriod == SymbolsInfo.First().CurvePeriod))
			{
				return SymbolsInfo.First().CurvePeriod;
			}
			return null;
		}
	}

	public string DataProvider
	{
		get
		{
			if (HasValidResolvedSymbols && SymbolsInfo.Skip(1).All((MarketSymbolInfo s) => s.DataProvider == SymbolsInfo.First().DataProvider))
			{
				return SymbolsInfo.First().DataProvider;
			}
			return null;
		}
	}

	/// <summary>
	/// Always null, whatever the resolved symbols report.
	/// </summary>
	public string FidGroup => null;

	public IEnumerable<string> AltExchanges
	{
		get
		{
			// Both null counts as a match; otherwise the lists must hold the same items in the
			// same order, so ["A","B"] against ["B","A"] gives null. A null first list is compared
			// as empty, so a later empty list still matches it.
			if (HasValidResolvedSymbols && SymbolsInfo.Skip(1).All((MarketSymbolInfo s) => (s.AltExchanges == null && SymbolsInfo.First().AltExchanges == null) || (s.AltExchanges != null && s.AltExchanges.SequenceEqual(SymbolsInfo.First().AltExchanges ?? EmptyEnumerable<string>.Instance))))
			{
				return SymbolsInfo.First().AltExchanges;
			}
			return null;
		}
	}

	public string ExchangeCode
	{
		get
		{
			if (HasValidResolvedSymbols && SymbolsInfo.Skip(1).All((MarketSymbolInfo s) => s.ExchangeCode == SymbolsInfo.First().ExchangeCode))
			{
				return SymbolsInfo.First().ExchangeCode;
			}
			return null;
		}
	}

	public TimeZoneInfo TimeZone
	{
		get
		{
			// EqualityComparer.Default handles null on either side and uses TimeZoneInfo's own
			// Equals rather than reference identity.
			if (HasValidResolvedSymbols && SymbolsInfo.Skip(1).All((MarketSymbolInfo s) => EqualityComparer<TimeZoneInfo>.Default.Equals(s.TimeZone, SymbolsInfo.First().TimeZone)))
			{
				return SymbolsInfo.First().TimeZone;
			}
			return null;
		}
	}

	public ReadOnlyArray<SymbolTreeNodeAttribute> NodeAttributes { get; private set; }

	public string NativeFrequency { get; private set; }
}
