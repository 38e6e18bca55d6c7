/*
 * Builds an immutable collection of fields from field specs. Each field gets a display position, a
 * separate reader index, and an entry in a name-to-position map, and the collection also records a
 * default field and the reader indices of the primary price and volume roles. The constructor
 * converts the specs once through FieldsConversionHelpers and shares the resulting pair array
 * between the FieldAccess and SpecAccess views and their struct enumerators. FieldInfo values
 * point back to the owning collection and resolve their Field through its Fields view. A null,
 * default or empty conversion result yields the same empty state that MakeEmpty produces.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using QuadeRex.Collections;
using QuadeRex.Diagnostics;

namespace Ellevo.Data.TorriRix
{
    public sealed partial class FieldsCollection : IEnumerable<Field>, IEnumerable
    {
        /// <summary>
        /// Indexed by display position; each entry carries that position and the field's reader
        /// index.
        /// </summary>
        private readonly ReadOnlyArray<FieldInfo> _fields;
        /// <summary>
        /// Maps a field name to its display position, not to its reader index.
        /// </summary>
        private readonly StringMap<int> _nameToFieldInfoMap;
        private static readonly FieldInfo __emptyFieldInfo;

        /// <summary>
        /// Sets every member to its empty value; reached only through MakeEmpty.
        /// </summary>
        private FieldsCollection()
        {
            _fields = EmptyReadOnlyArray<FieldInfo>.Instance;
            _nameToFieldInfoMap = StringMap.Empty<int>.Instance;
            Fields = new FieldAccess(EmptyReadOnlyArray<FieldWithSpec>.Instance);
            Specs = new SpecAccess(EmptyReadOnlyArray<FieldWithSpec>.Instance);
            PrimaryRoleFields = RoleAccess.GetEmpty();
            DefaultField = null;
        }

        public FieldsCollection(FieldSetId fieldSetId, IEnumerable<FieldSpec> fields, AggregationType aggregationType, string defaultFieldKey = null)
        {
            // A null sequence throws before any conversion; an empty sequence is allowed and ends
            // up in the empty branch below.
            ExceptionHelpers.ThrowIfNull(fields, "fields");

            var r = FieldsConversionHelpers.GetHistoricFieldsFromFieldSpecs(fields, aggregationType, fieldSetId);
            var fieldsAndSpecs = r?.ToReadOnlyArray();
            // True when the conversion returned null, a default array, or no elements; every
            // member then takes the same empty value as in the private constructor.
            if (fieldsAndSpecs is not { IsDefaultOrEmpty: false })
            {
                _fields = EmptyReadOnlyArray<FieldInfo>.Instance;
                _nameToFieldInfoMap = StringMap.Empty<int>.Instance;
                Fields = new FieldAccess(EmptyReadOnlyArray<FieldWithSpec>.Instance);
                Specs = new SpecAccess(EmptyReadOnlyArray<FieldWithSpec>.Instance);
                PrimaryRoleFields = RoleAccess.GetEmpty();
                DefaultField = null;
                return;
            }

            // i1 and i2 are independent reader counters: string-typed fields are numbered by i2
            // and all others by i1, so reader indices restart for each kind. Role indices start at
            // -1, meaning the role is absent.
            var i1 = 0;
            var i2 = 0;
            var displayIndex = 0;
            var firstIndex = -1;
            var lastIndex = -1;
            var minIndex = -1;
            var maxIndex = -1;
            var openInterestIndex = -1;
            var volumeIndex = -1;
            var midPointIndex = -1;

            var fieldInfos = new FieldInfo[fieldsAndSpecs.Value.Length];
            var nameToFieldInfoMap = new MapBuilder<string, int>(fieldInfos.Length);
            
            // Example: fields typed double, string, double get display positions 0, 1, 2 and
            // reader indices 0, 0, 1.
            foreach (var (field, fieldSpec) in fieldsAndSpecs.Value)
            {
                //
                //  Indentify default field.
                //
                if (fieldSpec.Key.Equals(defaultFieldKey))
                {
                    DefaultField = field;
                }

                //
                //  Identity reader index.
                //
                var readerIndex = field.Type == typeof(string) ? i2++ : i1++;

                //
                //  Create FieldInfo.
                //
                fieldInfos[displayIndex] = new FieldInfo(this, displayIndex, readerIndex);

                //
                //  Create map from field names to field indices
                //
                nameToFieldInfoMap.Add(field.Name, displayIndex);

                //
                //  Identify primary fields, but ignore group
                //  membership, as these are field sets not
                //  individual fields...
                //
                if (string.IsNullOrEmpty(fieldSpec.RoleGroup))
                {
                    // Each case records the reader index, not the display position. If two
                    // ungrouped fields share a role, the later field's index is kept, and roles
                    // not listed here are ignored.
                    switch (fieldSpec.Role)
                    {
                        case FieldRole.FirstPrice: firstIndex = readerIndex; break;
                        case FieldRole.LastPrice: lastIndex = readerIndex; break;
                        case FieldRole.DailyMinPrice: minIndex = readerIndex; break;
                        case FieldRole.DailyMaxPrice: maxIndex = readerIndex; break;
                        case FieldRole.NewOpenInterest: openInterestIndex = readerIndex; break;
                        case FieldRole.NewVolume: volumeIndex = readerIndex; break;
                        case FieldRole.CurrentMidPrice: midPointIndex = readerIndex; break;
                    }
                }

                // Advanced only after this field's FieldInfo and map entry have used the current
                // position.
                displayIndex++;
            }

            _fields = fieldInfos;
            _nameToFieldInfoMap = StringMap.Ordinal(nameToFieldInfoMap);
            Fields = new FieldAccess(fieldsAndSpecs.Value);
            Specs = new SpecAccess(fieldsAndSpecs.Value);
            // Any role with no matching ungrouped field is passed on as -1.
            PrimaryRoleFields = new RoleAccess(fieldInfos, firstIndex, lastIndex, minIndex, maxIndex, openInterestIndex, volumeIndex, midPointIndex);
            // Falls back to a per-aggregation default only when no spec key matched
            // defaultFieldKey.
            if (DefaultField == null)
            {
                DefaultField = FieldsConversionHelpers.GetDefaultHistoricFieldPerAggregation(fieldsAndSpecs.Value, aggregationType);
            }
        }
        /// <summary>
        /// Each call builds a new instance rather than returning a shared one.
        /// </summary>
        public static FieldsCollection MakeEmpty()
        {
            return new FieldsCollection();
        }


        public Field DefaultField { get; }
        /// <summary>
        /// Follows the Fields view, so it is zero on both empty paths.
        /// </summary>
        public int Count => Fields.Count;

        public FieldAccess Fields { get; }
        public SpecAccess Specs { get; }
        public RoleAccess PrimaryRoleFields { get; }

        /// <summary>
        /// Returns the struct enumerator directly so that foreach over the collection uses it
        /// without boxing; the two explicit implementations below box the same enumerator.
        /// </summary>
        public FieldEnumerator GetEnumerator()
        {
            return Fields.GetEnumerator();
        }
        IEnumerator<Field> IEnumerable<Field>.GetEnumerator()
        {
            return Fields.GetEnumerator();
        }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return Fields.GetEnumerator();
        }

        /// <summary>
        /// Hands out the same array that the Fields view enumerates.
        /// </summary>
        internal ReadOnlyArray<FieldWithSpec> GetFieldsWithSpecs()
        {
            return Fields.GetFieldsWithSpecs();
        }

        public readonly partial struct FieldAccess : IEnumerable<Field>, IEnumerable
        {
            /// <summary>
            /// Holds the same pair array as SpecAccess; this view only reads it.
            /// </summary>
            private readonly ReadOnlyArray<FieldWithSpec> _fields;

            internal FieldAccess(ReadOnlyArray<FieldWithSpec> fields)
            {
                _fields = fields;
            }

            public FieldEnumerator GetEnumerator()
            {
                return new FieldEnumerator(_fields);
            }

            IEnumerator<Field> IEnumerable<Field>.GetEnumerator()
            {
                return new FieldEnumerator(_fields);
            }
            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return new FieldEnumerator(_fields);
            }

            internal ReadOnlyArray<FieldWithSpec> GetFieldsWithSpecs()
            {
                return _fields;
            }
        }

        /// <summary>
        /// Enumerates the specs of the same pairs that FieldAccess walks, so both views list items
        /// in the same display order.
        /// </summary>
        public readonly struct SpecAccess : IEnumerable<FieldSpec>, IEnumerable
        {
            private readonly ReadOnlyArray<FieldWithSpec> _fields;

            internal SpecAccess(ReadOnlyArray<FieldWithSpec> fields)
            {
                _fields = fields;
            }

            public SpecEnumerator GetEnumerator()
            {
                return new SpecEnumerator(_fields);
            }

            IEnumerator<FieldSpec> IEnumerable<FieldSpec>.GetEnumerator()
            {
                return new SpecEnumerator(_fields);
            }
            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return new SpecEnumerator(_fields);
            }

            /// <summary>
            /// Returns the pair array typed as a plain sequence.
            /// </summary>
            internal IEnumerable<FieldWithSpec> GetFieldsWithSpecs()
            {
                return _fields;
            }
        }

        /// <summary>
        /// Holds the reader indices of the primary roles, with -1 marking a role that no ungrouped
        /// field had.
        /// </summary>
        public readonly struct RoleAccess
        {
            private readonly int _first;
            private readonly int _last;
            private readonly int _min;
            private readonly int _max;
            private readonly int _openInterest;
            private readonly int _volume;
            private readonly int _midPoint;
            private readonly FieldInfo[] _fields;

            public RoleAccess(FieldInfo[] fields, int first, int last, int min, int max, int openInterest, int volume, int midPoint)
            {
                _fields = fields;
                _first = first;
                _last = last;
                _min = min;
                _max = max;
                _openInterest = openInterest;
                _volume = volume;
                _midPoint = midPoint;
            }

            public static RoleAccess GetEmpty()
            {
                // Every role is -1 and the field array is empty, matching what the constructor
                // builds when there are no fields.
                return new RoleAccess(EmptyArray<FieldInfo>.Instance, -1, -1, -1, -1, -1, -1, -1);
            }
        }

        public partial struct FieldEnumerator : IEnumerator<Field>
        {
            private readonly ReadOnlyArray<FieldWithSpec> _fields;
            /// <summary>
            /// -1 means positioned before the first element, so MoveNext must run before Current is
            /// read.
            /// </summary>
            private int _currentIndex;

            internal FieldEnumerator(ReadOnlyArray<FieldWithSpec> fields)
            {
                _fields = fields;
                _currentIndex = -1;
            }

            public void Reset()
            {
                // Returns to the constructor's start state, so enumeration restarts from before
                // the first element.
                _currentIndex = -1;
            }

            /// <summary>
            /// Holds no resources, so there is nothing to release.
            /// </summary>
            public void Dispose()
            {
            }
        }

        public partial struct SpecEnumerator : IEnumerator<FieldSpec>
        {
            private readonly ReadOnlyArray<FieldWithSpec> _fields;
            /// <summary>
            /// Uses the same -1 start state as FieldEnumerator.
            /// </summary>
            private int _currentIndex;

            internal SpecEnumerator(ReadOnlyArray<FieldWithSpec> fields)
            {
                _fields = fields;
                _currentIndex = -1;
            }

            public void Reset()
            {
                _currentIndex = -1;
            }

            public void Dispose()
            {
            }
        }

        public readonly struct FieldInfo
        {
            private readonly FieldsCollection _owner;
            /// <summary>
            /// Display position used to fetch the Field from the owner; distinct from the public
            /// reader Index.
            /// </summary>
            private readonly int _index;
            public FieldInfo(FieldsCollection owner, int index, int readerIndex)
            {
                _owner = owner;
                _index = index;
                Index = readerIndex;
            }
            /// <summary>
            /// Reader index, counted separately among string fields and among non-string fields.
            /// </summary>
            public int Index { get; }
            /// <summary>
            /// A default FieldInfo has no owner and therefore reports empty.
            /// </summary>
            public bool IsEmpty => _owner == null;
            /// <summary>
            /// Turns an empty value into null so that callers can test presence with a nullable.
            /// </summary>
            public FieldInfo? AsNullable => IsEmpty ? null : this;
            public Type Type => Field.Type;
            /// <summary>
            /// Resolves through the owner's Fields view by display position, so it needs a
            /// non-empty value; Type above depends on this.
            /// </summary>
            public Field Field => _owner.Fields[_index];
        }
    }
}
