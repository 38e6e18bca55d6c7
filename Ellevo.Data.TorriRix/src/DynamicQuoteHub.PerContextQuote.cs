/*
 * Quote handed to callers on one synchronization context; the hub keeps one per context and pushes
 * UpdateRecords into it. A record can replace the FieldsPackage, which reallocates the value
 * array, and then changed values are applied slot by slot, with the changed indices collected in a
 * reusable per-thread buffer. Reads go through the package: set-backed handles read a slot, and
 * custom handles compute the four standard fields. Before any package arrives, only those four can
 * be read, and they come from values held on the quote. Public members check first that the quote
 * is not released and that the caller is on its context.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Ellevo.Connectivity.AvalancheClient;
using Ellevo.Connectivity.IpcClient;
using QuadeRex;
using QuadeRex.Collections;
using QuadeRex.Text;

namespace Ellevo.Data.TorriRix
{
    internal sealed partial class DynamicQuoteHub
    {
        private sealed class PerContextQuote : RefCountedImpl, Quote
        {
            private SymbolEntity _entity;
            private FieldsPackage    _fieldsPackage;

            /// <summary>
            /// One slot per handle in the package's FieldDefinitions, all reset to Nil whenever the
            /// package changes.
            /// </summary>
            private FieldValue[] _fieldValues;

            /// <summary>
            /// One buffer per thread, held weakly so it can be collected between updates; it is
            /// used only for the length of one update call on that thread.
            /// </summary>
            [ ThreadStatic ]
            private static WeakRef< Int32[] > _updatedFieldsBuffer;

            private TimeZoneInfo _publisherTimeZone;
            private String             _description;
            private String             _securityType;

            // Serves the purpose of being able to assert on any mismatched
            // access to Quote instance.
            public SyncContextKey Context { get; }

            /// <summary>
            /// Result handed out by GetViewSpec while the package is still unknown. Once a package
            /// arrives it is pointed at the cache's real result, or faulted if the package has no
            /// set id.
            /// </summary>
            private SynchronizedResultAdapter< QuoteViewSpec > _viewSpecAdapter;
            private SynchronizationStatus               _status;
            private String                    _errorMessage;
            private readonly FieldInfoCache _fieldInfoCache;

            /// <summary>
            /// Public Field identities of the four standard fields, each tagged with its value
            /// type; the custom handles of every package use these same instances.
            /// </summary>
            private static          StaticFieldWithValueType< String >       SymbolWithValueType;
            private static readonly StaticFieldWithValueType< String >       DescriptionWithValueType;
            private static readonly StaticFieldWithValueType< String >       SecurityTypeWithValueType;
            private static readonly StaticFieldWithValueType< TimeZoneInfo > PublisherTimeZoneWithValueType;
            private static readonly FieldValueReadHandler< String >          __stringFieldReader;

            static PerContextQuote()
            {
                SymbolWithValueType = new StaticFieldWithValueType< String >( Fields.Symbol, FieldValueType.String );
                DescriptionWithValueType = new StaticFieldWithValueType< String >( Fields.Description, FieldValueType.String );
                SecurityTypeWithValueType = new StaticFieldWithValueType< String >( Fields.SecurityType, FieldValueType.String );
                PublisherTimeZoneWithValueType = new StaticFieldWithValueType< TimeZoneInfo >( Fields.PublisherTimeZone, FieldValueType.None );
            }

            /// <summary>
            /// context is the caller's context when the hub creates the quote, and onReleasedAction
            /// removes the quote from the hub.
            /// </summary>
            public PerContextQuote( SyncContextKey context,  FieldInfoCache fieldInfoCache, Action onReleasedAction )
                    : base( onReleasedAction, null, 1 ) // Start with 1 prevents parent from releasing this instance because of temporarily 0 ref count.
            {
                this._fieldInfoCache = fieldInfoCache ?? throw new ArgumentNullException( nameof(fieldInfoCache) );
                this.Context = context ?? throw new ArgumentNullException( nameof(context) );
            }

            IEnumerable<Field> Quote.Fields {
                get {
                    // Empty until the first record that carries a package; after that it also
                    // includes the appended standard fields.
                    return this._fieldsPackage?.GetFields() ?? Enumerable.Empty< Field >();
                }
            }

            SynchronizationStatus WithSynchronizationStatus.Status {
                get {
                    return this._status;
                }
            }

            String WithSynchronizationStatus.ErrorMessage {
                get {
                    return this._errorMessage;
                }
            }

            private String SymbolName {
                get {
                    return this._entity?.ToString();
                }
            }

            private String Description {
                get {
                    return this._description;
                }
            }

            private String SecurityType {
                get {
                    return this._securityType;
                }
            }

            private TimeZoneInfo PublisherTimeZone {
                get {
                    // Falls back to UTC until a time zone arrives.
                    return this._publisherTimeZone ?? TimeZoneInfo.Utc;
                }
            }

            public FieldSetId Id {
                get {
                    return this._fieldsPackage?.FieldSetId;
                }
            }


            public event Action< Quote > FieldsChanged;
            public event Action< Quote, Field > Changed;
            public event PropertyChangedEventHandler PropertyChanged;

            /// <summary>
            /// Without a package, only the four standard fields are answered, from the held values,
            /// and any other field gives default. With a package, the handle is found by Field and
            /// either its slot or its custom reader is read. A handle whose T differs from the
            /// requested one throws NotSupportedException.
            /// </summary>
            public T Get< T >( Field< T > field )
            {
                if( !this.CheckIsValidState() )
                    return default;
                
                FieldsPackage fieldsPackage = this._fieldsPackage;
                if( fieldsPackage == null ) {
                    if( this.TryGetKnownFieldValue( field, out object value ) ) {
                        return (T)value;
                    }
                    return default(T);
                }

                if( this.TryGetFieldDef( field, fieldsPackage, out var fieldInfo ) ) {
                    switch( fieldInfo.FieldDef ) {
                        case FieldDef< T > typedFieldDef: {
                            FieldValue fieldValue = this._fieldValues[ fieldInfo.FieldIndex ];
                            return typedFieldDef.Read( fieldValue );
                        }
                        case CustomFieldDef< T > customFieldDef: {
                            return customFieldDef.Read( this );
                        }
                        default:
                            throw new NotSupportedException( "Unknown field value reader type." );
                    }
                } else {
                    return default;
                }
            }

            /// <summary>
            /// Boxed counterpart of Get&lt;T&gt; for callers holding an untyped Field; it returns
            /// null wherever Get returns default.
            /// </summary>
            public Object GetSlow( Field field )
            {
                if( !this.CheckIsValidState() )
                    return null;

                var fieldsPackage = this._fieldsPackage;
                if( fieldsPackage == null ) {
                    if( this.TryGetKnownFieldValue( field, out object value ) ) {
                        return value;
                    }
                    return null;
                }

                if( this.TryGetFieldDef( field, fieldsPackage, out var fieldInfo ) ) {
                    switch( fieldInfo.FieldDef ) {
                        case FieldValueReaderDef typedFieldDef: {
                            FieldValue fieldValue = this._fieldValues[ fieldInfo.FieldIndex ];
                            return typedFieldDef.Read( fieldValue );
                        }
                        case CustomValueReaderDef customFieldDef: {
                            return customFieldDef.Read( this );
                        }
                        default:
                            throw new NotSupportedException( "Unknown field value reader type." );
                    }
                } else {
                    return null;
                }
            }

            public SynchronizedResult< QuoteViewSpec > GetViewSpec()
            {
                if( !this.CheckIsValidState() )
                    return new StaticSynchronizedResult< QuoteViewSpec >(
                            SynchronizationStatus.Faulted,
                            "Quote object is disposed." );
                    
                FieldSetId fieldSetId = this._fieldsPackage?.FieldSetId;
                if( fieldSetId != null ) {
                    return this._fieldInfoCache.GetViewSpec( fieldSetId, this.Context );
                } else {
                    // Without a set id, one adapter is shared across calls: each repeat call
                    // raises its ref count, and when it is fully released it clears itself from
                    // the field so the next call makes a new one.
                    if( this._viewSpecAdapter != null ) {
                        this._viewSpecAdapter.IncrementRefCount();
                    } else {
                        this._viewSpecAdapter = new SynchronizedResultAdapter< QuoteViewSpec >( () => {
                            this._viewSpecAdapter = null;
                        } );
                    }
                    return this._viewSpecAdapter;
                }
            }


            /// <summary>
            /// Standard fields are checked first and map to the custom handles with index -1, since
            /// they may have no slot. Any other field must be an IndexedField of this package's
            /// set, and its Index is used directly, so a field from another set or one that is not
            /// indexed is not found.
            /// </summary>
            private bool TryGetFieldDef( in Field field,
                                         in FieldsPackage   fieldsPackage,
                                         out (int FieldIndex, FieldHandle FieldDef) fieldInfo )
            {
                fieldInfo = ( -1, null );

                if( TryGetCustomFieldDef( field, fieldsPackage, out CustomValueReaderDef customFieldDef ) ) {
                    fieldInfo = ( -1, customFieldDef );
                    return true;
                }

                ReadOnlyArray< FieldHandle > fieldDefinitions = fieldsPackage.FieldDefinitions;
                if( fieldDefinitions == null || fieldDefinitions.Length <= 0 ) {
                    return false;
                }

                switch( field ) {
                    case IndexedField indexedField when fieldsPackage.FieldSetId.Equals( indexedField.FieldSetId ): {
                        int fieldIndex = indexedField.Index;
                        fieldInfo = ( fieldIndex, fieldDefinitions[ fieldIndex ] );
                        return true;
                    }
                }

                return false;
            }

            /// <summary>
            /// Used only before a package exists; it answers from values the quote holds itself.
            /// </summary>
            private bool TryGetKnownFieldValue( Field field, out object value )
            {
                if( Fields.Symbol.Equals( field ) ) {
                    value = this.SymbolName;
                    return true;
                }
                if( Fields.Description.Equals( field ) ) {
                    value = this.Description;
                    return true;
                }
                if( Fields.SecurityType.Equals( field ) ) {
                    value = this.SecurityType;
                    return true;
                }
                if( Fields.PublisherTimeZone.Equals( field ) ) {
                    value = this.PublisherTimeZone;
                    return true;
                }

                value = null;
                return false;
            }

            /// <summary>
            /// Maps each standard Field to the package's custom handle for it; other fields return
            /// false.
            /// </summary>
            private static bool TryGetCustomFieldDef( Field field, FieldsPackage fieldsPackage, out CustomValueReaderDef fieldDef )
            {
                if( Fields.Symbol.Equals( field ) ) {
                    fieldDef = fieldsPackage.SymbolFieldDef;
                    return true;
                }
                if( Fields.Description.Equals( field ) ) {
                    fieldDef = fieldsPackage.DescriptionFieldDef;
                    return true;
                }
                if( Fields.SecurityType.Equals( field ) ) {
                    fieldDef = fieldsPackage.SecurityTypeFieldDef;
                    return true;
                }
                if( Fields.PublisherTimeZone.Equals( field ) ) {
                    fieldDef = fieldsPackage.PublisherTimeZoneFieldDef;
                    return true;
                }

                fieldDef = null;
                return false;
            }


            /// <summary>
            /// The package is applied first, so the value array has its new size before any values
            /// are written. Events then fire in this order: FieldsChanged, PropertyChanged,
            /// Changed, and finally the view-spec adapter is pointed at the real spec.
            /// </summary>
            public void UpdateInCapturedSyncContext( UpdateRecord updateRecord )
            {
                if( !this.CheckIsValidState() )
                    return;

                this._entity = updateRecord.Entity;
                // A new package resets every slot to Nil, so the same record's batch refills the
                // values from scratch.
                bool fieldSetChanged = UpdateFieldSetAndDefinitions( updateRecord.FieldsPackage );

                bool statusChanged = ValueUpdater< SynchronizationStatus >.TryUpdate( ref this._status, updateRecord.Status );
                bool errorMessageChanged = TryUpdateString( ref this._errorMessage, updateRecord.ErrorMessage );
                bool descriptionChanged = TryUpdateString( ref this._description, updateRecord.Description );
                bool securityTypeChanged = TryUpdateString( ref this._securityType, updateRecord.SecurityType );
                bool publisherTimeZoneChanged = ValueUpdater< TimeZoneInfo >.TryUpdate( ref this._publisherTimeZone, updateRecord.PublisherTimeZone );

                var updatedFieldsInfo =
                        UpdateFieldValues( updateRecord.Update, fieldSetChanged );
                if( fieldSetChanged ) {
                    this.FieldsChanged?.Invoke( this );
                }

                if( statusChanged || errorMessageChanged || fieldSetChanged ) {
                    // Picks a single args object: one change sends its own property, and two or
                    // more send the all-properties args. Example: status alone gives
                    // StatusPropertyArgs, error message alone gives ErrorMessagePropertyArgs, and
                    // status together with the field set gives AllPropertiesChangedArgs.
                    PropertyChangedEventArgs args = statusChanged ? WithSynchronizationStatusHelpers.StatusPropertyArgs : null;
                    args = !errorMessageChanged ? args : args == null
                                   ? WithSynchronizationStatusHelpers.ErrorMessagePropertyArgs :
                                    NotifyPropertyChangedHelpers.AllPropertiesChangedArgs;
                    args = !fieldSetChanged ? args : args == null 
                                   ? new PropertyChangedEventArgs( nameof(Fields) )
                                   : NotifyPropertyChangedHelpers.AllPropertiesChangedArgs;
                    if( args != null ) {
                        this.PropertyChanged?.Invoke( this, args );
                    }
                }

                // Changed is raised only when something a reader can see has changed, either a
                // value slot or one of the description, security type and time zone; a status
                // change alone does not raise it.
                if( updatedFieldsInfo.Count > 0
                    || descriptionChanged
                    || securityTypeChanged
                    || publisherTimeZoneChanged
                ) {
                    this.OnUpdated( updatedFieldsInfo,
                                    descriptionChanged,
                                    securityTypeChanged,
                                    publisherTimeZoneChanged,
                                    this._fieldsPackage?.FieldDefinitions ?? default,
                                    fieldSetChanged );
                }

                // A quote that handed out an adapter before its package was known now connects
                // that adapter to the real spec.
                if( fieldSetChanged && this._viewSpecAdapter != null ) {
                    FieldSetId fieldSetId = this._fieldsPackage?.FieldSetId;
                    if( fieldSetId != null ) {
                        this._viewSpecAdapter.SetUnderlyingResult(
                                this._fieldInfoCache.GetViewSpec( fieldSetId, this.Context ) );
                    } else {
                        this._viewSpecAdapter.SetErrorState( __fieldSetIdMissing );
                    }
                }
            }


            /// <summary>
            /// Creates the per-thread weak holder on first use; its target starts empty, so the
            /// first update on a thread allocates a buffer.
            /// </summary>
            private static WeakRef< Int32[] > UpdatedFieldsBuffer {
                get {
                    if( _updatedFieldsBuffer == null ) {
                        _updatedFieldsBuffer = new WeakRef< int[] >( null );
                    }
                    return _updatedFieldsBuffer;
                }
            }


            private const String __syncContextAccessMessage = "Attempting to access Quote object outside of synchronization context from which it was instantiated.";
            private const String __fieldSetIdMissing = "Quote field set identification is missing.";

            /// <summary>
            /// A released quote returns false so callers answer with defaults; a live quote used
            /// off its context throws.
            /// </summary>
            private bool CheckIsValidState()
            {
                if( this.IsReleased )
                    return false;
                SyncContextKeyHelpers.ThrowIfNotInContext(
                        this.Context,
                        __syncContextAccessMessage );

                return true;
            }

            /// <summary>
            /// When a String slot handle is given, the symbol is read from that slot and the
            /// handle's spec is reported. With null, the default spec is used and the value is the
            /// entity's text. A handle of another value type keeps its spec but reads like null.
            /// </summary>
            public static CustomFieldDef< String > GetSymbolFieldDef(
                    FieldHandle fieldDef = null )
            {
                return new CustomFieldDef< string >(
                        SymbolWithValueType,
                        fieldDef?.Spec ?? FieldHandleDefinitions.PriceSymbolFieldSpec,
                        GetSymbolReaderFunc( fieldDef ) );
            }

            public static CustomFieldDef< String > GetDescriptionFieldDef(
                    FieldHandle fieldDef = null )
            {
                return new CustomFieldDef< string >(
                        DescriptionWithValueType,
                        fieldDef?.Spec ?? FieldHandleDefinitions.DescriptionFieldSpec,
                        GetDescriptionReaderFunc( fieldDef ) );
            }

            public static CustomFieldDef< String > GetSecurityTypeFieldDef(
                    FieldHandle fieldDef = null )
            {
                return new CustomFieldDef< string >(
                        SecurityTypeWithValueType,
                        fieldDef?.Spec ?? FieldHandleDefinitions.SecurityTypeFieldSpec,
                        GetSecurityTypeReaderFunc( fieldDef ) );
            }

            /// <summary>
            /// The value always comes from the time zone held on the quote, never from a slot, and
            /// the spec is always the fixed default one.
            /// </summary>
            public static CustomFieldDef< TimeZoneInfo > GetPublisherTimeZoneFieldDef(
                    FieldHandle fieldDef = null )
            {
                return new CustomFieldDef< TimeZoneInfo >(
                        PublisherTimeZoneWithValueType,
                        FieldHandleDefinitions.PublisherTimeZoneFieldSpec,
                        PublisherTimeZoneReaderFunc );
            }

            /// <summary>
            /// The closure keeps the handle, and its Index picks the slot at read time from
            /// whatever value array the quote holds then.
            /// </summary>
            private static Func< PerContextQuote, Field< String >, String > GetSymbolReaderFunc( FieldHandle fieldDef )        {
                switch( fieldDef ) {
                    case FieldDef< String > strFieldDef: {
                        return ( quote, field ) => {
                            FieldValue value = quote._fieldValues[ strFieldDef.Index ];
                            return strFieldDef.Read( value );
                        };
                    }
                    default:
                        return ( quote, field ) => quote.SymbolName;
                }
            }

            private static Func< PerContextQuote, Field< String >, String > GetDescriptionReaderFunc( FieldHandle fieldDef )
            {
                switch( fieldDef ) {
                    case FieldDef< String > strFieldDef: {
                        return ( quote, field ) => {
                            FieldValue value = quote._fieldValues[ strFieldDef.Index ];
                            return strFieldDef.Read( value );
                        };
                    }
                    default:
                        return ( quote, field ) => quote.Description;
                }
            }

            private static Func< PerContextQuote, Field< String >, String > GetSecurityTypeReaderFunc( FieldHandle fieldDef )
            {
                switch( fieldDef ) {
                    case FieldDef< String > strFieldDef: {
                        return ( quote, field ) => {
                            FieldValue value = quote._fieldValues[ strFieldDef.Index ];
                            return strFieldDef.Read( value );
                        };
                    }
                    default:
                        return ( quote, field ) => quote.SecurityType;
                }
            }

            private static TimeZoneInfo PublisherTimeZoneReaderFunc( PerContextQuote quote, Field< TimeZoneInfo > field )
            {
                // A null quote also yields UTC.
                return quote?.PublisherTimeZone ?? TimeZoneInfo.Utc;
            }

            /// <summary>
            /// Copies every descriptive property of a public field into a CustomField and adds the
            /// value type, so it carries WithValueType just as set-backed fields do.
            /// </summary>
            private class StaticFieldWithValueType< T > : CustomField< T >, WithValueType
            {
                public StaticFieldWithValueType( Field< T >  field,
                                                 FieldValueType fieldValueType )
                        : base( field.Name,
                                field.DataType,
                                field.Description,
                                field.Role,
                                field.RoleGroup,
                                field.DisplayName )
                {
                    this.FieldValueType = fieldValueType;
                }

                public FieldValueType FieldValueType { get; }
            }

            /// <summary>
            /// Assigns only when the default equality comparer sees a difference and returns
            /// whether it did; for TimeZoneInfo this uses TimeZoneInfo's own equality.
            /// </summary>
            private static class ValueUpdater< T >
            {
                public static bool TryUpdate( ref T value, T newValue )
                {
                    if( EqualityComparer< T >.Default.Equals( value, newValue ) ) {
                        return false;
                    }
                    value = newValue;
                    return true;
                }
            }


            /// <summary>
            /// New slots start as Nil, which is also what a QueryError update becomes, so unset and
            /// errored slots look the same.
            /// </summary>
            private static FieldValue[] MakeFieldValues( int size )
            {
                var values = new FieldValue[ size ];
                for( int i = 0 ; i < values.Length ; i++ ) {
                    values[ i ] = SpecialFieldValue.Nil;
                }
                return values;
            }

            /// <summary>
            /// The same reference, or two empty strings, counts as unchanged; any other pair counts
            /// as a change without comparing contents, so two separate strings with equal text
            /// still report a change, and so does null to "" or "" to null.
            /// </summary>
            private static bool TryUpdateString( ref string value, string newValue )
            {
                // Use default "faster" comparison.
                if( ReferenceEquals( value, newValue ) ) {
                    return false;
                }

                // Check for empty strings.
                if( value?.Length == 0
                    && newValue switch {
                        "" => true,
                        _  => false,
                    }
                ) {
                    return false;
                }

                value = newValue;
                return true;
            }


            /// <summary>
            /// Returns Count -1 when there is nothing to apply (no batch or no array yet) and also
            /// when nothing changed, so a Count of 0 never occurs. Changed indices are appended
            /// through CollectionUtils.AddToBuffer, which is given max(4, length/2) as its last
            /// argument.
            /// </summary>
            private (int Count, Int32[] Indices) UpdateFieldValues( LiveDynamicQueryUpdate update, bool fieldSetChanged )
            {
                var retVal = (Count: -1, Indices: (Int32[])null);
                if( update == null )
                    return retVal;
                FieldValue[] fieldValues = this._fieldValues;
                if( fieldValues == null )
                    return retVal;

                int size = 0;
                if( !UpdatedFieldsBuffer.TryGetTarget( out Int32[] updatedFieldsBuffer ) ) {
                    updatedFieldsBuffer = new int[ 4 ];
                }

                foreach( DynamicFieldUpdate fieldUpdate in update ) {
                    if( this.UpdateFieldValue( fieldUpdate, fieldValues, fieldSetChanged ) ) {
                        size = CollectionUtils.AddToBuffer( ref updatedFieldsBuffer,
                                                            size,
                                                            fieldUpdate.Index,
                                                            Math.Max( 4, updatedFieldsBuffer.Length / 2 ) );
                    }
                }

                // The buffer, possibly grown, is stored back so the next update on this thread can
                // reuse it.
                UpdatedFieldsBuffer.SetTarget( updatedFieldsBuffer );
                return size > 0 ? ( size, updatedFieldsBuffer ) : retVal;
            }

            private bool UpdateFieldValue( DynamicFieldUpdate   fieldUpdate,
                                           FieldValue[]          fieldValues,
                                           bool                  fieldSetChanged )
            {
                FieldValue updatedValue = fieldUpdate.Value;
                // An error value for one field becomes Nil, so readers see an empty value instead
                // of the error.
                if( updatedValue.Type == FieldType.QueryError ) {
                    updatedValue = SpecialFieldValue.Nil;
                }
                try {
                    if( !updatedValue.Equals( fieldValues[ fieldUpdate.Index ] ) ) {
                        fieldValues[ fieldUpdate.Index ] = updatedValue;
                        return true;
                    }
                } catch( IndexOutOfRangeException e ) {
                    // An update index outside the array surfaces as an ApplicationException that
                    // names the entity.
                    throw new ApplicationException( $"Invalid field update index in {nameof(PerContextQuote)} for entity {this._entity?.ToString() ?? "<null>"}.", e );
                }

                return false;
            }

            /// <summary>
            /// Checks sizes only when value updates were applied, then raises Changed. A null field
            /// argument means that everything changed.
            /// </summary>
            private void OnUpdated( (int Count, int[] Indices) updatedFieldsInfo,
                                    bool                         descriptionUpdated,
                                    bool                         securityTypeUpdated,
                                    bool                         publisherTimeZoneUpdated,
                                    ReadOnlyArray< FieldHandle > fieldDefinitions,
                                    bool                         fieldSetChanged )
            {
                var (updatedFieldsCount, updatedFields) = updatedFieldsInfo;
                if( updatedFieldsCount >= 0 ) {
                    if( fieldDefinitions == null ) {
                        throw new InvalidOperationException( "Attempting to update per-context Quote fields before fields value store is initialized.");
                    }
                    if( fieldDefinitions.Length < updatedFieldsCount ) {
                        throw new InvalidOperationException( "Attempting to update more field values for a per-context Quote than are defined." );
                    }
                }

                var handler = this.Changed;
                if( handler == null )
                    return;

                // Example: with 40 handles and 12 changed slots, 12 > 10 holds but 12 > 13 does
                // not, so 12 separate events are raised; with 15 changed, one null event is raised
                // instead.
                if( fieldSetChanged
                    || ( updatedFieldsCount > 10
                         && updatedFieldsCount > fieldDefinitions.Length / 3 )     // Arbitrary - more than 1/3 of the set is updated.
                ) {
                    handler( this, null );
                } else {
                    if( descriptionUpdated ) {
                        handler( this, Fields.Description );
                    }
                    if( securityTypeUpdated ) {
                        handler( this, Fields.SecurityType );
                    }
                    if( publisherTimeZoneUpdated ) {
                        handler( this, Fields.PublisherTimeZone );
                    }
                    if( updatedFieldsCount > 0 && updatedFields != null ) {
                        for( int i = 0 ; i < updatedFields.Length ; i++ ) {
                            if( i >= updatedFieldsCount ) {
                                break;
                            }
                            int fieldDefIndex = updatedFields[ i ];
                            if( fieldDefIndex < 0 || fieldDefIndex >= fieldDefinitions.Length ) {
                                throw new IndexOutOfRangeException( $"Invalid index of Quote field definition: is {fieldDefIndex} but should be [0..{fieldDefinitions.Length})." );
                            }

                            FieldHandle fieldHandle = fieldDefinitions[ fieldDefIndex ];
                            // The symbol slot is reported as Fields.Symbol, not as the handle's
                            // own Field. A description, security-type or time-zone slot is skipped
                            // when that value was already reported above; otherwise it is reported
                            // with the handle's own Field.
                            if( fieldHandle.Spec.Key == FieldHandleDefinitions.PriceSymbolKey ) {
                                handler( this, Fields.Symbol );
                            } else if( descriptionUpdated && FieldHandleDefinitions.DescriptionKey == fieldHandle.Spec.Key ) {
                                continue;
                            } else if( securityTypeUpdated && FieldHandleDefinitions.SecurityTypeKey == fieldHandle.Spec.Key ) {
                                continue;
                            } else if( publisherTimeZoneUpdated && FieldHandleDefinitions.PublisherTimeZoneKey == fieldHandle.Spec.Key ) {
                                continue;
                            } else {
                                handler( this, fieldHandle.Field );
                            }
                        }
                    }
                }
            }

            private bool UpdateFieldSetAndDefinitions( FieldsPackage fieldsPackage )
            {
                // An equal package keeps the current values, even if it was built separately. When
                // the current package is null, every call counts as a change, even with a null
                // argument, and a null package leaves zero slots.
                if( this._fieldsPackage?.Equals( fieldsPackage ) == true ) {
                    return false;
                }

                this._fieldsPackage = fieldsPackage;
                // Every one of those needs updates only if FieldSetChanges (and once at init).
                this._fieldValues   = MakeFieldValues( fieldsPackage?.FieldDefinitions.Length ?? 0 );

                return true;
            }
        }
    }
}
