/*
 * Immutable results of QuoteViewSpecBuilder: the spec of one field set's view and its columns.
 * Values are stored as given, except that a column's comma-separated field keys are lower-cased
 * and split, and a missing primary flag becomes false.
 */
using System;
using QuadeRex;
using QuadeRex.Diagnostics;
using QuadeRex.Text;
using QuadeRex.Collections;

namespace Ellevo.Data.TorriRix
{
    internal sealed partial class DynamicQuoteHub
    {
        private sealed class QuoteViewSpecImpl :
                QuoteViewSpec
        {
            /// <summary>
            /// Arguments are stored without checks; the id and the field specs come from the
            /// package the spec was built from.
            /// </summary>
            public QuoteViewSpecImpl(
                    FieldSetId                    id, 
                    ReadOnlyArray< FieldSpec >    fieldSpecs, 
                    String                        name,
                    ReadOnlyArray< QuoteViewColumnSpec >    columns
            ) {
                this.Id = id;
                this.FieldSpecs = fieldSpecs;
                this.Name = name;
                this.Columns = columns;
            }

            public String Name { get; }
            public FieldSetId Id { get; }
            public ReadOnlyArray< QuoteViewColumnSpec > Columns { get; }
            public ReadOnlyArray< FieldSpec > FieldSpecs { get; }
        }

        private sealed class QuoteViewColumnSpecImpl :
                QuoteViewColumnSpec
        {

            public Field Field { get; }
            public String[] FieldKeys { get; }
            public String Name { get; }

            public String Description { get; }
            public Int32? Ordinal { get; }
            public ReadOnlyArray< ColumnGroup > Groups { get; }

            public ColumnAttributeCollection Attributes { get; }
            public TabularViewDerivation Derivation { get; }
            public Boolean IsPrimary { get; }
            public String SerializationName { get; }


            public QuoteViewColumnSpecImpl( Field                          field,
                                            String                         fieldKey,
                                            String                         name,
                                            String                         description,
                                            Int32?                         ordinal,
                                            ReadOnlyArray< ColumnGroup >   groups,
                                            ColumnAttributeCollection      attributes,
                                            TabularViewDerivation          derivation,
                                            Boolean?                       isPrimary,
                                            String                         serializationName
            ) {
                this.Field = field;
                // Example: "BID,Ask" gives ["bid", "ask"], while null or empty gives the shared
                // empty array. Spaces around the commas are kept.
                this.FieldKeys = String.IsNullOrEmpty( fieldKey )
                                     ? EmptyArray< String >.Instance
                                     : fieldKey.ToLowerInvariant().Split( ',' );
                // Name is the only argument that must not be null.
                this.Name = name ?? throw new ArgumentNullException( nameof(name) );
                this.Description = description;
                this.Ordinal = ordinal;
                this.Groups = groups;
                this.Attributes = attributes;
                this.Derivation = derivation;
                this.IsPrimary = isPrimary ?? default;
                this.SerializationName = serializationName;
            }
        }
    }
}
