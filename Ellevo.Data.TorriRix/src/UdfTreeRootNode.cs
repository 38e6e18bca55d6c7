/*
 * Acts as the top of the user-defined formula tree and holds back child loading until it knows
 * whether the user is entitled to formulas. The user is entitled when the enabled-components map
 * holds the key "UDF". That answer is either passed in or read from the map. If the map is not yet
 * stable, the first request for children enqueues a fetch on the sync context that waits for the
 * map to settle. _enablementsFetchState keeps that fetch from being queued twice.
 */
using System;
using System.ComponentModel;
using System.Threading;
using Ellevo.Connectivity.IpcClient;
using QuadeRex;
using QuadeRex.Collections;
using QuadeRex.Functional;

namespace Ellevo.Data.TorriRix;

internal class UdfTreeRootNode : UdfTreeNode
{
    public const string DefaultName = "User Defined Formulas";

    private readonly PerThreadLiveMap<string, string?>? _enabledComponents;
    /// <summary>
    /// 0 means idle, 1 means a fetch is queued, and 2 means the node is reading or waiting on the
    /// map; Interlocked transitions let only one caller move it from 0 to 1.
    /// </summary>
    private int _enablementsFetchState;
    /// <summary>
    /// Null while the entitlement is unknown; IsUserPermissioned reports false until it is set.
    /// </summary>
    private bool? _isPermissioned;

    public UdfTreeRootNode(
        SymbolTreeNodeBase symbolTreeRootNode, PerThreadLiveMap<string, string?> enabledComponents,
        Func<UserDefinedFormulaInfo, bool>? leafFilter, Func<string?>? ownerNamespaceGetter)
        : base(
            symbolTreeRootNode, DefaultName, null, UserDefinedFormulaVisibility.Private,
            leafFilter, ownerNamespaceGetter, NodeAttributeProviders.MarketScript.FolderAttributes)
    {
        if (enabledComponents == null)
        {
            throw new ArgumentNullException(nameof(enabledComponents));
        }
        this._enabledComponents = enabledComponents;
        // A stable map settles the entitlement here; otherwise it stays null, and nothing
        // subscribes to the map until children are first needed.
        var components = this._enabledComponents.Value;
        this._isPermissioned = components.IsStable() ? CheckIsPermissioned(components) : (bool?)null;
    }

    public UdfTreeRootNode(
        SymbolTreeNodeBase symbolTreeRootNode, bool isPermissioned,
        Func<UserDefinedFormulaInfo, bool>? leafFilter, Func<string?>? ownerNamespaceGetter)
        : base(symbolTreeRootNode, DefaultName, null, UserDefinedFormulaVisibility.Private,
               leafFilter, ownerNamespaceGetter, NodeAttributeProviders.MarketScript.FolderAttributes)
    {
        this._enabledComponents = null;
        this._isPermissioned = isPermissioned;
    }

    public override bool IsUserPermissioned => this._isPermissioned ?? false;

    public override bool CanCreateFolder => this.IsUserPermissioned;
    public override bool CanCreateFormula => this.IsUserPermissioned;

    public override void ChildrenAreNeeded()
    {
        // While the entitlement is unknown, children are not loaded; loading starts later from
        // InitiateChildNodeDownloadIfPermissioned.
        if (_isPermissioned == null!)
        {
            this.TryEnqueueFetchPermissions();
        }
        else
        {
            base.ChildrenAreNeeded();
        }
    }

    private void FetchPermissions()
    {
        try
        {
            // The entitlement may have been settled between enqueueing and running, in which case
            // nothing is fetched.
            if (this._isPermissioned == null!)
            {
                this.ChangeState(SynchronizationStatus.Unavailable, null);
                this.FetchEnabledComponents();
            }
        }
        finally
        {
            // Resets to idle only if the state is still 1. If FetchEnabledComponents moved it to
            // 2, the node is waiting for the map, and the state stays 2 so no second fetch is
            // queued.
            Interlocked.CompareExchange(ref this._enablementsFetchState, 0, 1);
        }
    }

    private bool TryEnqueueFetchPermissions()
    {
        if (Interlocked.CompareExchange(ref this._enablementsFetchState, 1, 0) == 0)
        {
            this.SyncContext.Enqueue(FetchPermissions);
            return true;
        }
        else
        {
            return false;
        }
    }

    private void InitiateChildNodeDownloadIfPermissioned(LiveMap<string, string?> enabledComponents)
    {
        try
        {
            // Without the "UDF" key the node gets empty children and status Allowed, so it ends
            // settled and empty instead of Unavailable.
            if (enabledComponents.ContainsKey("UDF"))
            {
                this._isPermissioned = true;

                this.FetchData();
            }
            else
            {
                this._isPermissioned = false;

                this.ChangeState( 
                    EmptyArray<ISymbolTreeNode>.Instance, 
                    EmptyArray<SymbolTreeLeaf>.Instance, 
                    SynchronizationStatus.Allowed,
                    null,
                    false);
            }
        }
        finally
        {
            // Unlike FetchPermissions, this resets unconditionally, ending the wait that began
            // when the state moved to 2.
            Interlocked.Exchange(ref this._enablementsFetchState, 0);
        }
    }

    private void OnEnabledComponentsPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if (WithSynchronizationStatusHelpers.StatusPropertyArgs.MatchesWith(e, true))
        {
            var updatedLiveMap = (LiveMap<string, string?>)sender;

            if (updatedLiveMap.IsStable())
            {
                // Unsubscribing first means the decision is made once, even if the map raises
                // further status changes.
                updatedLiveMap.PropertyChanged -= this.OnEnabledComponentsPropertyChanged;

                this.InitiateChildNodeDownloadIfPermissioned(updatedLiveMap);
            }
        }
    }

    private bool CheckIsPermissioned(LiveMap<string, string?>? enabledComponents)
    {
        return enabledComponents != null && enabledComponents.ContainsKey("UDF");
    }

    private void FetchEnabledComponents()
    {
        if (this._enabledComponents == null)
        {
            return;
        }

        // Moves the state from queued to fetching; if it is not 1, the call did not come through a
        // queued fetch and does nothing.
        if (Interlocked.CompareExchange(ref this._enablementsFetchState, 2, 1) == 1)
        {
            var enabledComponents = this._enabledComponents.Value;

            if (enabledComponents.IsStable())
            {
                this.InitiateChildNodeDownloadIfPermissioned(enabledComponents);
            }
            else
            {
                if (enabledComponents.IsError())
                {
                    enabledComponents.Refresh();
                }

                //wait for changes
                enabledComponents.PropertyChanged += this.OnEnabledComponentsPropertyChanged;
                // While waiting, the node mirrors the map's status and error message.
                this.ChangeState(enabledComponents.Status, enabledComponents.ErrorMessage);
            }
        }
    }
}
