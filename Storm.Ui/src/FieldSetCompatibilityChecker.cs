using System;
using System.Linq;
using Storm.Layout;
using QuadeRex.Collections;
using Ellevo.Data;

namespace Storm.Ui
{
    /// <summary>
    /// A utility class to check whether a symbol set contains FieldSets compatible with one another.
    /// </summary>
    internal partial class FieldSetCompatibilityChecker
    {
        private bool? _allMergedSymbolsHaveCompatibleFieldSets;
        private readonly ReadOnlyArray<SelectedSymbolBase> _symbols;
        private readonly bool _useUnderlyingFieldSet;

        public FieldSetCompatibilityChecker(ReadOnlyArray<SelectedSymbolBase> symbols, bool useUnderlyingFieldSet)
        {
            _symbols = symbols;
            _useUnderlyingFieldSet = useUnderlyingFieldSet;
        }

        /// <summary>
        /// Returns true if all symbols in the set have FieldSets that are compatible with one another.
        /// </summary>
        /// <remarks>
        /// This method will only return true if all symbols in the set meet one of the following two requirements:
        /// (1) They all have the same FieldSet.
        /// (2) They all have different FieldSets that contain exactly the same FieldSpecs in any order.
        /// The result is cached until <see cref="InvalidateCachedResult"/> is called.
        /// </remarks>
        public bool AllMergedSymbolsHaveCompatibleFieldSets(FieldQueryTypeSupport queryType)
        {
            _allMergedSymbolsHaveCompatibleFieldSets ??= getAllMergedSymbolsHaveCompatibleFieldSets();
            return _allMergedSymbolsHaveCompatibleFieldSets.Value;
        }

        public void InvalidateCachedResult()
        {
            _allMergedSymbolsHaveCompatibleFieldSets = null;
        }

        private struct tIsFieldSetCompatible
        {
            public FieldSetId referenceId;
            public FieldSpec[] referenceFields;
        }

        private static bool isFieldSetCompatible(IFieldSetData fieldSetData, ref tIsFieldSetCompatible tuple)
        {
            if (fieldSetData == null)
            {
                return false;
            }
            if (tuple.referenceId == null)
            {
                tuple.referenceId = fieldSetData.Id;
                tuple.referenceFields = fieldSetData.AvailableFields.Fields.OrderBy(fs => fs.Key).ToArray();
                return true;
            }
            if (tuple.referenceId == fieldSetData.Id)
            {
                return true;
            }
            return tuple.referenceFields.SequenceEqual(fieldSetData.AvailableFields.Fields.OrderBy(fs => fs.Key));
        }
    }
}
