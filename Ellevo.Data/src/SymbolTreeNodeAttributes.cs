/*
 * Maps a tree node's category, subcategory and symbol, curve and folder flags to a shared,
 * read-only set of attribute objects, and lets callers ask which attribute types a node carries.
 * GetAttributes routes to one of the narrower builders, and each builder picks a Combination, a
 * bit-packed code for source, node kind and folder type. AttributesCache decodes that code into
 * attribute instances in a fixed order. It stores the resulting array in a process-wide concurrent
 * dictionary keyed by combination and namespace, so equal requests get the same array. Apart from
 * data-hub entries, the arrays hold the singleton instances declared under Public items.
 */
namespace Ellevo.Data;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

using QuadeRex;
using QuadeRex.Collections;
using QuadeRex.Diagnostics;

public static class SymbolTreeNodeAttributes
{
  /// <summary>
  /// Bypasses AttributesCache, so each call wraps the given attributes in a new ReadOnlyArray
  /// rather than returning a shared one; an explicit null argument throws ArgumentNullException.
  /// </summary>
  public static ReadOnlyArray<SymbolTreeNodeAttribute> Get(params SymbolTreeNodeAttribute[] attributes)
  {
    return GetAttributeCombination(attributes);
  }

  public static ReadOnlyArray<SymbolTreeNodeAttribute> Get(IEnumerable<SymbolTreeNodeAttribute> attributes)
  {
    return GetAttributeCombination(attributes);
  }

  private static ReadOnlyArray<SymbolTreeNodeAttribute> GetAttributeCombination(IEnumerable<SymbolTreeNodeAttribute> attributes)
  {
    if (attributes == null)
    {
      throw new ArgumentNullException(nameof(attributes));
    }

    return new ReadOnlyArray<SymbolTreeNodeAttribute>(attributes);
  }

#region Get Attributes
#region Get Attributes outer part

  /// <summary>
  /// The checks run in a fixed order and the first match wins. The exact DataHubDataSource test
  /// must come before the Contains("DataHub") test, because that name contains it too. A category
  /// containing both DataHub and Local gets data-hub attributes. category is dereferenced
  /// unconditionally, while subCategory may be null. namespc is used only for data-hub nodes,
  /// formula only for market-script nodes and folderType only for local nodes.
  /// </summary>
  public static ReadOnlyArray<SymbolTreeNodeAttribute> GetAttributes(bool isSymbol, bool isCurve, string category, string subCategory, string? namespc = null, string? formula = null, CdhFolderType folderType = CdhFolderType.None)
  {
    if (category.Equals("DataHubDataSource"))
    {
      return GetDataHubAttributes(namespc: null, isRoot: true);
    }

    // DataHubChain is the only category that yields chain attributes, and in that case isSymbol is
    // ignored.
    if (category.Contains("DataHub") || (subCategory is not null && subCategory.Equals("DatahubRoot")))
    {
      return GetDataHubAttributes(namespc, isSymbol, category.Equals("DataHubChain"));
    }

    if (category.Contains("Udf") || category.Contains("MarketScript") || (subCategory is not null && subCategory.Equals("MarketScriptRoot")))
    {
      // Inside GetMarketScriptAttributes the inline-formula result takes precedence over isCurve.
      return GetMarketScriptAttributes(isSymbol, isCurve, FormulaUtilities.IsInlineFormula(formula));
    }

    if (category.Contains("Local") || (subCategory is not null && (subCategory.Equals("LocalSymbolsRoot") || subCategory.Equals("LocalCurvesRoot"))))
    {
      return GetLocalAttributes(isSymbol, isCurve, folderType);
    }

    // Reached only when no source-specific category or subcategory matched.
    if (isCurve)
    {
      return GetCurveAttributes(isSymbol);
    }

    return GetRegularAttributes(isSymbol);
  }

  /// <summary>
  /// Precedence is isRoot, then isChain, then isSymbol. The root case drops namespc, so every
  /// data-hub root shares one cached array whose DataHub entry has a null namespace.
  /// </summary>
  public static ReadOnlyArray<SymbolTreeNodeAttribute> GetDataHubAttributes(string? namespc, bool isSymbol = false, bool isChain = false, bool isRoot = false)
  {
    if (isRoot)
    {
      return AttributesCache.GetAttributes(Combination.DataHubSource_Root_Folder);
    }

    if (isChain)
    {
      return AttributesCache.GetAttributes(Combination.DataHub_SymbolChain, namespc);
    }

    if (!isSymbol)
    {
      return AttributesCache.GetAttributes(Combination.DataHub_Folder, namespc);
    }

    return AttributesCache.GetAttributes(Combination.DataHub_Symbol, namespc);
  }

  /// <summary>
  /// Code 0x40 has no source bit and no folder bit, so MakeAttributes emits Regular, then Symbol,
  /// then DataSourceRoot before its folder-type step.
  /// </summary>
  public static ReadOnlyArray<SymbolTreeNodeAttribute> GetRootAttributes()
  {
    return AttributesCache.GetAttributes(Combination.DataSourceRoot);
  }

#endregion


#region Get Attributes inner part

  /// <summary>
  /// Only local non-curve folders carry a folder type; curve nodes and local symbols ignore
  /// folderType. The folder combination is rebuilt on each call, but equal folder types give equal
  /// codes and therefore hit the same cache entry.
  /// </summary>
  public static ReadOnlyArray<SymbolTreeNodeAttribute> GetLocalAttributes(bool isSymbol, bool isCurve, CdhFolderType folderType)
  {
    if (isCurve)
    {
      if (!isSymbol)
      {
        return AttributesCache.GetAttributes(Combination.Local_Curve_Folder);
      }

      return AttributesCache.GetAttributes(Combination.Local_Curve_Symbol);
    }

    if (!isSymbol)
    {
      return AttributesCache.GetAttributes(Combination.MakeLocalFolderCombination(folderType));
    }

    return AttributesCache.GetAttributes(Combination.Local_Symbol);
  }

  public static ReadOnlyArray<SymbolTreeNodeAttribute> GetCurveAttributes(bool isSymbol)
  {
    if (!isSymbol)
    {
      return AttributesCache.GetAttributes(Combination.Curve_Folder);
    }

    return AttributesCache.GetAttributes(Combination.Curve_Symbol);
  }

  public static ReadOnlyArray<SymbolTreeNodeAttribute> GetRegularAttributes(bool isSymbol)
  {
    if (!isSymbol)
    {
      return AttributesCache.GetAttributes(Combination.Regular_Folder);
    }

    return AttributesCache.GetAttributes(Combination.Regular_Symbol);
  }

  /// <summary>
  /// An inline-formula node never gets the curve bit, whatever isCurve says.
  /// </summary>
  public static ReadOnlyArray<SymbolTreeNodeAttribute> GetMarketScriptAttributes(bool isSymbol, bool isCurve, bool isInlineFormula)
  {
    if (isInlineFormula)
    {
      if (!isSymbol)
      {
        return AttributesCache.GetAttributes(Combination.MarketScript_InlineFormulaFolder);
      }

      return AttributesCache.GetAttributes(Combination.MarketScript_InlineFormula);
    }

    if (isCurve)
    {
      if (!isSymbol)
      {
        return AttributesCache.GetAttributes(Combination.MarketScript_Curve_Folder);
      }

      return AttributesCache.GetAttributes(Combination.MarketScript_Curve_Symbol);
    }

    if (!isSymbol)
    {
      return AttributesCache.GetAttributes(Combination.MarketScript_Folder);
    }

    return AttributesCache.GetAttributes(Combination.MarketScript_Symbol);
  }
#endregion
#endregion


#region Attribute query

  /// <summary>
  /// Matches by runtime type, so if T is a base attribute type, any derived attribute counts.
  /// </summary>
  public static bool HasAttribute<T>(this WithNodeAttributes node) where T : SymbolTreeNodeAttribute
  {
    if (node == null)
    {
      throw new ArgumentNullException(nameof(node));
    }

    return node.NodeAttributes.Any(static attribute => attribute is T);
  }

  /// <summary>
  /// Returns the first T in NodeAttributes order; when nothing matches, attribute is set to null
  /// and the result is false.
  /// </summary>
  public static bool HasAttribute<T>(this WithNodeAttributes node, out T? attribute) where T : SymbolTreeNodeAttribute
  {
    ExceptionHelpers.ThrowIfNull(node, nameof(node));

    foreach (var item in node.NodeAttributes)
    {
      if (item is T typed)
      {
        attribute = typed;
        return true;
      }
    }

    attribute = null;
    return false;
  }

  /// <summary>
  /// Each type is searched separately, so a single attribute that is both a T1 and a T2 satisfies
  /// both checks.
  /// </summary>
  public static bool HasAttributes<T1, T2>(this WithNodeAttributes node)
    where T1 : SymbolTreeNodeAttribute
    where T2 : SymbolTreeNodeAttribute
  {
    return node == null
      ? throw new ArgumentNullException(nameof(node))
      : node.NodeAttributes.Any(static a => a is T1) && node.NodeAttributes.Any(static a => a is T2);
  }

  public static bool HasAttributes<T1, T2, T3>(this WithNodeAttributes node)
    where T1 : SymbolTreeNodeAttribute
    where T2 : SymbolTreeNodeAttribute
    where T3 : SymbolTreeNodeAttribute
  {
    return HasAttributes<T1, T2>(node) && node.NodeAttributes.Any(static a => a is T3);
  }

  /// <summary>
  /// Intersect yields distinct matches under the attributes' own equality, so the result is true
  /// only when every element of attributes is present and the list has no duplicates. For example,
  /// node [Folder] with list [Folder, Folder] gives 1 ≠ 2, which is false. An empty list gives 0 ==
  /// 0, which is true.
  /// </summary>
  public static bool HasAttributes(this WithNodeAttributes node, IList<SymbolTreeNodeAttribute> attributes)
  {
    if (node == null)
    {
      throw new ArgumentNullException(nameof(node));
    }

    if (attributes == null)
    {
      throw new ArgumentNullException(nameof(attributes));
    }

    return node.NodeAttributes.Intersect(attributes).Count() == attributes.Count;
  }


  /// <summary>
  /// Same first-match scan as the out overload of HasAttribute, but it returns the match typed as
  /// the base attribute, or null when there is none.
  /// </summary>
  public static SymbolTreeNodeAttribute? Where<T>(this WithNodeAttributes node) where T : SymbolTreeNodeAttribute
  {
    foreach (var attribute in node.NodeAttributes)
    {
      if (attribute is T)
      {
        return attribute;
      }
    }

    return null;
  }
#endregion


#region Attribute Combination
  /// <summary>
  /// Packs one node kind into a uint: bit 0 folder, bit 1 data hub, bit 2 local, bit 3 curve, bit 4
  /// chain, bit 5 inline formula, bit 6 data-source root, bit 7 market script, and bits 8–10 folder
  /// type. The constructor is private, so codes come only from the named fields and
  /// MakeLocalFolderCombination. Equals is the default struct field comparison on the single uint,
  /// which agrees with GetHashCode and lets CombinationKey use it.
  /// </summary>
  public readonly struct Combination
  {
    public static readonly Combination Regular_Symbol = new Combination(0);

    public static readonly Combination Regular_Folder = new Combination(1);

    public static readonly Combination MarketScript_Symbol = new Combination(0x80);
    public static readonly Combination MarketScript_Folder = new Combination(0x81);

    /// <summary>
    /// 0x80 | 8 gives 0x88; adding bit 0 gives 0x89, which MakeAttributes decodes to MarketScript,
    /// Curve, Folder.
    /// </summary>
    public static readonly Combination MarketScript_Curve_Symbol = new Combination(0x80 | 8);
    public static readonly Combination MarketScript_Curve_Folder = new Combination(0x80 | 8 | 1);

    public static readonly Combination MarketScript_InlineFormula = new Combination(0x20 | 0x80);
    public static readonly Combination MarketScript_InlineFormulaFolder = new Combination(0x20 | 0x80 | 1);
    public static readonly Combination Curve_Symbol = new Combination(8);
    public static readonly Combination Curve_Folder = new Combination(8 | 1);

    public static readonly Combination Local_Symbol = new Combination(4);
    public static readonly Combination Local_Folder = new Combination(4 | 1);
    public static readonly Combination Local_Curve_Symbol = new Combination(4 | 8);
    public static readonly Combination Local_Curve_Folder = new Combination(4 | 8 | 1);

    public static readonly Combination DataHub_Symbol = new Combination(2);
    /// <summary>
    /// 2 | 0x10 gives 0x12, which decodes to DataHub, Regular, Symbol, Chain, so chain nodes are
    /// symbols rather than folders.
    /// </summary>
    public static readonly Combination DataHub_SymbolChain = new Combination(2 | 0x10);
    public static readonly Combination DataHub_Folder = new Combination(2 | 1);

    /// <summary>
    /// 0x43 sets data-source root, data hub and folder together, so MakeAttributes emits DataHub,
    /// Regular, Folder and DataSourceRoot.
    /// </summary>
    public static readonly Combination DataHubSource_Root_Folder = new Combination(0x40 | 2 | 1);
    public static readonly Combination DataSourceRoot = new Combination(0x40);

    public override int GetHashCode()
    {
      return _attributes.GetHashCode();
    }

    public bool IsSymbol => !IsSet(__folderMask);
    public bool IsFolder => IsSet(__folderMask);

    /// <summary>
    /// The source checks compare all three source bits against one expected value. A code with two
    /// source bits set, such as 0x82, therefore reports none of IsMarketScript, IsDataHub or
    /// IsLocal.
    /// </summary>
    public bool IsMarketScript => IsSet(__sourceMask, __marketScriptMask);
    public bool IsDataHub => IsSet(__sourceMask, __dataHubMask);
    public bool IsLocal => IsSet(__sourceMask, __localMask);
    public bool IsDataSourceRoot => IsSet(__dataSourceRootMask);

    public bool IsChain => IsSet(__chainMask);
    public bool IsInlineFormula => IsSet(__inlineFormulaMask);

    public bool IsCurve => IsSet(__curveMask);
    /// <summary>
    /// __regularMask is 0, so this is true whenever the curve bit is clear, not only for the
    /// Regular_ codes. Local_Symbol (4), for example, is also regular.
    /// </summary>
    public bool IsRegular => IsSet(__curveMask, __regularMask);

    /// <summary>
    /// Reads bits 8–10 back as the enum. A local folder with folder type 3 is 0x305, and (0x305
    /// &amp; 0x700) &gt;&gt; 8 = 3.
    /// </summary>
    public CdhFolderType FolderType
    {
      get
      {
        uint folderType = _attributes & __folderTypeMask;  // Get the folderType part of the attributes
        uint result = folderType >> 8;
        return (CdhFolderType)result;
      }
    }

    /// <summary>
    /// The one-argument form needs every bit of mask set. The two-argument form needs the masked
    /// bits to equal check exactly, so a check of 0 tests that the bits are clear.
    /// </summary>
    private bool IsSet(uint mask) => (_attributes & mask) == mask;
    private bool IsSet(uint mask, uint check) => (_attributes & mask) == check;

    const uint __marketScriptMask = 1 << 7;
    const uint __regularMask = 0;
    const uint __folderMask = 1 << 0;
    const uint __dataHubMask = 1 << 1;
    const uint __localMask = 1 << 2;
    const uint __curveMask = 1 << 3;
    const uint __chainMask = 1 << 4;
    const uint __inlineFormulaMask = 1 << 5;
    const uint __dataSourceRootMask = 1 << 6;
    const uint __folderTypeMask = 0x7 << 8;    // bits 8-10
    const uint __sourceMask = __marketScriptMask | __dataHubMask | __localMask;

    private Combination(uint attributes)
    {
      _attributes = attributes;
    }

    private readonly uint _attributes;

    /// <summary>
    /// ORs the folder type, shifted into bits 8–10, onto Local_Folder (5). FolderType reads back
    /// only the low three bits, so values above 7 do not round-trip.
    /// </summary>
    public static Combination MakeLocalFolderCombination(CdhFolderType folderType)
    {
      uint ft = (uint)folderType;
      uint ft_bits = ft << 8;
      return new Combination(Combination.Local_Folder._attributes | ft_bits);
    }
  }

#endregion


#region Attributes cache
  public static class AttributesCache
  {
    /// <summary>
    /// MakeAttributes runs and is materialised on every call, including cache hits, because
    /// GetOrAdd is given a ready value. On a hit the fresh array is discarded and the stored one is
    /// returned, so all callers with an equal key share one array instance. Concurrent first calls
    /// can each build an array, but all of them receive whichever one was stored.
    /// </summary>
    public static ReadOnlyArray<SymbolTreeNodeAttribute> GetAttributes(Combination combination, string? namespc = null)
    {
      ExceptionHelpers.ThrowIfNull(_cache, "Cache");

      CombinationKey key = new CombinationKey(combination, namespc);
      var retrievedValue = MakeAttributes(combination, namespc).ToReadOnlyArray();
      var foundValue = _cache.GetOrAdd(key, retrievedValue);

      return foundValue;
    }


    /// <summary>
    /// Emits attributes in a fixed order: source (DataHub, Local, MarketScript), then Regular or
    /// Curve, then Folder or Symbol, then InlineFormula, Chain and DataSourceRoot, and last the
    /// folder type. Exactly one of Regular or Curve and exactly one of Folder or Symbol is always
    /// present. Iteration is lazy, so nothing is built until GetAttributes calls ToReadOnlyArray.
    /// </summary>
    private static IEnumerable<SymbolTreeNodeAttribute> MakeAttributes(Combination combination, string? ns = null)
    {
      if (combination.IsDataHub)
      {
        // Each build creates a new DataHubNodeAttribute carrying ns; the shared DataHub singleton
        // with its null namespace is not used here.
        yield return MakeDataHubAttribute(ns);
      }

      if (combination.IsLocal)
      {
        yield return Local;
      }

      if (combination.IsMarketScript)
      {
        yield return MarketScript;
      }

      if (combination.IsRegular)
      {
        yield return Regular;
      }
      else if (combination.IsCurve)
      {
        yield return Curve;
      }

      if (combination.IsFolder)
      {
        yield return Folder;
      }
      else
      {
        yield return Symbol;
      }

      if (combination.IsInlineFormula)
      {
        yield return InlineFormula;
      }

      if (combination.IsChain)
      {
        yield return Chain;
      }

      if (combination.IsDataSourceRoot)
      {
        yield return DataSourceRoot;
      }

      // Folder-type bits that decode to anything outside the six listed values fall to
      // FolderType_None. The reference check below suppresses that sentinel, so no folder-type
      // entry is added for them.
      var folderTypeAttribute =
          combination.FolderType switch
          {
            CdhFolderType.Root => FolderType_Root,
            CdhFolderType.Category => FolderType_Category,
            CdhFolderType.Dashboard => FolderType_Dashboard,
            CdhFolderType.DgSymbol => FolderType_DgSymbol,
            CdhFolderType.ChSymbol => FolderType_ChSymbol,
            CdhFolderType.Folder => FolderType_Folder,
            _ => FolderType_None
          };
      if (!ReferenceEquals(folderTypeAttribute, FolderType_None))
      {
        yield return folderTypeAttribute;
      }
    }

    private static SymbolTreeNodeAttribute MakeDataHubAttribute(string? namespc)
    {
      return new DataHubNodeAttribute(namespc);
    }
  }



  /// <summary>
  /// Cache key that pairs a Combination with a namespace. Only data-hub lookups pass a namespace,
  /// so other keys differ by combination alone.
  /// </summary>
  class CombinationKey
  {
    public CombinationKey(Combination combination, string? namespc = null)
    {
      _combination = combination;
      _namespace = namespc;
    }

    /// <summary>
    /// A null namespace and an empty one share the combination's hash. Equals compares them
    /// ordinally and keeps them apart, though, so DataHub_Symbol with "" and with null gets two
    /// arrays whose DataHub entries carry "" and null respectively.
    /// </summary>
    public override int GetHashCode()
    {
      if (!string.IsNullOrEmpty(_namespace))
      {
        return HashCodeUtils.Combine(_combination.GetHashCode(), _namespace.GetHashCode());
      }
      else
      {
        return _combination.GetHashCode();
      }
    }

    public override bool Equals(object? obj)
    {
      return obj is CombinationKey other
        && _combination.Equals(other._combination)
        && string.Equals(_namespace, other._namespace);
    }

    private readonly Combination _combination;
    private readonly string? _namespace;
  }

  /// <summary>
  /// Nothing in this class removes entries, so the cache grows by one entry for each distinct
  /// combination and namespace pair requested.
  /// </summary>
  private static readonly ConcurrentDictionary<CombinationKey, ReadOnlyArray<SymbolTreeNodeAttribute>> _cache = new ConcurrentDictionary<CombinationKey, ReadOnlyArray<SymbolTreeNodeAttribute>>();
#endregion

#region Public items
  public static SymbolTreeNodeAttribute MarketScript { get; } = new MarketScriptNodeAttribute();

  public static SymbolTreeNodeAttribute Local { get; } = new LocalNodeAttribute();

  public static SymbolTreeNodeAttribute DataHub { get; } = new DataHubNodeAttribute();

  public static SymbolTreeNodeAttribute DataSourceRoot { get; } = new DataSourceRootNodeAttribute();

  public static SymbolTreeNodeAttribute Curve { get; } = new CurveNodeAttribute();

  public static SymbolTreeNodeAttribute Symbol { get; } = new SymbolNodeAttribute();
  public static SymbolTreeNodeAttribute Folder { get; } = new FolderNodeAttribute();

  /// <summary>
  /// MakeAttributes never yields Root or the DataHub singleton above; in this class they reach a
  /// node only through Get.
  /// </summary>
  public static SymbolTreeNodeAttribute Root { get; } = new RootNodeAttribute();

  public static SymbolTreeNodeAttribute Chain { get; } = new ChainNodeAttribute();
  public static SymbolTreeNodeAttribute InlineFormula { get; } = new InlineFormulaNodeAttribute();

  public static SymbolTreeNodeAttribute Regular { get; } = new RegularNodeAttribute();

  /// <summary>
  /// FolderType_None is the sentinel that MakeAttributes compares by reference, and that builder
  /// never emits it.
  /// </summary>
  public static SymbolTreeNodeAttribute FolderType_None = new CdhFolderTypeNodeAttribute(CdhFolderType.None);
  public static SymbolTreeNodeAttribute FolderType_Root = new CdhFolderTypeNodeAttribute(CdhFolderType.Root);
  public static SymbolTreeNodeAttribute FolderType_Category = new CdhFolderTypeNodeAttribute(CdhFolderType.Category);
  public static SymbolTreeNodeAttribute FolderType_Dashboard = new CdhFolderTypeNodeAttribute(CdhFolderType.Dashboard);
  public static SymbolTreeNodeAttribute FolderType_DgSymbol = new CdhFolderTypeNodeAttribute(CdhFolderType.DgSymbol);
  public static SymbolTreeNodeAttribute FolderType_ChSymbol = new CdhFolderTypeNodeAttribute(CdhFolderType.ChSymbol);
  public static SymbolTreeNodeAttribute FolderType_Folder = new CdhFolderTypeNodeAttribute(CdhFolderType.Folder);
#endregion


#region Attribute classes

  /// <summary>
  /// Each marker class like this holds no state beyond a constant Name equal to its
  /// TreeNodeAttribute argument; the query methods above find these classes by type.
  /// </summary>
  [TreeNodeAttribute("MarketScript")]
  public sealed class MarketScriptNodeAttribute : SymbolTreeNodeAttribute
  {
    const string AttributeName = "MarketScript";

    public override string Name => AttributeName;
  }


  [TreeNodeAttribute("Local")]
  public sealed class LocalNodeAttribute : SymbolTreeNodeAttribute
  {
    const string AttributeName = "Local";

    public override string Name => AttributeName;
  }


  [TreeNodeAttribute("DataHub")]
  public sealed class DataHubNodeAttribute : SymbolTreeNodeAttribute
  {
    const string AttributeName = "DataHub";

    /// <summary>
    /// Namespace has a private setter and is assigned only here, so it keeps the value given at
    /// construction.
    /// </summary>
    public DataHubNodeAttribute(string? namespc = null)
    {
      Namespace = namespc;
    }

    public string? Namespace { get; private set; }

    public override string Name => AttributeName;
  }


  [TreeNodeAttribute("DataSourceRoot")]
  public sealed class DataSourceRootNodeAttribute : SymbolTreeNodeAttribute
  {
    const string AttributeName = "DataSourceRoot";

    public override string Name => AttributeName;
  }


  [TreeNodeAttribute("Curve")]
  public sealed class CurveNodeAttribute : SymbolTreeNodeAttribute
  {
    const string AttributeName = "Curve";

    public override string Name => AttributeName;
  }


  [TreeNodeAttribute("Symbol")]
  public sealed class SymbolNodeAttribute : SymbolTreeNodeAttribute
  {
    const string AttributeName = "Symbol";

    public override string Name => AttributeName;
  }


  [TreeNodeAttribute("Folder")]
  public sealed class FolderNodeAttribute : SymbolTreeNodeAttribute
  {
    const string AttributeName = "Folder";

    public override string Name => AttributeName;
  }


  [TreeNodeAttribute("Root")]
  public sealed class RootNodeAttribute : SymbolTreeNodeAttribute
  {
    const string AttributeName = "Root";

    public override string Name => AttributeName;
  }


  [TreeNodeAttribute("Chain")]
  public sealed class ChainNodeAttribute : SymbolTreeNodeAttribute
  {
    const string AttributeName = "Chain";

    public override string Name => AttributeName;
  }


  [TreeNodeAttribute("InlineFormula")]
  public sealed class InlineFormulaNodeAttribute : SymbolTreeNodeAttribute
  {
    const string AttributeName = "InlineFormula";

    public override string Name => AttributeName;
  }


  [TreeNodeAttribute("Regular")]
  public sealed class RegularNodeAttribute : SymbolTreeNodeAttribute
  {
    const string AttributeName = "Regular";

    public override string Name => AttributeName;
  }


  [TreeNodeAttribute("FolderType")]
  public sealed class CdhFolderTypeNodeAttribute : SymbolTreeNodeAttribute
  {
    const string __attributeName = "FolderType";

    public CdhFolderTypeNodeAttribute(CdhFolderType value)
    {
      Value = value;
    }

    public override string Name => __attributeName;

    public CdhFolderType Value { get; }

    /// <summary>
    /// Enum.TryParse is case-sensitive here and also accepts numeric strings. The method matches
    /// only when the parsed value equals Value, so "Dashboard" matches FolderType_Dashboard and
    /// unparseable text returns false.
    /// </summary>
    protected override bool MatchesState(string state)
    {
      return Enum.TryParse<CdhFolderType>(state, out var v) && (Value == v);
    }
  }

#endregion
}
