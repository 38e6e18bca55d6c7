/*
 * Bundles everything derived from one field set: its id, the ordered handles whose keys form the
 * subscription's field list, and the four custom handles for symbol, description, security type
 * and publisher time zone. FieldInfoCache builds one package per set id, and the same instance is
 * passed to the hub, the live quote, the per-context quotes and the view-spec builder.
 * PerContextQuote uses its equality to decide whether the field set has changed.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using QuadeRex;
using QuadeRex.Collections;

namespace Ellevo.Data.TorriRix
{
    internal sealed partial class DynamicQuoteHub
    {
        private sealed class FieldsPackage :  IEquatable< FieldsPackage >
        {
            public readonly FieldSetId FieldSetId;
            public readonly ReadOnlyArray< FieldHandle > FieldDefinitions;
            /// <summary>
            /// None of the four custom handles can be null (checked in the constructor). Each one
            /// also appears in FieldDefinitions, either at its own position in the set or appended
            /// after the set's fields.
            /// </summary>
            public readonly CustomValueReaderDef SymbolFieldDef;
            public readonly CustomValueReaderDef DescriptionFieldDef;
            public readonly CustomValueReaderDef SecurityTypeFieldDef;
            public readonly CustomValueReaderDef PublisherTimeZoneFieldDef;


            public FieldsPackage(
                    FieldSetId fieldSetId,
                    FieldHandle[] fields,
                    CustomValueReaderDef symbolFieldDef,
                    CustomValueReaderDef descriptionFieldDef,
                    CustomValueReaderDef securityTypeDef,
                    CustomValueReaderDef publisherTimeZoneFieldDef )
            {
                this.FieldSetId       = fieldSetId ?? throw new ArgumentNullException( nameof(fieldSetId) );
                // For every i below the set's field count, FieldDefinitions[i] belongs to the
                // set's field at position i; the standard handles the set lacks follow after
                // those.
                this.FieldDefinitions = fields     ?? throw new ArgumentNullException( nameof(fields) );
                this.SymbolFieldDef = symbolFieldDef
                                              ?? throw new ArgumentNullException(
                                                      nameof(symbolFieldDef) );
                this.DescriptionFieldDef = descriptionFieldDef
                                                 ?? throw new ArgumentNullException(
                                                         nameof(descriptionFieldDef) );
                this.SecurityTypeFieldDef = securityTypeDef
                                                   ?? throw new ArgumentNullException(
                                                           nameof(securityTypeDef) );
                this.PublisherTimeZoneFieldDef = publisherTimeZoneFieldDef
                                               ?? throw new ArgumentNullException(
                                                       nameof(publisherTimeZoneFieldDef) );
            }


            /// <summary>
            /// The description, security-type and time-zone handles are not compared, so two
            /// packages count as equal when their set id, handle array and symbol handle match.
            /// </summary>
            public bool Equals( FieldsPackage other )
            {
                return other != null 
                       && EqualFieldDefs( this.SymbolFieldDef, other.SymbolFieldDef )
                       && this.FieldSetId.Equals( other.FieldSetId )
                       && this.FieldDefinitions.Equals( other.FieldDefinitions );
            }
            public override bool Equals( object obj ) => Equals( obj as FieldsPackage );

            public override Int32 GetHashCode()
            {
                return HashCodeUtils.Combine( this.FieldSetId,
                                              this.FieldDefinitions,
                                              this.SymbolFieldDef );
            }


            /// <summary>
            /// Yields each handle's public Field lazily, in FieldDefinitions order, including the
            /// appended standard fields.
            /// </summary>
            public IEnumerable< Field > GetFields()
            {
                foreach( var fieldDef in this.FieldDefinitions ) {
                    yield return fieldDef.Field;
                }
            }

            /// <summary>
            /// Treats two nulls as equal and a null against a non-null as unequal; otherwise the
            /// handle's own equality decides.
            /// </summary>
            private static bool EqualFieldDefs( FieldHandle x, FieldHandle y )
            {
                switch( x ) {
                    case null when y == null: {
                        return true;
                    }
                    case null: {
                        return false;
                    }
                    default: {
                        return x.Equals( y );
                    }
                }
            }

            /// <summary>
            /// True when the handle's key equals the key of any of the four custom handles.
            /// </summary>
            private bool IsSpecialField( FieldHandle fieldDef )
            {
                string key = fieldDef.Spec.Key;
                return this.SymbolFieldDef.Spec.Key == key
                       || this.DescriptionFieldDef.Spec.Key == key
                       || this.SecurityTypeFieldDef.Spec.Key == key
                       || this.PublisherTimeZoneFieldDef.Spec.Key == key;
            }
        }
    }
}
