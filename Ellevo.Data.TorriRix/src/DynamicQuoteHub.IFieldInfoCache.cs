/*
 * Caches, per field set id, the FieldsPackage built from the set's field specs and the
 * QuoteViewSpec loaded from the server's view-column table. GetOrAddFieldsPackage builds a package
 * under the _packageCache lock, then passes it to any live view-spec loader for that set.
 * GetViewSpec goes through QuoteViewSpecCache, whose live instances are LiveViewSpec loaders. Each
 * loader's Hub queries the column records for its set, and once both the records and the package
 * are present, QuoteViewSpecBuilder turns them into a QuoteViewSpecImpl. Because the package can
 * arrive before or after the loader exists, it reaches the loader either when the hub is created
 * or later through SetFieldsPackage.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using Ellevo.Connectivity.AvalancheClient;
using Ellevo.Connectivity.IpcClient;
using QuadeRex;
using QuadeRex.Collections;
using QuadeRex.Diagnostics;
using QuadeRex.Strings;
using QuadeRex.Text;


namespace Ellevo.Data.TorriRix
{
    [ SuppressMessage( "ReSharper", "VirtualMemberInvocationInConstructor" ) ]
    internal sealed partial class DynamicQuoteHub
    {
        /// <summary>
        /// Handle returned by CreateFieldInfoCache; DynamicQuoteHub accepts it only when the
        /// concrete FieldInfoCache is behind it.
        /// </summary>
        public interface IFieldInfoCache
        {
            void Purge();
        }

        /// <summary>
        /// Quote's FieldInfoCache is private to a single quote hub. This implies that all the workers
        /// are operating in a single thread as well.
        ///
        /// FieldInfoCache is a thread safe class, so if it were to be shared across multiple quote hubs
        /// at some future point, this code will remain valid. This will, in a sense, "cache" field-related
        /// data across multiple symbols, resulting in similar increases in efficiency.
        /// </summary>
        private sealed partial class FieldInfoCache : IFieldInfoCache
        {
            // Access to any of these must be synchronized through _packageCache.
            private readonly GvIpcMarketConnection                           _marketConnection;
            /// <summary>
            /// One package per set id, kept until Purge.
            /// </summary>
            private readonly Dictionary< FieldSetId, FieldsPackage >         _packageCache;
            /// <summary>
            /// Creates its live loaders and static results through the two factory methods passed
            /// in the constructor.
            /// </summary>
            private readonly QuoteViewSpecCache                               _viewSpecCache;

            public FieldInfoCache( GvIpcMarketConnection marketConnection )
            {
                this._marketConnection =
                        marketConnection
                        ?? throw new ArgumentNullException( nameof(marketConnection) );

                this._packageCache = new Dictionary< FieldSetId, FieldsPackage >();
                this._viewSpecCache = new QuoteViewSpecCache( this.MakeLiveViewSpecLoaderInstance,
                                                               this.MakeStaticViewSpecInstance );
            }

            /// <summary>
            /// Packages already handed out are left as they are; later lookups build new ones.
            /// </summary>
            public void Purge()
            {
                lock( this._packageCache ) {
                    this._packageCache.Clear();
                    this._viewSpecCache.Purge();
                }
            }


            public bool TryGetFieldsPackage( FieldSetId fieldSetId, out FieldsPackage fieldsPackage )
            {
                // Looks up only and never builds; the hub calls it before asking the server for a
                // field set, and LiveViewSpec calls it before creating its hub.
                lock( this._packageCache ) {
                    return this._packageCache.TryGetValue( fieldSetId, out fieldsPackage );
                }
            }

            /// <summary>
            /// The check and the build happen under one lock, so concurrent callers for the same
            /// set get the same instance. On a hit the fields argument is ignored, so a set's field
            /// list stays as first built until Purge.
            /// </summary>
            public FieldsPackage GetOrAddFieldsPackage( FieldSetId fieldSetId, ReadOnlyArray< FieldSpec > fields )
            {
                lock( this._packageCache ) {
                    FieldsPackage cachedPackage;
                    if( this._packageCache.TryGetValue( fieldSetId, out cachedPackage ) ) {
                        return cachedPackage;
                    }
                    var generatedPackage = GenerateFieldsPackage( fieldSetId, fields );
                    this.AddFieldsPackageToCache_NonLocked( fieldSetId, generatedPackage );
                    return generatedPackage;
                }
            }

            /// <summary>
            /// The caller must hold the _packageCache lock. After the package is stored, it is
            /// given to a live view-spec loader for the same set if one exists, so a loader created
            /// before the package can finish its spec.
            /// </summary>
            private void AddFieldsPackageToCache_NonLocked( FieldSetId fieldSetId, FieldsPackage package )
            {
                this._packageCache[ fieldSetId ] = package;

                if( this._viewSpecCache.TryGetLiveInstance( fieldSetId,
                                                            out LiveViewSpec liveViewSpec ) ) {
                    liveViewSpec.SetFieldsPackage( package );
                }
            }

            /// <summary>
            /// Makes two passes over the specs. The first finds the four standard keys and wraps
            /// each matching set field in a custom handle. The second fills the buffer position by
            /// position and reuses those custom handles at their own positions. Standard handles
            /// the set lacks have no slot in the set and are appended after its fields. Example: 10
            /// specs that include pricesymbol and symboldescription give a buffer of 12, with
            /// security type at 10 and time zone at 11. If a key repeats, the handle from its last
            /// occurrence is placed at every position holding that key.
            /// </summary>
            private static FieldsPackage GenerateFieldsPackage( FieldSetId        fieldSetId,
                                                                 ReadOnlyArray < FieldSpec > fields )
            {
                CustomValueReaderDef symbolFieldDef = null;
                CustomValueReaderDef descriptionFieldDef = null;
                CustomValueReaderDef securityTypeFieldDef = null;
                CustomValueReaderDef publisherTimeZoneFieldDef = null;

                // Starts at the number of standard fields and drops by one for each standard key
                // found; what remains is the number of custom handles to append.
                int extraFieldCount = 4;

                for( int i = 0 ; i < fields.Length ; i++ ) {
                    var spec = fields[ i ];
                    switch( spec.Key ) {
                        case FieldHandleDefinitions.PriceSymbolKey:
                            extraFieldCount--;
                            // The spec is first made into an ordinary typed handle, so the custom
                            // reader can read the set's own slot for this field.
                            symbolFieldDef = PerContextQuote.GetSymbolFieldDef(
                                               FieldHandleDefinitions.FromSpec( fieldSetId, spec, i ) );
                            break;
                        case FieldHandleDefinitions.DescriptionKey:
                            extraFieldCount--;
                            descriptionFieldDef = PerContextQuote.GetDescriptionFieldDef(
                                               FieldHandleDefinitions.FromSpec( fieldSetId, spec, i ) );
                            break;
                        case FieldHandleDefinitions.SecurityTypeKey:
                            extraFieldCount--;
                            securityTypeFieldDef = PerContextQuote.GetSecurityTypeFieldDef(
                                               FieldHandleDefinitions.FromSpec( fieldSetId, spec, i ) );
                            break;
                        case FieldHandleDefinitions.PublisherTimeZoneKey:
                            extraFieldCount--;
                            publisherTimeZoneFieldDef = PerContextQuote.GetPublisherTimeZoneFieldDef(
                                               FieldHandleDefinitions.FromSpec( fieldSetId, spec, i ) );
                            break;
                    }
                }

                var buffer = new FieldHandle[ fields.Length + extraFieldCount ];

                for( 
                        int i = 0
                        ; i < fields.Length
                        ; i++
                ) {
                    var spec = fields[ i ];
                    // Other keys get a new handle from FromSpec with index i, so handle i reads
                    // value slot i.
                    buffer[ i ] = spec.Key switch
                    {
                            FieldHandleDefinitions.PriceSymbolKey          => symbolFieldDef
                          , FieldHandleDefinitions.DescriptionKey          => descriptionFieldDef
                          , FieldHandleDefinitions.SecurityTypeKey         => securityTypeFieldDef
                          , FieldHandleDefinitions.PublisherTimeZoneKey    => publisherTimeZoneFieldDef
                          , _                                              => FieldHandleDefinitions.FromSpec( fieldSetId, spec, i )
                    };
                }

                // Appending starts right after the set's own fields, always in the order symbol,
                // description, security type, time zone.
                int fieldDefIndex = fields.Length;

                if( symbolFieldDef == null ) {
                    // With a null handle, the reader returns a value held by the quote itself
                    // instead of reading a slot.
                    symbolFieldDef = PerContextQuote.GetSymbolFieldDef( null );
                    buffer[ fieldDefIndex++ ] = symbolFieldDef;
                }
                if( descriptionFieldDef == null ) {
                    descriptionFieldDef = PerContextQuote.GetDescriptionFieldDef( null );
                    buffer[ fieldDefIndex++ ] = descriptionFieldDef;
                }
                if( securityTypeFieldDef == null ) {
                    securityTypeFieldDef = PerContextQuote.GetSecurityTypeFieldDef( null );
                    buffer[ fieldDefIndex++ ] = securityTypeFieldDef;
                }
                if( publisherTimeZoneFieldDef == null ) {
                    publisherTimeZoneFieldDef = PerContextQuote.GetPublisherTimeZoneFieldDef( null );
                    buffer[ fieldDefIndex++ ] = publisherTimeZoneFieldDef;
                }

                return new FieldsPackage( fieldSetId,
                                          buffer,
                                          symbolFieldDef,
                                          descriptionFieldDef,
                                          securityTypeFieldDef,
                                          publisherTimeZoneFieldDef );
            }


            /// <summary>
            /// Delegates to QuoteViewSpecCache, whose live instances come from
            /// MakeLiveViewSpecLoaderInstance, and returns its result for this set in the caller's
            /// context.
            /// </summary>
            public SynchronizedResult< QuoteViewSpec > GetViewSpec( FieldSetId       fieldSetId,
                                                                     SyncContextKey syncContext )
            {
                return this._viewSpecCache.Get( fieldSetId, syncContext, null, false );
            }

            /// <summary>
            /// Succeeds only when a settled spec for the set is already held as a static instance;
            /// it never starts a load. It locks the spec cache object itself, which is a different
            /// lock from _packageCache.
            /// </summary>
            public bool TryGetCachedViewSpec( FieldSetId fieldSetId, out QuoteViewSpec viewSpec )
            {
                lock( this._viewSpecCache ) {
                    if( this._viewSpecCache.TryGetStaticInstance(
                                fieldSetId,
                                out StaticViewSpec specData
                        ) ) {
                        viewSpec = specData.Result;
                        return true;
                    }
                    viewSpec = null;
                    return false;
                }
            }


            private LiveViewSpec MakeLiveViewSpecLoaderInstance( FieldSetId key,
                                                               Object createState,
                                                               Action onReleased,
                                                               Action<QuoteViewSpec> onLoaded )
            {
                return new LiveViewSpec( key, this, onReleased, onLoaded );
            }

            private StaticViewSpec MakeStaticViewSpecInstance( FieldSetId key, QuoteViewSpec payload )
            {
                return new StaticViewSpec( payload );
            }

            /// <summary>
            /// Display name of a set: the formula symbol for formula sets, or "Source: " followed
            /// by the FID group for group sets. Any other id type throws NotSupportedException.
            /// </summary>
            private static String GetSpecName( FieldSetId id )
            {
                return id switch
                {
                        FormulaFieldSetHub.SetId formulaId       => formulaId.FormulaSymbol
                      , FidGroupFieldSetHub.SetId fidGroupId     => "Source: " + fidGroupId.FidGroup
                      , _                                        => throw new NotSupportedException( "Uknown FieldSetId type: " + id.GetType().FullName )
                };
            }


            private sealed partial class LiveViewSpec : LiveCacheInstance< SynchronizedResult< QuoteViewSpec > >
            {
                private readonly Object             _syncRoot;
                private readonly FieldSetId         _id;
                private readonly FieldInfoCache     _fieldsCache;
                private readonly Action             _onReleased;
                private readonly Action< QuoteViewSpec > _onLoaded;
                /// <summary>
                /// Created on the first GetPerContextView and reset to null when the hub is
                /// released, so the next request builds a new hub.
                /// </summary>
                private          Hub                  _hub;
                /// <summary>
                /// Can be set to only one package; it is kept so that a rebuilt hub starts with it.
                /// </summary>
                private          FieldsPackage        _fieldsPackage;

                public LiveViewSpec( FieldSetId             id,
                                     FieldInfoCache         fieldsCache,
                                     Action                 onReleased,
                                     Action< QuoteViewSpec > onLoaded )
                {
                    this._syncRoot = new Object();
                    this._id =
                            id ?? throw new ArgumentNullException( nameof(id) );
                    this._fieldsCache =
                            fieldsCache ?? throw new ArgumentNullException( nameof(fieldsCache) );
                    this._onReleased = onReleased;
                    this._onLoaded = onLoaded ?? throw new ArgumentNullException( nameof(onLoaded) );
                }


                /// <summary>
                /// The first call creates the hub, and that call's context becomes the hub's home
                /// context; every call then returns a view for its own syncContext.
                /// </summary>
                public SynchronizedResult< QuoteViewSpec > GetPerContextView(
                        SyncContextKey syncContext )
                {
                    // Read the package before taking _syncRoot, so this lock is never held while waiting on _packageCache.
                    this._fieldsCache.TryGetFieldsPackage( this._id, out FieldsPackage fieldsPackage );
                    lock( this._syncRoot ) {
                        if( this._hub == null ) {
                            // A package already received through SetFieldsPackage takes precedence
                            // over the one just read. If neither exists, the hub starts without a
                            // package and its views stay aggregated with Pending until
                            // SetFieldsPackage delivers one.
                            if( this._fieldsPackage == null ) {
                                if( fieldsPackage != null ) {
                                    this._fieldsPackage = fieldsPackage;
                                }
                            }
                            this._hub = new Hub( this._fieldsCache._marketConnection,
                                                 syncContext,
                                                 this._id,
                                                 this._fieldsPackage,
                                                 this.HandleHubReleased,
                                                 this._onLoaded );
                        }
                        return this._hub.GetPerContextView( syncContext );
                    }
                }

                /// <summary>
                /// Clearing _hub under _syncRoot makes the next GetPerContextView build a new hub;
                /// the cache's release callback runs afterwards.
                /// </summary>
                private void HandleHubReleased()
                {
                    lock( this._syncRoot ) {
                        this._hub = null;
                        this._onReleased?.Invoke();
                    }
                }

                /// <summary>
                /// Passing the same instance again does nothing, and a different package after one
                /// is set throws. A running hub also receives the package, posted to its home
                /// context.
                /// </summary>
                public void SetFieldsPackage( FieldsPackage fieldsPackage )
                {
                    lock( this._syncRoot ) {
                        if( !ReferenceEquals( fieldsPackage, this._fieldsPackage ) ) {
                            if( this._fieldsPackage != null ) {
                                throw new InvalidOperationException( $"Fields Package in a {nameof(QuoteViewSpec)} loader can be set only once." );
                            }

                            this._fieldsPackage = fieldsPackage;
                            this._hub?.SetFieldsPackage( this._fieldsPackage );
                        }
                    }
                }


                /// <summary>
                /// Loads spec from a table and produces a QuoteViewSpec.
                /// </summary>
                private sealed partial class Hub :
                        LiveResultHubBase< QuoteViewSpec, SynchronizedResult< QuoteViewSpec >, SynchronizedResult< IEnumerable< TabularViewColumnRecord > > >
                {
                    private readonly FieldSetId                              _id;
                    private readonly GvIpcMarketConnection                   _connection;
                    private readonly Action             _onReleased;
                    private readonly Action< QuoteViewSpec > _onLoaded;
                    /// <summary>
                    /// Set in the constructor or later on the home context by SetFieldsPackage;
                    /// while it is null the spec cannot be built.
                    /// </summary>
                    private          FieldsPackage                 _fieldsPackage;

                    public Hub( GvIpcMarketConnection      connection,
                                SyncContextKey             homeContext,
                                FieldSetId                 id,
                                FieldsPackage              fieldsPackage,
                                Action                     onReleased,
                                Action< QuoteViewSpec > onLoaded )
                            : base( homeContext, null )
                    {
                        this._connection   = connection ?? throw new ArgumentNullException( nameof(connection) );
                        this._id           = id ?? throw new ArgumentNullException( nameof(id) );
                        this._onReleased   = onReleased;
                        this._onLoaded     = onLoaded ?? throw new ArgumentNullException( nameof(onLoaded) );
                        this._fieldsPackage = fieldsPackage;
                        // The column query starts at construction, whether or not the package is
                        // known yet.
                        this.Query         = this.MakeColumnsQuery( this._id );
                    }

                    protected override String DebugInstanceName {
                        get {
                            return "quote view-spec loader";
                        }
                    }

                    /// <summary>
                    /// Builds a live query over the quote view-column table, filtered by
                    /// GetWhereCondition and projected to TabularViewColumnRecord by
                    /// GetSelectExpression.
                    /// </summary>
                    private SynchronizedResult< IEnumerable< TabularViewColumnRecord > > MakeColumnsQuery(
                            FieldSetId id )
                    {
                        var queryResult = this._connection.AvalancheConnection.GetQuoteViewColumns()
                                              .Where( GetWhereCondition( id ) )
                                              .Select( GetSelectExpression() );
                        return new SynchronizedResultFromAsyncQuery< TabularViewColumnRecord >(
                                queryResult,
                                true );
                    }

                    /// <summary>
                    /// Picks the filter by the id's type: FID-group ids (default or explicit) match
                    /// rows by FidGroup, and formula ids match rows by Formula symbol. Any other
                    /// type throws, and the chosen id is captured in the expression tree.
                    /// </summary>
                    private static Expression< Func< AvalancheKnownFields, bool > > GetWhereCondition( FieldSetId id )
                    {
                        Expression< Func< AvalancheKnownFields, bool > > whereExpression;
                        switch(
                                id ?? throw new ArgumentNullException( nameof(id) )
                        ) {
                            case DefaultFieldSetId defaultId           : whereExpression = row => row.FidGroup == defaultId.FidGroup; break;
                            case FidGroupFieldSetHub.SetId fidGroupId  : whereExpression = row => row.FidGroup == fidGroupId.FidGroup; break;
                            case FormulaFieldSetHub.SetId formulaId    : whereExpression = row => row.Formula == formulaId.FormulaSymbol; break;
                            default                                    : throw new InvalidOperationException( $"Unknown field set ID: '{id}'." );
                        }

                        return whereExpression;
                    }

                    /// <summary>
                    /// Wraps a finished result, or an error, as a settled result.
                    /// </summary>
                    protected override SynchronizedResult<QuoteViewSpec> CreateStaticView(
                            QuoteViewSpec result,
                            SynchronizationStatus status,
                            String errorMessage,
                            Int32? errorCode )
                    {
                        return new StaticSynchronizedResult< QuoteViewSpec >( status,
                                                                              errorMessage,
                                                                              errorCode,
                                                                              result );
                    }

                    protected override SynchronizedResult<QuoteViewSpec> CreatePerContextView(
                            SyncContextKey syncContext,
                            Action onReleased,
                            SynchronizationStatus status,
                            String errorMessage,
                            Int32? errorCode )
                    {
                        return new LiveSynchronizedResultPerContextView< QuoteViewSpec >( syncContext,
                            onReleased,
                            status,
                            errorMessage,
                            errorCode );
                    }


                    /// <summary>
                    /// The spec is built only when the query is Ready and a package is held;
                    /// otherwise the method returns false with a null result.
                    /// </summary>
                    protected override Boolean TryHandleQueryResult(
                            SynchronizedResult< IEnumerable< TabularViewColumnRecord > > query,
                            out QuoteViewSpec result )
                    {
                        if( query.Status == SynchronizationStatus.Ready ) {
                            // Instantiate a view after receiving column specs.
                            ReadOnlyArray< TabularViewColumnRecord > columnRecords =
                                    query.Result?.ToReadOnlyArray() ?? default;
                            if( columnRecords != null 
                                && this._fieldsPackage != null
                            ) {
                                result = new QuoteViewSpecBuilder( columnRecords, this._fieldsPackage ).Build();
                                return true;
                            }
                        }

                        result = null;
                        return false;
                    }

                    /// <summary>
                    /// The query status is aggregated with Pending while no package is held and
                    /// with Ready once one is, so a view without a package is not reported as
                    /// plainly Ready.
                    /// </summary>
                    protected override void UpdatePerContextView(
                            SynchronizedResult<QuoteViewSpec> viewInstance,
                            QuoteViewSpec                      result,
                            SynchronizationStatus              status,
                            String                     errorMessage,
                            Int32?                        errorCode )
                    {
                        SynchronizationStatus aggregatedStatus = WithSynchronizationStatusHelpers.GetAggregatedStatus( status,
                            this._fieldsPackage != null
                                                       ? SynchronizationStatus.Ready
                                                       : SynchronizationStatus.Pending );

                        base.UpdatePerContextView( viewInstance,
                                                   result,
                                                   aggregatedStatus,
                                                   errorMessage,
                                                   errorCode );
                    }

                    /// <summary>
                    /// Each spec that gets built is passed to the cache through the onLoaded
                    /// callback.
                    /// </summary>
                    protected override void OnResult( QuoteViewSpec result ) => this._onLoaded( result );

                    /// <summary>
                    /// The base release runs first, then the owner's callback, which clears
                    /// LiveViewSpec._hub.
                    /// </summary>
                    protected override void OnReleased()
                    {
                        base.OnReleased();
                        this._onReleased?.Invoke();
                    }

                    /// <summary>
                    /// Can be called from any thread; the assignment and the re-evaluation are
                    /// posted, so they run on the hub's home context. A null package is ignored.
                    /// </summary>
                    public void SetFieldsPackage( FieldsPackage fieldsPackage )
                    {
                        if( fieldsPackage != null ) {
                            ( (SynchronizationContext)this.HomeContext ).Post( _ => {
                                this._fieldsPackage = fieldsPackage;
                                this.EvaluateResult();
                            }, null );
                        }
                    }
                }
            }

            /// <summary>
            /// Wraps an already built spec as a settled result; TryGetCachedViewSpec reads its
            /// Result.
            /// </summary>
            private sealed class StaticViewSpec : StaticSynchronizedResult< QuoteViewSpec >
            {
                public StaticViewSpec( QuoteViewSpec spec )
                        : base( spec ) { }
            }

            /// <summary>
            /// Cache of live loaders and settled specs per set id, driven by the two factories that
            /// FieldInfoCache passes in.
            /// </summary>
            private sealed class QuoteViewSpecCache
                    : LiveAndStaticCache< FieldSetId, SynchronizedResult< QuoteViewSpec >,
                        LiveViewSpec, StaticViewSpec, QuoteViewSpec >
            {
                public QuoteViewSpecCache( MakeLiveInstanceHandler  makeLiveInstanceHandler,
                                            MakeStaticInstanceHandler makeStaticInstanceHandler )
                        : base( makeLiveInstanceHandler, makeStaticInstanceHandler )
                {
                }
            }


            /// <summary>
            /// Turns one set's column records into a QuoteViewSpec. It resolves each record's field
            /// key against the package's handles and builds the derivations and attributes named in
            /// the records.
            /// </summary>
            private class QuoteViewSpecBuilder
                    : TabularViewSpecBuilder< QuoteViewSpec, QuoteViewColumnSpec >
            {
                private readonly FieldsPackage                                             _fieldsPackage;
                private readonly ReadOnlyMap< String, FieldHandle > _fieldsMap;

                public QuoteViewSpecBuilder( ReadOnlyArray< TabularViewColumnRecord > columns, FieldsPackage fieldsPackage )
                        : base( columns, fieldsPackage?.FieldSetId )
                {
                    this._fieldsPackage = fieldsPackage;
                    // Case-insensitive map from spec key to handle over every handle, including
                    // the appended standard ones, so a column can name pricesymbol even when the
                    // set lacks it.
                    this._fieldsMap = new ReadOnlyMap< String, FieldHandle >(
                            fieldsPackage.FieldDefinitions,
                            static fd => fd.Spec.Key,
                            StringComparer.OrdinalIgnoreCase );
                }


                /// <summary>
                /// The spec lists every handle's spec in package order, appended standard fields
                /// included, beside the built columns.
                /// </summary>
                protected override QuoteViewSpec CreateViewSpec( ReadOnlyArray< QuoteViewColumnSpec > columns )
                {
                    return new QuoteViewSpecImpl( this._fieldsPackage.FieldSetId,
                                                  this._fieldsPackage.FieldDefinitions
                                                      .Select( static fd => fd.Spec )
                                                      .ToReadOnlyArray(),
                                                  this._viewSpecName,
                                                  columns );
                }

                /// <summary>
                /// The record's description takes precedence over the spec's, and an empty result
                /// becomes null.
                /// </summary>
                protected override QuoteViewColumnSpec MakeColumnSpec( in TabularViewColumnRecord record,
                                                                       TabularViewDerivation       derivation,
                                                                       FieldSpec                   fieldSpec,
                                                                       Field                       field,
                                                                       ColumnAttributeCollection   attributes )
                {
                    String            description  = ( record.Description ?? fieldSpec.Description ).NullIfEmpty();
                    ReadOnlyArray< ColumnGroup > groups = this.MakeGroups( record.Groups );
                    return new QuoteViewColumnSpecImpl( field,
                                                        record.FieldKey,
                                                        record.Name,
                                                        description,
                                                        record.Ordinal,
                                                        groups,
                                                        attributes,
                                                        derivation,
                                                        record.IsPrimary,
                                                        record.SerializationName );
                }

                /// <summary>
                /// Only TICKINDICATOR and SIGNINDICATOR are known, matched by exact, case-sensitive
                /// name.
                /// </summary>
                protected override bool TryGetDerivationMaker( String name, out DerivationMakerFunc maker )
                {
                    DerivationMakerFunc _maker = name switch
                    {
                        "TICKINDICATOR" => this.MakeTickIndicator,
                        "SIGNINDICATOR" => this.MakeSignIndicator,
                        _               => null
                    };
                    maker = _maker;
                    return _maker != null;
                }

                /// <summary>
                /// Only TICKER and SIGN are known, matched by exact, case-sensitive name.
                /// </summary>
                protected override bool TryGetAttributeMaker( String name, out AttributeMakerFunc maker )
                {
                    AttributeMakerFunc _maker = name switch
                    {
                        "TICKER" => this.MakeTickColoredAttribute,
                        "SIGN"   => this.MakeSignColoredAttribute,
                        _        => null
                    };
                    maker = _maker;
                    return _maker != null;
                }

                private ColumnAttribute MakeTickColoredAttribute( String value, Field field )
                {
                    return this.MakeAttributeWithField( "TICKER", value, field );
                }

                private ColumnAttribute MakeSignColoredAttribute( String value, Field field )
                {
                    return this.MakeAttributeWithField(
                            "SIGN",
                            value,
                            field );
                }

                /// <summary>
                /// A non-blank column name is looked up, and if it is not found only a warning is
                /// logged. With no name, the column's own field is used. Any failure logs a warning
                /// and returns null. Example: " BID " is trimmed to "BID" and the field found for
                /// it is attached.
                /// </summary>
                private ColumnAttribute MakeAttributeWithField( String attributeName,
                                                                 String columnName,
                                                                 Field  columnField )
                {
                    columnName = columnName?.Trim().NullIfEmpty();
                    if( !String.IsNullOrEmpty( columnName ) ) {
                        if( this.TryGetField( columnName, out Field field ) ) {
                            return new ColumnAttribute< Field >( attributeName, field );
                        } else {
                            Warn( $"Column '{columnName}' for attribute {attributeName} is not present in the view spec." );
                        }
                    } else if( columnField != null ) {
                        return new ColumnAttribute< Field >( attributeName, columnField );
                    }

                    Warn( $"Unable to make '{attributeName ?? "<null>"}' attribute for '{columnName ?? "<null>"}' column" );
                    return null;
                }

                /// <summary>
                /// The base uses this to resolve a record's field key through the map; an unknown
                /// key gives the default spec and a null field.
                /// </summary>
                protected override bool TryGetFieldInfo( String    fieldKey,
                                                          out FieldSpec spec,
                                                          out Field  field )
                {
                    if( this._fieldsMap.TryGetValue( fieldKey, out FieldHandle fd ) ) {
                        spec = fd.Spec;
                        field = fd.Field;
                        return true;
                    } else {
                        spec = default;
                        field = null;
                        return false;
                    }
                }

                /// <summary>
                /// Splits the string at ';' into the reused buffer and reads each entry as
                /// name:ordinal when the text after the last colon parses as an integer and the
                /// colon is not the first character. Example: "Prices:2;Volume" gives (Prices, 2)
                /// and (Volume); ":5" and "a:b" stay plain names.
                /// </summary>
                private ReadOnlyArray< ColumnGroup > MakeGroups( String groupsString )
                {
                    ColumnGroup ParseColumnGroup( String rawGroup )
                    {
                        int columnIndex = rawGroup.LastIndexOf( ':' );
                        if( columnIndex > 0 ) {
                            String potentialOrdinal = rawGroup.Substring( columnIndex + 1 );
                            if( potentialOrdinal.Length > 0 && Int32.TryParse( potentialOrdinal, out var ordinal ) ) {
                                String groupName = rawGroup.Substring( 0, columnIndex ).GetCached();
                                return new ColumnGroup( groupName, ordinal );
                            }
                        }
                        return new ColumnGroup( rawGroup.GetCached() );
                    }

                    if( !String.IsNullOrEmpty( groupsString )
                        && GetDelimited( groupsString,
                                         ';',
                                         this._stringsBuffer,
                                         this._stringBuilder ) ) {
                        IEnumerable< ColumnGroup > groups = this._stringsBuffer.Select( ParseColumnGroup );
                        return groups.ToReadOnlyArray();
                    } else {
                        return EmptyReadOnlyArray< ColumnGroup >.Instance;
                    }
                }

                /// <summary>
                /// With one parameter that resolves, the sign of that field is tracked. An
                /// unresolved single parameter logs a warning and falls back to the column's own
                /// field. With no usable field the result is null.
                /// </summary>
                private QuoteViewDerivations.SignIndicator MakeSignIndicator( IList< String > parameters,
                                                                               Field           field )
                {
                    if( parameters != null 
                        && parameters.Count == 1 
                        && this.TryGetField( parameters[ 0 ], out Field signField )
                    ) {
                        return new QuoteViewDerivations.SignIndicator( signField );
                    }

                    if( parameters != null && parameters.Count == 1 ) {
                        Warn( $"QuoteViewSpec ({this._viewSpecName}): SIGNINDICATOR parameter - " +
                              $"underlying FID for column '{parameters[ 0 ]}' was not found." );
                    }
                    if( field != null ) {
                        return new QuoteViewDerivations.SignIndicator( field );
                    }
                    Warn( $"QuoteViewSpec ({this._viewSpecName}): Failed to create SIGNINDICATOR derivation." );
                    return null;
                }

                /// <summary>
                /// Depends on the parameter count. With one, the parameter is the base field,
                /// paired with the column's field when there is one. With two, the parameters name
                /// the field and the base field, and a column field given as well only logs a
                /// warning. With none, the column's field is tracked alone. An unresolved name logs
                /// a warning and returns null.
                /// </summary>
                private QuoteViewDerivations.TickIndicator MakeTickIndicator( IList< String > parameters,
                                                                               Field           field )
                {
                    // When both roles resolve to the same field, tracking falls back to that one
                    // field.
                    QuoteViewDerivations.TickIndicator FromFields( Field field_, Field baseField_ )
                    {
                        if( field_ == baseField_ ) {
                            Warn( $"QuoteViewSpec ({this._viewSpecName}): Primary and base field for " +
                                  $"TICKINDICATOR derivation are the same; falling back to single field tracking." );
                            return new QuoteViewDerivations.TickIndicator( field_ );
                        }
                        return new QuoteViewDerivations.TickIndicator( field: field_, baseField: baseField_ );
                    }

                    if( parameters != null && parameters.Count == 1 ) {
                        if( this.TryGetField( parameters[ 0 ], out Field baseField ) ) {
                            return field != null
                                           ? FromFields( field, baseField )
                                           : new QuoteViewDerivations.TickIndicator( baseField );
                        } else {
                            Warn( $"QuoteViewSpec ({this._viewSpecName}): TICKINDICATOR parameter - underlying FID for column '{parameters[ 0 ]}' was not found." );
                        }
                    } else if( parameters != null && parameters.Count == 2 ) {
                        if( field != null ) {
                            Warn( $"QuoteViewSpec ({this._viewSpecName}): Column's FID shouldn't " +
                                  $"be specified if TICKINDICATOR derivation is specified with both field parameters." );
                        }
                        if( !this.TryGetField( parameters[ 0 ], out field ) ) {
                            Warn( $"QuoteViewSpec ({this._viewSpecName}): TICKINDICATOR first parameter - underlying FID for column '{parameters[ 0 ]}' was not found." );
                            return null;
                        }
                        if( this.TryGetField( parameters[ 1 ], out Field baseField ) ) {
                            return FromFields( field, baseField );
                        } else if( parameters != null && parameters.Count == 2 ) {
                            Warn( $"QuoteViewSpec ({this._viewSpecName}): TICKINDICATOR second parameter - underlying FID for column '{parameters[ 1 ]}' was not found." );
                            return null;
                        }
                    } else if( parameters.IsEmpty() && field != null ) {
                        return new QuoteViewDerivations.TickIndicator( field );
                    }

                    Warn( $"QuoteViewSpec ({this._viewSpecName}): Failed to create TICKINDICATOR derivation." );
                    return null;
                }
            }
        }
    }
}
