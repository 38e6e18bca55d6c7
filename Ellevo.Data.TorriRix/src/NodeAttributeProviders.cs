/*
 * Supplies the fixed sets of symbol-tree node attributes that tag folders, symbols and curve roots
 * for each tree kind: plain, curves, local symbols, local curves, DataHub and MarketScript. Each
 * set is a static readonly field built once through SymbolTreeNodeAttributes.Get, so all callers
 * share one instance per set. The provider methods take an untyped tree object and pick one of
 * these sets. RegularSearchProvider asks TryGetDataHubNodeType for a DataHub node type and maps it
 * through DataHub.GetByNodeType, while GetMarketScript branches on whether the object is a curve
 * formula.
 */
using System;
using QuadeRex.Collections;

namespace Ellevo.Data.TorriRix
{
	internal static class NodeAttributeProviders
	{
		public static readonly ReadOnlyArray<SymbolTreeNodeAttribute> FolderAttributes = SymbolTreeNodeAttributes.Get(
			SymbolTreeNodeAttributes.Folder
		);

		/// <summary>
		/// Top-level symbol set with no DataHub tag; RegularSearchProvider falls back to it for
		/// objects that carry no node type.
		/// </summary>
		public static readonly ReadOnlyArray<SymbolTreeNodeAttribute> SymbolAttributes = SymbolTreeNodeAttributes.Get(
			SymbolTreeNodeAttributes.Symbol
		);

		/// <summary>
		/// Can throw NotSupportedException, because a node type other than Symbol or Chain reaches
		/// the throw in GetByNodeType. A WithDataHubNodeType whose NodeType is null gets this
		/// class's SymbolAttributes, not DataHub.SymbolAttributes.
		/// </summary>
		public static ReadOnlyArray<SymbolTreeNodeAttribute> RegularSearchProvider(object obj)
		{
			DataHubNodeType nodeType;
			if (TryGetDataHubNodeType(obj, out nodeType))
			{
				return DataHub.GetByNodeType(nodeType);
			}

			return SymbolAttributes;
		}

		public static ReadOnlyArray<SymbolTreeNodeAttribute> GetMarketScript(object obj)
		{
			var formula = obj as UserDefinedFormulaInfo;
			// Anything that is not a UserDefinedFormulaInfo, including null, skips the curve check
			// and gets the plain MarketScript symbol set.
			if (formula != null && FormulaUtilities.IsCurve(formula))
			{
				return MarketScript.CurveRootAttributes;
			}

			return MarketScript.SymbolAttributes;
		}

		/// <summary>
		/// Ignores obj, so every inline formula node gets the same shared set.
		/// </summary>
		public static ReadOnlyArray<SymbolTreeNodeAttribute> GetInlineFormulas(object obj)
		{
            return MarketScript.InlineFormulaAttributes;
		}

		#region CurvesTree
		public static class CurvesTree
		{
			public static readonly ReadOnlyArray<SymbolTreeNodeAttribute> FolderAttributes = SymbolTreeNodeAttributes.Get(
				SymbolTreeNodeAttributes.Folder,
				SymbolTreeNodeAttributes.Curve
			);

			public static readonly ReadOnlyArray<SymbolTreeNodeAttribute> CurveRootAttributes = SymbolTreeNodeAttributes.Get(
				SymbolTreeNodeAttributes.Symbol,
				SymbolTreeNodeAttributes.Root,
				SymbolTreeNodeAttributes.Curve
			);
		#endregion
		}

		#region LocalSymbols
		public static class LocalSymbols
		{
			public static readonly ReadOnlyArray<SymbolTreeNodeAttribute> FolderAttributes = SymbolTreeNodeAttributes.Get(
				SymbolTreeNodeAttributes.Local,
				SymbolTreeNodeAttributes.Folder
			);

			public static readonly ReadOnlyArray<SymbolTreeNodeAttribute> SymbolAttributes = SymbolTreeNodeAttributes.Get(
				SymbolTreeNodeAttributes.Local,
				SymbolTreeNodeAttributes.Symbol
			);
		#endregion
		}

		#region LocalCurves
		public static class LocalCurves
		{
			public static readonly ReadOnlyArray<SymbolTreeNodeAttribute> FolderAttributes = SymbolTreeNodeAttributes.Get(
				SymbolTreeNodeAttributes.Local,
				SymbolTreeNodeAttributes.Folder,
				SymbolTreeNodeAttributes.Curve
			);

			public static readonly ReadOnlyArray<SymbolTreeNodeAttribute> CurveRootAttributes = SymbolTreeNodeAttributes.Get(
				SymbolTreeNodeAttributes.Local,
				SymbolTreeNodeAttributes.Symbol,
				SymbolTreeNodeAttributes.Root,
				SymbolTreeNodeAttributes.Curve
			);
		#endregion
		}

		#region DataHub

		internal static bool TryGetDataHubNodeType(object obj, out DataHubNodeType nodeType)
		{
			// Symbol only ensures the out parameter is assigned on every path; callers must check
			// the return value before using nodeType.
			nodeType = DataHubNodeType.Symbol;
			WithDataHubNodeType obj2 = obj as WithDataHubNodeType;
			if (obj2 != null)
			{
				// A WithDataHubNodeType with no value returns false here and does not fall through
				// to the boxed-enum check below.
				if (obj2.NodeType.HasValue)
				{
					nodeType = obj2.NodeType.Value;
					return true;
				} else
				{
					return false;
				}
			}

			DataHubNodeType nodeType2;
			// Also accepts a boxed DataHubNodeType, so callers may pass the enum value itself
			// instead of a wrapper.
			if (obj is DataHubNodeType)
			{
				nodeType2 = (DataHubNodeType)obj;
				nodeType = nodeType2;
				return true;
			}

			return false;
		}

		public static class DataHub
		{

			/// <summary>
			/// Inside this nested class, FolderAttributes and SymbolAttributes resolve to DataHub's
			/// own fields, which hide the outer class's fields of the same names.
			/// </summary>
			public static ReadOnlyArray<SymbolTreeNodeAttribute> GetFolderAttributes(bool isDataSourceRoot) => 
			isDataSourceRoot ? DataSourceRootAttributes : FolderAttributes;

			/// <summary>
			/// Whatever ParseNodeType returns goes through the same switch, so a parsed value other
			/// than Symbol or Chain throws.
			/// </summary>
			public static ReadOnlyArray<SymbolTreeNodeAttribute> GetBySymbolType(string symbolType) => 
				GetByNodeType(DataHubQueriesUtil.ParseNodeType(symbolType));

			public static ReadOnlyArray<SymbolTreeNodeAttribute> GetByNodeType(DataHubNodeType nodeType)
			{
				switch (nodeType)
				{
				case DataHubNodeType.Symbol:
					return SymbolAttributes;
				case DataHubNodeType.Chain:
					return ChainSymbolAttributes;
				}

				// Only Symbol and Chain are mapped, so a new DataHubNodeType member needs a case
				// here or lookups of it throw.
				throw new NotSupportedException($"Unsupported DataHubNodeType value: {nodeType}");
			}

			public static readonly ReadOnlyArray<SymbolTreeNodeAttribute> DataSourceRootAttributes = SymbolTreeNodeAttributes.Get(
				SymbolTreeNodeAttributes.DataHub,
				SymbolTreeNodeAttributes.DataSourceRoot,
				SymbolTreeNodeAttributes.Folder
			);

			public static readonly ReadOnlyArray<SymbolTreeNodeAttribute> FolderAttributes = SymbolTreeNodeAttributes.Get(
				SymbolTreeNodeAttributes.DataHub,
				SymbolTreeNodeAttributes.Folder
			);

			public static readonly ReadOnlyArray<SymbolTreeNodeAttribute> SymbolAttributes = SymbolTreeNodeAttributes.Get(
				SymbolTreeNodeAttributes.DataHub,
				SymbolTreeNodeAttributes.Symbol
			);

			public static readonly ReadOnlyArray<SymbolTreeNodeAttribute> ChainSymbolAttributes = SymbolTreeNodeAttributes.Get(
				SymbolTreeNodeAttributes.DataHub,
				SymbolTreeNodeAttributes.Symbol,
				SymbolTreeNodeAttributes.Chain
			);
		}
		#endregion

		#region MarketScript
		public static class MarketScript
		{
			public static readonly ReadOnlyArray<SymbolTreeNodeAttribute> FolderAttributes = SymbolTreeNodeAttributes.Get(
				SymbolTreeNodeAttributes.MarketScript,
				SymbolTreeNodeAttributes.Folder
			);

			public static readonly ReadOnlyArray<SymbolTreeNodeAttribute> SymbolAttributes = SymbolTreeNodeAttributes.Get(
				SymbolTreeNodeAttributes.MarketScript,
				SymbolTreeNodeAttributes.Symbol
			);

			public static readonly ReadOnlyArray<SymbolTreeNodeAttribute> CurveRootAttributes = SymbolTreeNodeAttributes.Get(
				SymbolTreeNodeAttributes.MarketScript,
				SymbolTreeNodeAttributes.Symbol,
				SymbolTreeNodeAttributes.Root,
				SymbolTreeNodeAttributes.Curve
			);

            public static readonly ReadOnlyArray<SymbolTreeNodeAttribute> InlineFormulaAttributes = SymbolTreeNodeAttributes.Get(
                SymbolTreeNodeAttributes.MarketScript,
                SymbolTreeNodeAttributes.Symbol,
                SymbolTreeNodeAttributes.InlineFormula
            );
        }
        #endregion
    }
}
