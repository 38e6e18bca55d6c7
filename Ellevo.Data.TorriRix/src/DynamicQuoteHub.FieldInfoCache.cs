/*
 * Turns the field specs of a field set into typed handles that a quote uses to read its values.
 * FromSpec maps a spec's value type to the type its values are stored as, then uses that type's
 * numeric value to pick a factory from __fieldConverters. The factory builds a FieldDef<T> around
 * an IndexedField<T> keyed by field set and position. FieldDef reads one raw FieldValue from the
 * quote's value array through a generated reader, while CustomFieldDef computes its value from the
 * whole PerContextQuote through a supplied delegate. The small interfaces let callers handle both
 * kinds alike: FieldHandle gives the public Field and its spec, and the two reader interfaces
 * return boxed values when T is not known.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using Ellevo.Connectivity.AvalancheClient;
using Ellevo.Connectivity.IpcClient;
using QuadeRex;
using QuadeRex.Collections;
using QuadeRex.Diagnostics;

namespace Ellevo.Data.TorriRix
{
    internal sealed partial class DynamicQuoteHub
    {
        /// <summary>
        /// Indexed by the numeric value of the converted FieldValueType, so the entries must stay
        /// in the enum's declared order, and slot 0 throws. Each entry fixes both the CLR type T
        /// that readers return and the FieldDataType that tells consumers how to read it: the
        /// basis-points entry stores Int64? but marks it BasisPoints, and the fixed-decimal entry
        /// uses FixedPoint?.
        /// </summary>
        private static readonly Func< FieldSetId, FieldSpec, Int32, FieldHandle >[] __fieldConverters =
        {
                ( fieldSetId, spec, index ) => throw new InvalidOperationException( "Invalid field value type 'None'." ),  // None
                ( fieldSetId, spec, index ) => new FieldDef< Boolean? >( fieldSetId, spec, index, FieldDataType.Basic ),
                ( fieldSetId, spec, index ) => new FieldDef< Int16? >( fieldSetId, spec, index, FieldDataType.Basic ),
                ( fieldSetId, spec, index ) => new FieldDef< Int32? >( fieldSetId, spec, index, FieldDataType.Basic ),
                ( fieldSetId, spec, index ) => new FieldDef< UInt32? >( fieldSetId, spec, index, FieldDataType.Basic ),
                ( fieldSetId, spec, index ) => new FieldDef< Int64? >( fieldSetId, spec, index, FieldDataType.Basic ),
                ( fieldSetId, spec, index ) => new FieldDef< Double? >( fieldSetId, spec, index, FieldDataType.Basic ),
                ( fieldSetId, spec, index ) => new FieldDef< FixedPoint? >( fieldSetId, spec, index, FieldDataType.FixedDecimal ),
                ( fieldSetId, spec, index ) => new FieldDef< Int64? >( fieldSetId, spec, index, FieldDataType.BasisPoints ),
                ( fieldSetId, spec, index ) => new FieldDef< String >( fieldSetId, spec, index, FieldDataType.Basic ),
                ( fieldSetId, spec, index ) => new FieldDef< Date? >( fieldSetId, spec, index, FieldDataType.TwoKBoundedDate ),
                ( fieldSetId, spec, index ) => new FieldDef<TimeOfDay?>( fieldSetId, spec, index, FieldDataType.TimeOfDay ),
                ( fieldSetId, spec, index ) => new FieldDef< DateTime? >( fieldSetId, spec, index, FieldDataType.DateTime ),
                ( fieldSetId, spec, index ) => new FieldDef< AnnualDate? >( fieldSetId, spec, index, FieldDataType.AnnualDate )
        };


        /// <summary>
        /// Keys and default specs for the four fields every FieldsPackage exposes, whether or not
        /// the field set carries them. The string constants repeat the literal keys of the specs
        /// below and are compared case-sensitively in GenerateFieldsPackage and OnUpdated.
        /// </summary>
        internal static class FieldHandleDefinitions
        {
            public const String PriceSymbolKey = "pricesymbol";
            public const String DescriptionKey = "symboldescription";
            public const String SecurityTypeKey = "securitytype";
            public const String PublisherTimeZoneKey = "exchangetimezone";

            public static readonly FieldSpec PriceSymbolFieldSpec = new FieldSpec( "pricesymbol",
                                                                                   "Symbol",
                                                                                   "Security or Instrument name",
                                                                                   FieldValueType.String );
            public static readonly FieldSpec DescriptionFieldSpec = new FieldSpec( "symboldescription",
                                                                                   "Description",
                                                                                   "Symbol description",
                                                                                   FieldValueType.String );
            public static readonly FieldSpec SecurityTypeFieldSpec = new FieldSpec( "securitytype",
                                                                                    "Security Type",
                                                                                    "Security type",
                                                                                    FieldValueType.String );
            /// <summary>
            /// This spec has value type None and serves only as the spec of the custom time-zone
            /// handle; passing it to FromSpec would throw, because slot 0 of __fieldConverters
            /// handles None.
            /// </summary>
            public static readonly FieldSpec PublisherTimeZoneFieldSpec = new FieldSpec( "exchangetimezone",
                                                                                         "PublisherTimeZone",
                                                                                         "Data publisher's time zone",
                                                                                         FieldValueType.None );

            /// <summary>
            /// index is the spec's position in the set's field list, which is also the slot of its
            /// value in the quote's value array. Example: a HighPrecisionDate spec at index 7 is
            /// converted to Date and yields FieldDef&lt;Date?&gt; marked TwoKBoundedDate, which
            /// reads slot 7.
            /// </summary>
            public static FieldHandle FromSpec( FieldSetId fieldSetId, FieldSpec spec, Int32 index )
            {
                return __fieldConverters[ (Int32)ToConvertedType( spec.ValueType ) ].Invoke( fieldSetId, spec, index );
            }

            // The registry's types (FieldSetHelpers.MapFieldValueType), read as the query's field values hold them (as FidField reads them).
            private static FieldValueType ToConvertedType( FieldValueType valueType ) => valueType switch
            {
                FieldValueType.Decimal or FieldValueType.PrecisionPrice or FieldValueType.LowPrecisionPrice or FieldValueType.HighPrecisionQuantity => FieldValueType.Double,
                FieldValueType.HighPrecisionTimeStamp => FieldValueType.DateTime,
                FieldValueType.HighPrecisionTimeSpan => FieldValueType.TimeOfDay,
                FieldValueType.HighPrecisionDate => FieldValueType.Date,
                FieldValueType.UnsignedInt32 => FieldValueType.UInt32,
                _ => valueType
            };
        }

        /// <summary>
        /// Public Field identity for a set-backed field. Two instances are equal when they have the
        /// same T, FieldSetId and Index, whatever their names, so a Field taken from one package
        /// still matches an equal package built later. Index is also what PerContextQuote uses to
        /// find the value slot.
        /// </summary>
        [ DebuggerDisplay( "{ToDebugString()}" ) ]
        private sealed class IndexedField< T > : Field< T >, IndexedField, WithValueType
        {
            public FieldSetId FieldSetId { get; }
            public int Index { get; }
            public FieldValueType FieldValueType { get; }

            public override String Name { get; }
            public override String DisplayName { get; }
            public override String Description { get; }
            public override FieldRole Role { get; }
            public override String RoleGroup { get; }

            public IndexedField(
                    FieldSetId fieldSetId,
                    FieldSpec spec,
                    int index,
                    FieldDataType dataType,
                    FieldRole role,
                    string roleGroup )
                    : base( dataType )
            {
                this.Name = spec.Name;
                this.Description = spec.Description;
                this.DisplayName = spec.Name;
                this.Role = role;
                this.RoleGroup = roleGroup;

                // FieldSetId must not be null because equality and hashing depend on it.
                this.FieldSetId = fieldSetId ?? throw new ArgumentNullException( nameof(fieldSetId) );
                this.FieldValueType = spec.ValueType;
                // Negative indexes are rejected because Index is used directly as an array
                // subscript.
                if( index < 0 )
                    throw new ArgumentOutOfRangeException( nameof(index),
                                                           "Negative field indexes are not valid." );
                this.Index = index;
            }

            public override bool Equals( object obj )
            {
                if( ReferenceEquals( this, obj ) )
                    return true;
                // Only instances with the same T can be equal; an IndexedField<Int64?> and an
                // IndexedField<Double?> at the same position differ, even though their hash codes
                // match.
                return obj is IndexedField< T > other && this.EqualsInternal( other );
            }

            private bool EqualsInternal( IndexedField< T > other )
            {
                return this.FieldSetId.Equals( other.FieldSetId )
                       && this.Index == other.Index;
            }

            public override Int32 GetHashCode()
            {
                return HashCodeUtils.Combine( this.FieldSetId, this.Index );
            }


            public override string ToString()
            {
                return $"{this.FieldSetId}[{this.Index}]:{this.Name}";
            }

            public string ToDebugString()
            {
                return $"{this.FieldSetId}[{this.Index}]:{base.ToDebugString()}";
            }
        }

        /// <summary>
        /// Handle for a field whose value sits in one slot of the quote's FieldValue array. It
        /// pairs the public IndexedField&lt;T&gt; with a reader delegate for T, so a read is one
        /// delegate call with no switch on the type.
        /// </summary>
        private sealed class FieldDef< T > : FieldValueReaderDef
        {
            Field FieldHandle.Field => this._field;
            public FieldSpec Spec { get; }

            public int Index => this._field.Index;
            public FieldSetId FieldSetId => this._field.FieldSetId;

            private readonly IndexedField< T > _field;
            private readonly FieldValueReadHandler< T > _reader;

            public FieldDef( FieldSetId fieldSetId, FieldSpec spec, int index, FieldDataType dataType )
            {
                this.Spec = spec;
                this._field = new IndexedField< T >( fieldSetId,
                                                     spec,
                                                     index,
                                                     dataType,
                                                     spec.Role,
                                                     spec.RoleGroup );
                this._reader = FieldValueReadHandlerGenerator< T >.GeneratedReader;
            }

            /// <summary>
            /// Typed path used by PerContextQuote.Get&lt;T&gt;. The reader gets the parameter by
            /// ref, so it works on this method's local copy of the value.
            /// </summary>
            public T Read( FieldValue value )
            {
                return this._reader( ref value );
            }

            /// <summary>
            /// Boxed path used by GetSlow when T is not known at the call site.
            /// </summary>
            object FieldValueReaderDef.Read( FieldValue value )
            {
                return this._reader( ref value );
            }

            public override bool Equals( object obj )
            {
                return obj is FieldDef< T > other && this.Equals( other );
            }

            /// <summary>
            /// Equal when both the spec and the field match; the field comparison uses IndexedField
            /// equality, which comes down to the same set, the same index and the same T.
            /// </summary>
            public bool Equals( FieldHandle other )
            {
                if( ReferenceEquals( this, other ) ) {
                    return true;
                }
                if( other is FieldDef< T > td
                    && this.Spec.Equals( td.Spec )
                    && Equals( this._field, td._field ) ) {
                    return true;
                }
                return false;
            }

            public override int GetHashCode()
            {
                return HashCodeUtils.Combine( this.Spec, this._field );
            }
        }

        /// <summary>
        /// Handle for a field whose value is computed from the quote instead of read from a slot.
        /// The four standard fields (symbol, description, security type, publisher time zone) use
        /// it, so they can be read even when the field set lacks them. The delegate receives the
        /// quote and the public field.
        /// </summary>
        private sealed class CustomFieldDef< T > : CustomValueReaderDef
        {
            Field FieldHandle.Field => this._field;
            public FieldSpec Spec { get; }

            private readonly Field< T > _field;
            private readonly Func< PerContextQuote, Field< T >, T > _reader;

            public CustomFieldDef( Field< T > field,
                                   FieldSpec         fieldSpec,
                                   Func< PerContextQuote, Field< T >, T > readerFunc )
            {
                this._field  = field ?? throw new ArgumentNullException( nameof(field) );
                this._reader = readerFunc ?? throw new ArgumentNullException( nameof(readerFunc) );
                this.Spec    = fieldSpec;
            }

            public T Read( PerContextQuote quote )
            {
                return this._reader( quote, this._field );
            }

            object CustomValueReaderDef.Read( PerContextQuote quote )
            {
                return this._reader( quote, this._field );
            }

            public override bool Equals( object obj )
            {
                return obj is CustomFieldDef< T > other && this.Equals( other );
            }

            public bool Equals( FieldHandle other )
            {
                if( ReferenceEquals( this, other ) ) {
                    return true;
                }
                if( other is CustomFieldDef< T > td
                    && this.Spec.Equals( td.Spec )
                    && Equals( this._field, td._field ) ) {
                    return true;
                }
                return false;
            }

            public override int GetHashCode()
            {
                return HashCodeUtils.Combine( this.Spec, this._field );
            }
        }

        /// <summary>
        /// Shared view of both handle kinds as stored in FieldsPackage.FieldDefinitions; its
        /// value-based equality lets whole packages be compared.
        /// </summary>
        internal interface FieldHandle : IEquatable<FieldHandle>
        {
            Field Field { get; }
            FieldSpec Spec { get; }
        }

        /// <summary>
        /// Handles backed by one value slot; through IndexedField they also expose their set id and
        /// slot index.
        /// </summary>
        private interface FieldValueReaderDef : FieldHandle, IndexedField
        {
            Object Read( FieldValue value );
        }

        /// <summary>
        /// Handles whose value is computed from the whole per-context quote.
        /// </summary>
        private interface CustomValueReaderDef : FieldHandle
        {
            Object Read( PerContextQuote quote );
        }

        /// <summary>
        /// Lets PerContextQuote.TryGetFieldDef recognise a set-backed Field and find its slot
        /// without knowing T.
        /// </summary>
        private interface IndexedField
        {
            FieldSetId FieldSetId { get; }
            int Index { get; }
        }
    }
}
