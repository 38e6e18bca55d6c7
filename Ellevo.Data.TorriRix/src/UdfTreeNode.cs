/*
 * Represents a folder in the tree of user-defined formulas. It fetches its child formulas and
 * folders through MarketScriptQueries, keyed by its Id, and wraps formulas as leaves and
 * subfolders as further nodes of this type. Each child folder gets the same leaf filter and
 * owner-namespace getter, so both apply across the whole subtree. Visibility decides whether
 * formulas or folders may be created here, and it is also the first key when nodes are ordered.
 */
using System;
using Ellevo.Connectivity.IpcClient;
using QuadeRex;
using QuadeRex.Authentication;
using QuadeRex.Collections;
using QuadeRex.Functional;

namespace Ellevo.Data.TorriRix;

internal class UdfTreeNode
    : GuidSymbolTreeNodeBase<UserDefinedFormulaInfo, UserDefinedFormulaLeaf, UserDefinedFormulaFolderInfo,
        UdfTreeNode>, UserDefinedFormulaFolderInfo, WithOriginalId, IComparable<UdfTreeNode>
{
    private readonly Suid? _id;
    private readonly UserDefinedFormulaVisibility _visibility;
    /// <summary>
    /// Both constructors replace a null filter with a default delegate, so IsLeafFilteredIn never
    /// invokes null.
    /// </summary>
    private readonly Func<UserDefinedFormulaInfo, bool> _leafFilter;
    /// <summary>
    /// Invoked at sort time, so each sort uses the owner namespace current at that moment; when the
    /// getter is null the comparer receives null.
    /// </summary>
    private readonly Func<string?>? _ownerNamespaceGetter;

    public UdfTreeNode(
        SymbolTreeNodeBase parent, UserDefinedFormulaFolderInfo? info,
        Func<UserDefinedFormulaInfo, bool>? leafFilter, Func<string?>? ownerNamespaceGetter)
        : base(parent, info)
    {
        this._id = info?.Id;
        this._visibility = info?.Visibility ?? UserDefinedFormulaVisibility.Private;
        this._leafFilter = leafFilter ?? Functions.Delegates<UserDefinedFormulaInfo>.Tautology;
        this._ownerNamespaceGetter = ownerNamespaceGetter;
        this.Namespace = info?.Namespace ?? null;
        this.NodeAttributes = info!.NodeAttributes;
    }

    protected UdfTreeNode(
        SymbolTreeNodeBase parent, string? name, Suid? id, UserDefinedFormulaVisibility visibility,
        Func<UserDefinedFormulaInfo, bool>? leafFilter, Func<string?>? ownerNamespaceGetter,
        ReadOnlyArray<SymbolTreeNodeAttribute> nodeAttributes)
        : base(parent, name)
    {
        this._id = id;
        this._visibility = visibility;
        this._leafFilter = leafFilter ?? Functions.Delegates<UserDefinedFormulaInfo>.Tautology;
        this._ownerNamespaceGetter = ownerNamespaceGetter;
        this.Namespace = null;
        this.NodeAttributes = nodeAttributes;
    }

    protected internal override Suid? Id => this._id;

    /// <summary>
    /// Creation is allowed only in Private folders; any other visibility blocks new formulas and
    /// folders here.
    /// </summary>
    public override bool CanCreateFormula => this._visibility == UserDefinedFormulaVisibility.Private;
    public override bool CanCreateFolder => this._visibility == UserDefinedFormulaVisibility.Private;
    public override bool IsUserPermissioned => true;

    public override UserDefinedFormulaVisibility? Visibility => this._visibility;
    public string? Namespace { get; }
    public override ReadOnlyArray<SymbolTreeNodeAttribute> NodeAttributes { get; }

    public override UserDefinedFormulaVisibility? UdfVisibility => this.Visibility;

    protected override bool IsLeafFilteredIn(UserDefinedFormulaInfo leafInfo) => this._leafFilter.Invoke(leafInfo);

    protected override UserDefinedFormulaLeaf MakeLeafImpl(UserDefinedFormulaInfo formulaInfo) => new (formulaInfo);

    /// <summary>
    /// Handing down this node's filter and namespace getter makes every descendant filter and sort
    /// the same way.
    /// </summary>
    protected override UdfTreeNode MakeFolderImpl(UserDefinedFormulaFolderInfo folderInfo) 
        => new (this, folderInfo, this._leafFilter, this._ownerNamespaceGetter);

    protected override IAsyncQueryResult<UserDefinedFormulaInfo> GetLeaves() => MarketScriptQueries.GetFormulas(this.Connection, this.Id);

    protected override IAsyncQueryResult<UserDefinedFormulaFolderInfo> GetFolders()
        => MarketScriptQueries.GetFolders(this.Connection, this.Id);

    protected override void UpdateLeaf(UserDefinedFormulaLeaf formulaLeaf, UserDefinedFormulaInfo formulaInfo, bool fullCopy = false)
    {
        if (fullCopy)
        {
            formulaLeaf.CopyFrom(formulaInfo);
        }
        else
        {
            formulaLeaf.UpdateFrom(formulaInfo);
        }
    }

    /// <summary>
    /// A folder is unchanged when its Name matches exactly and its visibility matches. A null
    /// visibility in the incoming info is read as Private, the same default the public constructor
    /// uses, so a Private folder against info with null visibility counts as equal.
    /// </summary>
    protected override bool EqualFolderProperties(UdfTreeNode folder, UserDefinedFormulaFolderInfo folderInfo)
        => string.Equals(folder.Name, folderInfo.Name)
           && folder._visibility == folderInfo.Visibility.GetValueOrDefault(UserDefinedFormulaVisibility.Private);

    protected override void SortFolders(UdfTreeNode[] folders)
    {
        // Through array covariance this is the same array instance, so the sort reorders folders
        // in place.
        UserDefinedFormulaFolderInfo[] array = folders;
        Array.Sort(array, new FormulaUtilities.FormulaFolderComparer(this._ownerNamespaceGetter?.Invoke()));
    }

    public int CompareTo(UdfTreeNode? other)
    {
        // Any node sorts after null.
        if (other == null)
        {
            return 1;
        }

        if (ReferenceEquals(this, other))
        {
            return 0;
        }

        // Ordering is by the underlying visibility value first. If this node's value is lower, the
        // difference is negative and Sign gives -1 whatever the gap. A culture-sensitive name
        // comparison breaks ties.
        var r = Math.Sign((int)this._visibility - (int)other._visibility);
        
        if (r == 0)
        {
            r = string.Compare(this.Name, other.Name);
        }
        
        return r;
    }
}
