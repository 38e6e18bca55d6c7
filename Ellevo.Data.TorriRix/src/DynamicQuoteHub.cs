/*
 * Subscribes one symbol entity to live quotes and serves one PerContextQuote per synchronization
 * context. Construction starts a chain of stages, each following a status source: symbol
 * resolution, then the field set chosen from the resolution (FID group, formula or default), then
 * the quote subscription built from that set's FieldsPackage. Each step may finish at once or
 * later in a PropertyChanged handler that first checks the event comes from the current stage.
 * Until the quote exists, per-context quotes get records built from the current stage; after that
 * the LiveDynamicQuote pushes records itself. State changes run on the captured context, and each
 * new per-context quote adds a hub reference that its release removes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using Ellevo.Connectivity.AvalancheClient;
using Ellevo.Connectivity.IpcClient;
using QuadeRex;
using QuadeRex.Authentication;
using QuadeRex.Collections;
using QuadeRex.Diagnostics;


namespace Ellevo.Data.TorriRix
{
    internal sealed partial class DynamicQuoteHub : RefCountedImpl
    {
        private static readonly object                               _lock                = new object();
        private static          ReadOnlyArray<QuoteViewColumnSpec> _defaultColumns = null;

        /// <summary>
        /// Empty column list shared by all hubs, created on first use with double-checked locking
        /// on _lock.
        /// </summary>
        public  static          ReadOnlyArray<QuoteViewColumnSpec> DefaultColumns {
            get {
                if (_defaultColumns == null) {
                    lock (_lock) {
                        if (_defaultColumns == null) {
                            _defaultColumns = new QuoteViewColumnSpec[ 0 ];
                        }
                    }
                }

                return _defaultColumns;
            }
        }


        private readonly GvIpcMarketConnection   _marketConnection;
        private readonly AsyncServerConnection _asyncConnection;

        // Elements are accessible from any thread but are
        // expected to be instantiated and updated in context
        // of _captureContext only.
        //
        private readonly FieldInfoCache                       _fieldInfoCache;
        /// <summary>
        /// Locked while iterated or changed; no two entries share a context.
        /// </summary>
        private readonly List< PerContextQuote >            _perContextQuotes;

        private SymbolEntity  _symbolEntity;
        private string        _subscriptionSymbol;
        private string        _description;
        private string        _securityType;
        private TimeZoneInfo _publisherTimeZone;
        private LiveDynamicQuote _quote;

        /// <summary>
        /// The stage the hub is waiting on; its StatusSource decides which event senders are still
        /// acted on.
        /// </summary>
        private Stage? _currentStage;

        /// <summary>Captured synchronization context.</summary>
        private readonly SyncContextKey  CapturedContext;


        #region Construction


        /// <summary>
        /// The entity is cloned, so the hub works on its own copy. Only a FieldInfoCache obtained
        /// from CreateFieldInfoCache is accepted, and a captured context is required, defaulting to
        /// the current one.
        /// </summary>
        public DynamicQuoteHub( GvIpcMarketConnection  marketConnection,
                                IFieldInfoCache        fieldInfoCache,
                                AsyncServerConnection  asyncConnection,
                                SymbolEntity           symbolEntity,
                                Action                 onReleasedCallback,
                                ReleasingCallback      onReleasingCallback = null,
                                SyncContextKey         capturedContext = null)
            : base( onReleasedCallback, onReleasingCallback )
        {
            this._asyncConnection =
                    asyncConnection
                            ?? throw new ArgumentNullException( nameof(asyncConnection) );
            this._marketConnection =
                    marketConnection
                            ?? throw new ArgumentNullException( nameof(marketConnection) );
            this._symbolEntity = ( symbolEntity
                                           ?? throw new ArgumentNullException(
                                                   nameof(symbolEntity) ) ).Clone();

            this._fieldInfoCache = fieldInfoCache as FieldInfoCache
                                  ?? throw new InvalidOperationException(
                                          "Unexpected implementing type for " +
                                          nameof(IFieldInfoCache) +
                                          ". Expected FieldInfoCache but got " +
                                          ( fieldInfoCache?.GetType().FullName ?? "<null>" ) );
            this.CapturedContext =
                    capturedContext
                            ?? SyncContextKey.Current;
            if( this.CapturedContext == null )
                throw new NotSupportedException(
                        $"{nameof(DynamicQuoteHub)} cannot operate without a captured synchronization context." );

            this._perContextQuotes =
                    new List< PerContextQuote >();

            Stage? currentStage;
            // A non-subscribable entity never subscribes; its per-context quotes see only the
            // faulted stage.
            if( this.Entity is Subscribable ) {
                // Attempt subscription asynchronously.
                currentStage =
                        this.StartSymbolResolution( this._marketConnection ) ?? Stage.GenericError( $"Subscription to Quote for {this.Entity} failed." );
            } else {
                currentStage =
                        Stage.GenericError( "Non-subscribable symbol entity: " + this.Entity );
            }
            this._currentStage = currentStage;
        }

        #endregion

        #region Internal properties

        private SymbolEntity Entity {
            get {
                return this._symbolEntity;
            }
            set {
                if( value == null )
                    throw new NullReferenceException( "Symbol entity must never be set to null." );
                if( !( value is Subscribable ) )
                    throw new NotSupportedException( $"Non-subscribable symbol entity: {value}" );

                this._symbolEntity = value;
            }
        }

        /// <summary>
        /// These getters return empty or UTC until resolution sets a value, and the setters reject
        /// null.
        /// </summary>
        private String Description {
            get {
                return this._description ?? String.Empty;
            }
            set {
                this._description = value ?? throw new NullReferenceException( "Description must never be set to null." );
            }
        }

        private string SecurityType {
            get {
                return this._securityType ?? String.Empty;
            }
            set {
                this._securityType = value ?? throw new NullReferenceException( "Security type must never be set to null." );
            }
        }

        private TimeZoneInfo PublisherTimeZone {
            get {
                return this._publisherTimeZone ?? TimeZoneInfo.Utc;
            }
            set {
                this._publisherTimeZone = value ?? throw new NullReferenceException( "Publisher time zone must never be set to null." );
            }
        }

        #endregion


        #region Symbol resolution


        /// <summary>
        /// A Ready result is handled at once; otherwise the hub listens for status changes and the
        /// resolution result becomes the current stage.
        /// </summary>
        private Stage? StartSymbolResolution( GvIpcMarketConnection marketConnection )
        {
            SymbolResolutionResult symbolResolutionResult = marketConnection.Resolve( this.Entity );
            if( symbolResolutionResult.Status == SynchronizationStatus.Ready ) {
                // Was resolved synchronously.
                return this.HandleSymbolResolutionResult( symbolResolutionResult );
            } else {
                symbolResolutionResult.PropertyChanged +=
                        this.OnSymbolResolutionResultPropertyChanged;
                return Stage.From( symbolResolutionResult );
            }
        }

        /// <summary>
        /// Ignores senders other than the current stage's source and any property change that does
        /// not match the status one. On Ready it unsubscribes and moves to the next stage;
        /// otherwise it copies the latest status. Either way the per-context quotes are refreshed.
        /// </summary>
        private void OnSymbolResolutionResultPropertyChanged( object                       sender,
                                                              PropertyChangedEventArgs e )
        {
            if( !this.CheckIsValidState() )
                return;
            if( sender == this._currentStage?.StatusSource
                && NotifyPropertyChangedHelpers.MatchesWith( WithSynchronizationStatusHelpers.StatusPropertyArgs,
                                                             e,
                                                             true ) ) {
                var symbolResolutionResult = (SymbolResolutionResult)sender;
                if( symbolResolutionResult.Status == SynchronizationStatus.Ready ) {
                    symbolResolutionResult.PropertyChanged -=
                            this.OnSymbolResolutionResultPropertyChanged;
                    this._currentStage = this.HandleSymbolResolutionResult( symbolResolutionResult );
                } else {
                    this.UpdateCurrentStageStatus( symbolResolutionResult );
                }
                this.UpdatePerThreadViews();
            }
        }

        /// <summary>
        /// A null IsValidSymbol counts as invalid. A valid symbol adopts the resolved name,
        /// description, security type and time zone (defaulting to empty and UTC) and then starts
        /// the field-set step; an invalid one ends in a faulted stage tied to the resolution
        /// result.
        /// </summary>
        private Stage? HandleSymbolResolutionResult( SymbolResolutionResult symbolResolutionResult )
        {
            if( symbolResolutionResult.IsValidSymbol == true ) {
                this.EnsureUpdatedSymbolEntity( symbolResolutionResult.Symbol );

                this.Description = symbolResolutionResult?.TryGetDescription() ?? String.Empty;
                this.SecurityType = symbolResolutionResult?.TryGetSecurityType() ?? String.Empty;
                this.PublisherTimeZone = symbolResolutionResult?.TryGetTimeZone() ?? TimeZoneInfo.Utc;

                String symbol = this.Entity.TryRender();
                if( String.IsNullOrEmpty( symbol ) ) {
                    return Stage.GenericError( "Unable to subscribe Quote: Invalid symbol name after resolution." );
                }
                return this.StartFieldSetQuery( symbol, symbolResolutionResult );
            } else {
                return Stage.FromError( symbolResolutionResult, $"Not a valid symbol: {this.Entity}" );
            }
        }

        /// <summary>
        /// Replaces the entity only when the resolved name is non-empty and differs, by ordinal
        /// comparison, from the current rendering.
        /// </summary>
        private void EnsureUpdatedSymbolEntity( string resolvedSymbolName )
        {
            if( String.IsNullOrEmpty( resolvedSymbolName ) )
                return;

            string symbolName = this.Entity.TryRender();
            if( !String.Equals( resolvedSymbolName, symbolName ) )
                this.Entity = this.Entity.ReplaceExpression( resolvedSymbolName );
        }


        /// <summary>
        /// Chooses the field set: the FID group from the resolution if there is one, else a formula
        /// set keyed by the resolved name when the entity is a formula, else the default set. A
        /// package already cached for the chosen set skips the server request and subscribes at
        /// once.
        /// </summary>
        private Stage? StartFieldSetQuery( String resolvedSymbolName, SymbolResolutionResult symbolResolutionResult )
        {
            Stage? GetNextStage( FieldSetId nextFieldSetId )
            {
                if( this._fieldInfoCache.TryGetFieldsPackage( nextFieldSetId, out FieldsPackage fieldsPackage ) ) {
                    return this.SubscribeQuote( resolvedSymbolName, fieldsPackage );
                }
                FieldSet fieldSet = this._marketConnection.GetFieldSet( nextFieldSetId, this.CapturedContext );
                return this.StartFieldSetQueryInternal( fieldSet );
            }

            if( FieldSetCache.TryGetFidGroupFromResolutionResult( symbolResolutionResult, out string fidGroup ) ) {
                // Resolved as FIDGROUP
                var fieldSetId = new FidGroupFieldSetHub.SetId( fidGroup );
                return GetNextStage( fieldSetId );
            } else if( FormulaUtilities.IsFormulaType( this.Entity ) ) {
                // Resolved as FORMULA
                var fieldSetId = new FormulaFieldSetHub.SetId( resolvedSymbolName );
                return GetNextStage( fieldSetId );
            } else {
                // If no FIDGROUP is specified or resolved (for equities), we default to the system's default set.
                TraceExt.TraceInfo( "Dynamic Quote",
                                    $"FID Group name for {this.Entity} was not specified: " +
                                    $"attempting to use 'default' set." );
                var fieldSetId = DefaultFieldSetId.Instance;
                return GetNextStage( fieldSetId );
            }
        }



        /// <summary>
        /// A Ready field set is handled at once; otherwise the hub listens for its status and the
        /// set becomes the current stage.
        /// </summary>
        private Stage? StartFieldSetQueryInternal( FieldSet fieldSet )
        {
            if( fieldSet.Status == SynchronizationStatus.Ready ) {
                return this.HandleFieldSetResult( fieldSet );
            }
            fieldSet.PropertyChanged += this.OnFieldSetPropertyChanged;
            return Stage.From( fieldSet );
        }

        private void OnFieldSetPropertyChanged( object                       sender,
                                                PropertyChangedEventArgs e )
        {
            if( !this.CheckIsValidState() )
                return;
            if( sender == this._currentStage?.StatusSource
                && NotifyPropertyChangedHelpers.MatchesWith( WithSynchronizationStatusHelpers.StatusPropertyArgs,
                                                             e,
                                                             true ) ) {
                var fieldSet = (FieldSet)sender;
                if( fieldSet.Status == SynchronizationStatus.Ready ) {
                    fieldSet.PropertyChanged -= this.OnFieldSetPropertyChanged;
                    this._currentStage = this.HandleFieldSetResult( fieldSet );
                } else {
                    this.UpdateCurrentStageStatus( fieldSet );
                }
                this.UpdatePerThreadViews();
            }
        }

        /// <summary>
        /// Once the quote exists, further field-set results are ignored. Only fields that support
        /// queries are used, and with none the stage faults; otherwise the package is fetched or
        /// built in the shared cache under the set's own id.
        /// </summary>
        private Stage? HandleFieldSetResult( FieldSet fieldSet )
        {
            if( this._quote != null ) {
                return Stage.From( this._quote );
            }

            FieldSpec[] fieldSpecs =
                    FieldSetHelpers.GetFieldsFor( fieldSet, FieldQueryTypeSupport.Query )
                                   .ToArray();
            if( fieldSpecs.Length == 0 ) {
                // If the symbol isn't in the spec list, we need to report an error condition.
                return Stage.FromError( fieldSet, $"Unable to subscribe Quote: no fields available for {this.Entity}." );
            }

            FieldsPackage fieldsPackage =
                    this._fieldInfoCache.GetOrAddFieldsPackage( fieldSet.Id, fieldSpecs );
            return this.SubscribeQuote( fieldsPackage );
        }


        private Stage? SubscribeQuote( FieldsPackage fieldsPackage )
        {
            String symbol = this.Entity.TryRender();
            if( String.IsNullOrEmpty( symbol ) ) {
                return Stage.GenericError( $"Unable to subscribe Quote: missing subscription symbol for {this.Entity}." );
            }
            return this.SubscribeQuote( symbol, fieldsPackage );
        }

        /// <summary>
        /// Subscribes only once. The field list is every handle key in package order, so update
        /// index i matches handle i. The filter uses the entity's own subscription symbol when it
        /// is a single-symbol entity, else the resolved name, and the live quote must share the
        /// hub's context.
        /// </summary>
        private Stage? SubscribeQuote( String resolvedSymbolName, FieldsPackage fieldsPackage )
        {
            if( this._quote == null ) {
                String[] fieldNames = GetFieldNames( fieldsPackage.FieldDefinitions );
                this._subscriptionSymbol = ( this.Entity as SingleSymbolEntity )?.GetSubscriptionSymbol() ?? resolvedSymbolName;
                // Each result becomes a LiveDynamicQuote carrying the description, security type
                // and time zone known at this moment.
                this._quote = this._asyncConnection.AdviseQuote()
                                  .Where( r =>  r.PriceSymbol == this._subscriptionSymbol )
                                  .QueryFields( fieldNames )
                                  .Select( r => new LiveDynamicQuote( this,
                                                                      fieldsPackage,
                                                                      this.Description,
                                                                      this.SecurityType,
                                                                      this.PublisherTimeZone ) );
                if( !this.CapturedContext.Equals( this._quote.CapturedContext ) )
                    throw new InvalidOperationException( "Mismatched synchronization contexts for DynamicQuoteHub and LiveDynamicQuote" );
            }
            return Stage.From( this._quote );
        }


        #endregion

        #region State update


        /// <summary>
        /// Before a subscription exists, records are built from the current stage; after that, the
        /// live quote sends a full snapshot.
        /// </summary>
        private void UpdatePerThreadViews( PerContextQuote singlePerContextInstance = null )
        {
            this.CapturedContext.InvokeOrPost( () => {
                if( this.CheckIsValidState() ) {
                    if( this._quote != null ) {
                        this._quote.PushUpdate( singlePerContextInstance );
                    } else {
                        var updateRecord =
                                new UpdateRecord( this.Entity,
                                                  this.Description,
                                                  this.SecurityType,
                                                  this.PublisherTimeZone,
                                                  this._currentStage );
                        this.UpdatePerContextInstances( updateRecord, singlePerContextInstance );
                    }
                }
            } );
        }

        /// <summary>
        /// Runs on the captured context. A single target is updated only if it is not released;
        /// without one, every quote is updated under the list lock.
        /// </summary>
        private void UpdatePerContextInstances( UpdateRecord      updateRecord,
                                                PerContextQuote singlePerContextInstance = null )
        {
            this.CapturedContext.InvokeOrPost( () => {
                if( this.CheckIsValidState() ) {
                    if( singlePerContextInstance != null ) {
                        if( !singlePerContextInstance.IsReleased ) {
                            this.UpdateSinglePerContextInstanceNonLocked( updateRecord, singlePerContextInstance );
                        }
                    } else {
                        lock( this._perContextQuotes ) {
                            this.UpdatePerContextInstancesNonLocked( updateRecord, this._perContextQuotes );
                        }
                    }
                }
            } );
        }

        private void UpdatePerContextInstancesNonLocked( UpdateRecord               updateRecord,
                                                         IEnumerable< PerContextQuote > perContextInstances )
        {
            foreach( PerContextQuote perContextInstance in perContextInstances ) {
                this.UpdateSinglePerContextInstanceNonLocked( updateRecord, perContextInstance );
            }
        }

        /// <summary>
        /// A quote whose context is set and needs no post is updated directly; any other quote has
        /// the update posted to its context.
        /// </summary>
        private void UpdateSinglePerContextInstanceNonLocked( UpdateRecord      updateRecord,
                                                              PerContextQuote perContextInstance )
        {
            SyncContextKey perContextInstanceContext = perContextInstance.Context;
            if( perContextInstanceContext != null && !perContextInstanceContext.IsPostRequired ) {
                perContextInstance.UpdateInCapturedSyncContext( updateRecord );
            } else {
                SyncContextKeyHelpers.SafePost( (SynchronizationContext)perContextInstanceContext,
                                                 perContextInstance.UpdateInCapturedSyncContext,
                                                 updateRecord );
            }
        }


        /// <summary>
        /// One quote per context: a repeat call on the same context returns the existing quote with
        /// its ref count raised. A new quote adds a hub reference and gets a full update right
        /// away, posted if needed.
        /// </summary>
        public Quote GetQuote()
        {
            if( this.IsReleased )
                throw new ObjectDisposedException( nameof(DynamicQuoteHub),
                                                   $"{nameof(DynamicQuoteHub)} for entity {this.Entity} is already disposed." );

            SyncContextKey currentContext = SyncContextKey.Current;
            PerContextQuote newInstance = null;
            lock( this._perContextQuotes ) {
                foreach( PerContextQuote perContextQuote in this._perContextQuotes ) {
                    if( SyncContextKey.Equals( currentContext, perContextQuote.Context ) ) {
                        perContextQuote.IncrementRefCount();
                        return perContextQuote;
                    }
                }

                // The release callback uses newInstance, which is assigned before the quote can be
                // released.
                newInstance = new PerContextQuote( currentContext,
                                                   this._fieldInfoCache,
                                                   () => this.RemovePerContextQuote( newInstance ) );
                this._perContextQuotes.Add( newInstance );
                this.IncrementRefCount();
            }
            this.UpdatePerThreadViews( newInstance );
            return newInstance;
        }

        /// <summary>
        /// Each quote removed from the list drops the hub reference it added, through Dispose.
        /// </summary>
        private void RemovePerContextQuote( PerContextQuote instance )
        {
            if( this.IsReleased )
                return;
            lock( this._perContextQuotes ) {
                if( this._perContextQuotes.Remove( instance ) ) {
                    this.Dispose();
                }
            }
        }


        /// <summary>
        /// A released hub returns false quietly; use off the captured context throws.
        /// </summary>
        private bool CheckIsValidState()
        {
            if( this.IsReleased )
                return false;
            if( !this.CapturedContext.IsCurrentContext() )
                throw new InvalidOperationException( "Expected execution on captured synchronization context." );
            return true;
        }

        /// <summary>
        /// The source must be the current stage's own source; the stage is rebuilt to copy that
        /// source's latest status and error.
        /// </summary>
        private void UpdateCurrentStageStatus( WithSynchronizationStatus syncStatusSource )
        {
            WithSynchronizationStatus currentStatusSource = this._currentStage?.StatusSource;
            if( currentStatusSource != syncStatusSource ) {
                throw new
                        InvalidOperationException( $"Cannot update current stage status: " +
                                                   $"reference mismatch (expected {currentStatusSource?.ToString() ?? "null"}) " +
                                                   $"but got {syncStatusSource?.ToString() ?? "null"}." );
            }
            this._currentStage = Stage.From( syncStatusSource );
        }

        /// <summary>
        /// Creates the only cache type the constructor accepts; hubs given the same cache share its
        /// packages and view specs.
        /// </summary>
        public static IFieldInfoCache CreateFieldInfoCache( GvIpcMarketConnection marketConnection )
        {
            return new FieldInfoCache( marketConnection );
        }


        #endregion

        #region Private helpers


        /// <summary>
        /// Returns the handle keys in FieldDefinitions order, appended standard fields included;
        /// this is the field list sent with the subscription.
        /// </summary>
        private static string[] GetFieldNames( ReadOnlyArray< FieldHandle > fieldDefs )
        {
            var fieldNames = new String[ fieldDefs.Length ];
            for( int i = 0 ; i < fieldNames.Length ; i++ ) {
                fieldNames[ i ] = fieldDefs[ i ].Spec.Key;
            }
            return fieldNames;
        }


        #endregion
    }
}
