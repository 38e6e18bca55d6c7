/*
 * Combines several resolution results into one symbol whose text is their non-empty symbols joined
 * by commas. A CombinedSynchronizationStatus built over the same results supplies Status, and its
 * resolved and error callbacks refresh Symbol, ErrorMessage, validity and node attributes, then
 * raise PropertyChanged for all properties.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using QuadeRex;
using QuadeRex.Collections;
using Ellevo.Data.Curve;

namespace Ellevo.Data;

internal class MultiSymbolResolutionResult : SymbolResolutionResult, MarketSymbol, ForCurveBuilder, WithSynchronizationStatus, INotifyPropertyChanged
{
	private readonly IEnumerable<SymbolResolutionResult> _results;

	private readonly CombinedSynchronizationStatus _status;

	public string Symbol { get; private set; }

	public string Description => Symbol;

	public SynchronizationStatus Status => _status.Status;

	public string ErrorMessage { get; private set; }

	public bool? IsValidSymbol { get; private set; }

	public bool IsEditable => false;

	public bool TableSupported => false;

	public bool CurveBuilderViable => false;

	public ReadOnlyArray<SymbolTreeNodeAttribute> NodeAttributes { get; private set; }

	public event PropertyChangedEventHandler PropertyChanged;

	public MultiSymbolResolutionResult(IEnumerable<SymbolResolutionResult> results)
	{
		_results = results ?? throw new ArgumentNullException("results");
		_status = new CombinedSynchronizationStatus(_results);
		// Set right away from whatever symbols the parts already have, then recomputed once the
		// combined status resolves.
		Symbol = InitializeSymbol(_results);
		NodeAttributes = EmptyReadOnlyArray<SymbolTreeNodeAttribute>.Instance;
		_status.OnResolved(delegate
		{
			Symbol = InitializeSymbol(_results);
			ErrorMessage = null;
			// Comparing with true treats a part whose validity is still null as invalid.
			IsValidSymbol = _results.All((SymbolResolutionResult r) => r.IsValidSymbol == true);
			NodeAttributes = SymbolTreeNodeAttributes.Get(_results.OfType<WithNodeAttributes>().IntersectAttributes());
			PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
			if (propertyChanged != null)
			{
				propertyChanged.RaiseAllPropertiesChanged(this);
			}
		}, delegate
		{
			// On failure the combined symbol text is cleared and the error comes from the combined
			// status.
			Symbol = null;
			ErrorMessage = _status.ErrorMessage;
			IsValidSymbol = false;
			NodeAttributes = EmptyReadOnlyArray<SymbolTreeNodeAttribute>.Instance;
			PropertyChangedEventHandler propertyChanged2 = this.PropertyChanged;
			if (propertyChanged2 != null)
			{
				propertyChanged2.RaiseAllPropertiesChanged(this);
			}
		});
	}

	/// <summary>
	/// Joins the non-empty symbols of the results in enumeration order, skipping null and empty
	/// ones; for example "A", "", "B" gives "A,B". The builder is created only when the first
	/// non-empty symbol appears, so the method returns null, not an empty string, when no result
	/// contributes.
	/// </summary>
	internal static string InitializeSymbol(IEnumerable<SymbolResolutionResult> results)
	{
		StringBuilder stringBuilder = null;
		foreach (SymbolResolutionResult result in results)
		{
			string symbol = result.Symbol;
			if (!string.IsNullOrEmpty(symbol))
			{
				if (stringBuilder == null)
				{
					stringBuilder = new StringBuilder();
				}
				if (stringBuilder.Length > 0)
				{
					stringBuilder.Append(',');
				}
				stringBuilder.Append(symbol);
			}
		}
		return stringBuilder?.ToString();
	}
}
