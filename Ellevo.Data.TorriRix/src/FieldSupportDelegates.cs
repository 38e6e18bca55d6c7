using QuadeRex.Collections;

namespace Ellevo.Data.TorriRix
{
    /// <summary>Whether a field spec is chosen for the given kinds of query.</summary>
    public delegate bool FieldSpecPredicate(in FieldSpec fieldSpec, FieldQueryTypeSupport queryTypes);

    /// <summary>Whether a field of a field set can be asked for in the given kind of query.</summary>
    public delegate bool IsFieldSupportedCheckHandler(FieldSetId fieldSetId, in FieldSpec fieldSpec, FieldQueryTypeSupport queryType);

    /// <summary>The support check to use for the fields of a field set in an aggregation, or null for the default one.</summary>
    public delegate IsFieldSupportedCheckHandler FieldSupportCheckFactory(FieldSetId fieldSetId, ReadOnlyArray<FieldSpec> fields, AggregationType aggregationType, bool permitKeyFieldInList);
}
