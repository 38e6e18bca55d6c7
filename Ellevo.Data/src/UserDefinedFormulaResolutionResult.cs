using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using QuadeRex;
using QuadeRex.Collections;

namespace Ellevo.Data
{
	internal sealed class UserDefinedFormulaResolutionResult : SymbolResolutionResult, UserDefinedFormulaSymbolTreeLeaf
	{
		private SortedDictionary<string, string> _attributes;

		#region ISymbolTreeResult Implementation

		public Suid? Id { get; private set; }

		public string Symbol { get; private set; }

		public string Description { get; private set; }

		public SynchronizationStatus Status { get; private set; }

		public string ErrorMessage { get; private set; }

		public bool? IsValidSymbol { get; private set; }

		public bool IsUserPermissioned { get; private set; }

		public bool IsEditable { get; private set; }

		public bool IsOverloaded { get; private set; }

		public bool TableSupported { get; private set; }

		public bool CurveBuilderViable { get; private set; }

		#endregion

		#region UserDefinedFormulaInfo Implementation

		public string Definition { get; private set; }

		public Suid? ParentId { get; private set; }

		public Suid? OriginalParentId => null;

		public int? SyntaxVersion { get; private set; }

		public string FolderPath { get; private set; }

		public string Namespace { get; private set; }

		public UserDefinedFormulaVisibility? Visibility { get; private set; }

		public IEnumerable<KeyValuePair<string, string>> Attributes
			=> _attributes ?? EmptyEnumerable<KeyValuePair<string, string>>.Instance;

		#endregion

		#region SymbolTreeLeaf Implementation

		public ReadOnlyArray<SymbolTreeNodeAttribute> NodeAttributes { get; private set; }

		public bool TryGetAttributeValue(string attribute, out string value)
		{
			if (this._attributes == null)
			{
				value = null;
				return false;
			}

			return this._attributes.TryGetValue(attribute, out value);
		}

		#endregion

		#if DEBUG

		public override string ToString()
			=> Symbol;

		#endif

		public event PropertyChangedEventHandler PropertyChanged;

		private static ReadOnlyArray<SymbolTreeNodeAttribute> __symbolNodeAttributes = SymbolTreeNodeAttributes.Get(
			SymbolTreeNodeAttributes.MarketScript,
			SymbolTreeNodeAttributes.Symbol);

		private static ReadOnlyArray<SymbolTreeNodeAttribute> __curveRootNodeAttributes = SymbolTreeNodeAttributes.Get(
			SymbolTreeNodeAttributes.MarketScript,
			SymbolTreeNodeAttributes.Symbol,
			SymbolTreeNodeAttributes.Root,
			SymbolTreeNodeAttributes.Curve);

		public UserDefinedFormulaResolutionResult(UserDefinedSymbolsFacet udfFacet, string symbol, string symbolNamespace = null)
		{
			this.Symbol = symbol.Trim();
			this.Description = this.Symbol;

			var ownerName = udfFacet.AsFacet<CredentialsFacet>()?.CurrentUsername;
			var formulaName = UserDefinedFormulaName.TryParse(Symbol);

			if (formulaName != null)
			{
				var targetContext = SyncContextKey.Current;

				string searchNamespace = !String.IsNullOrEmpty(symbolNamespace) ? symbolNamespace : formulaName.Value.Namespace;

				udfFacet.GetFormula(formulaName.Value.QualifiedSymbolName, searchNamespace, searchNamespace != null)
					.OnResolved(OnSuccessHandler, OnErrorHandler);

				void OnSuccessHandler(SynchronizedResult<IEnumerable<UserDefinedFormulaInfo>> results)
					=> SyncContextKeyHelpers.InvokeOrPost(targetContext, () => OnResolvedHandler(formulaName.Value, ownerName, results.Result, searchNamespace));

				void OnErrorHandler(SynchronizedResult<IEnumerable<UserDefinedFormulaInfo>> results)
					=> SyncContextKeyHelpers.InvokeOrPost(targetContext, () => this.OnErrorHandler(results));
			}
			else
			{
				this.ErrorMessage = "Invalid MarketScript symbol name.";
				this.Status = SynchronizationStatus.Error;
			}
		}

		private void OnResolvedHandler(UserDefinedFormulaName formulaName, string ownerNamespace, IEnumerable<UserDefinedFormulaInfo> symbols, string symbolNamespace)
		{
			string searchSymbolName = formulaName.QualifiedSymbolName;

			var results = symbols
				.Where(leaf => IsMatchingName(leaf.Symbol, searchSymbolName))
				.ToArray();

			if (results.Length == 1)
			{
				// Namespace search takes precedence.
				if (symbolNamespace == null)
					symbolNamespace = formulaName.Namespace;

				if (IsSingleResultNamespaceMatch(results[0], symbolNamespace, ownerNamespace))
				{
					this.ProcessResult(results[0], formulaName, false, ownerNamespace);
					return;
				}
			}
			else if (results.Length > 1)
			{
				// Namespace search takes precedence.
				if (symbolNamespace == null)
					symbolNamespace = formulaName.Namespace;

				UserDefinedFormulaInfo matchedResult = null;

				for (int i = 0; i < results.Length; i++)
				{
					if (TryMatchResult(results[i], symbolNamespace, ownerNamespace, ref matchedResult))
						break;
				}

				if (matchedResult != null)
				{
					this.ProcessResult(matchedResult, formulaName, true, ownerNamespace);
					return;
				}
			}

			// Resolution failed.
			this.SetResolutionFailedState();
		}

		private void OnErrorHandler(WithSynchronizationStatus status)
		{
			this.Status = SynchronizationStatus.Error;
			this.ErrorMessage = status?.ErrorMessage ?? "Unknown error.";

			PropertyChanged?.RaiseAllPropertiesChanged(this);
		}

		private static bool IsNamespaceMatch(UserDefinedFormulaInfo leaf, string searchNamespace, string ownerNamespace)
		{
			string leafNamespace = leaf.Namespace;

			if (String.IsNullOrEmpty(leafNamespace))
			{
				if (leaf.Visibility == UserDefinedFormulaVisibility.Private)
					return IsMatchingName(searchNamespace, ownerNamespace);

				if (leaf.Visibility == UserDefinedFormulaVisibility.Public)
					return IsMatchingName(searchNamespace, "public");

				if (leaf.Visibility == UserDefinedFormulaVisibility.Company)
					return IsMatchingName(searchNamespace, "company");

				return false;
			}
			else
			{
				return IsMatchingName(leafNamespace, searchNamespace);
			}
		}

		private static bool IsSingleResultNamespaceMatch(UserDefinedFormulaInfo leaf, string searchNamespace, string ownerNamespace)
			=> searchNamespace == null
				|| IsNamespaceMatch(leaf, searchNamespace, ownerNamespace);

		private bool TryMatchResult(UserDefinedFormulaInfo leaf, string searchNamespace, string ownerNamespace, ref UserDefinedFormulaInfo result)
		{
			if (IsNamespaceMatch(leaf, searchNamespace ?? ownerNamespace, ownerNamespace))
			{
				result = leaf;
				return true;
			}
			else
			{
				// Choose the best match among overloads.
				result = FormulaUtilities.ChooseUdfByVisibility(result, leaf, searchNamespace, ownerNamespace);
				return false;
			}
		}

		private void ProcessResult(UserDefinedFormulaInfo result, UserDefinedFormulaName formulaName, bool isOverloaded, string ownerNamespace)
		{
			this.Symbol = result.ToFormulaName(formulaName.Parameters)?.ToString() 
				?? formulaName.SubstituteSymbolName(result.Symbol).ToString()
				?? result.Symbol;

			this.Id = result.Id;
			this.Namespace = result.Namespace;
			this.Description = result.Description;
			this.Status = SynchronizationStatus.Stable;
			this.ErrorMessage = null;
			this.Definition = result.Definition;
			this.ParentId = result.ParentId;
			this.SyntaxVersion = result.SyntaxVersion;
			this.FolderPath = result.FolderPath;
			this.Visibility = result.Visibility;
			this.IsOverloaded = isOverloaded;
			this.NodeAttributes = __symbolNodeAttributes;
			this._attributes = (result?.Attributes ?? EmptyEnumerable<KeyValuePair<string, string>>.Instance)
				.ToSortedDictionary();

			this.NodeAttributes = this.IsCurve() ? __curveRootNodeAttributes : __symbolNodeAttributes;

			bool isUserEditable;
			bool isUserPermissioned;

			if (result is UserDefinedFormulaSymbolTreeLeaf leaf)
			{
				isUserPermissioned = leaf.IsUserPermissioned;
				isUserEditable = leaf.IsEditable;
			}
			else
			{
				isUserPermissioned = true;
				isUserEditable = result.Visibility != UserDefinedFormulaVisibility.Public;
			}

			this.IsUserPermissioned = isUserPermissioned;
			this.IsEditable = isUserEditable;
			this.IsValidSymbol = true;

			this.PropertyChanged?.Invoke(this, NotifyPropertyChangedHelpers.AllPropertiesChangedArgs);
		}

		private void SetResolutionFailedState()
		{
			this.Status = SynchronizationStatus.Error;
			this.ErrorMessage = "User defined formula not found.";
			this.NodeAttributes = EmptyReadOnlyArray<SymbolTreeNodeAttribute>.Instance;
			this.IsValidSymbol = false;

			PropertyChanged?.RaiseAllPropertiesChanged(this);
		}

		#region Utilities

		private static bool IsMatchingName(string x, string y)
			=> String.Equals(x, y, StringComparison.OrdinalIgnoreCase);

		#endregion
	}

}
