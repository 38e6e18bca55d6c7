/*
 * Builds a fixed set of numeric fields, one per year counting back from a start year, along with
 * the identity objects that let the data system tell such sets apart. SeasonalFieldSet creates its
 * field array once in the constructor and tags itself with a SeasonalSetId made from the same
 * arguments. Every SeasonalSetId converts to the single SeasonalFieldSetKey instance, whatever its
 * range, so all seasonal sets share one key while their ids stay distinct. The set never changes
 * after construction, so its status is always Ready and its change events keep no subscribers.
 */
using System;
using System.ComponentModel;
using QuadeRex;
using Ellevo.Data;

using QuadeRex.Collections;

namespace Storm.Ui
{
    /// <summary>
    /// Key designating seasonal field sets in queries.
    /// </summary>
    public sealed class SeasonalFieldSetKey : FieldSetKey
    {
        /// <summary>
        /// The constructor is private so that Instance is the only object of this type, which is
        /// what makes the reference checks below a complete equality test.
        /// </summary>
        private SeasonalFieldSetKey() { }

        public static SeasonalFieldSetKey Instance { get; } = new SeasonalFieldSetKey();

        public override bool Equals(FieldSetKey other)
        {
            return ReferenceEquals(this, other);
        }

        public override bool Equals(object obj)
        {
            return ReferenceEquals(this, obj);
        }

        public override int GetHashCode()
        {
            // A constant hash is consistent with equality here because only one instance can
            // exist.
            return 0;
        }

        public override string ToString()
        {
            return "SeasonalKey";
        }
    }

    /// <summary>
    /// Id designating seasonal field sets. We need an Id to pass within the DataSource system.
    /// Two instances of the class are considered equal if they cover the same starting year
    /// and the same number of years back.
    /// </summary>
    public sealed class SeasonalSetId : FieldSetId
    {
        private readonly int _fromYear;
        private readonly int _yearsBack;

        public SeasonalSetId(int fromYear, int yearsBack) 
        {
            _fromYear = fromYear;
            _yearsBack = yearsBack;
        }

        // Turn this into a FieldSetKey, which is a somewhat more general ("key")
        // representation of a FieldSetId.
        protected override FieldSetKey ToFieldSetKey()
        {
            // Every range maps to this same shared key, so the year range is carried only by the
            // id itself.
            return SeasonalFieldSetKey.Instance;
        }

        private bool Equals(SeasonalSetId other)
        {
            // Null is never equal; otherwise two ids are equal when both the start year and the
            // count match, so (100, 3) equals another (100, 3) but not (100, 4).
            return !ReferenceEquals(other, null) && ( ReferenceEquals(this, other) || _fromYear == other._fromYear && _yearsBack == other._yearsBack);
        }

        public override bool Equals(FieldSetId other)
        {
            // The as cast turns an id of any other FieldSetId type into null, which the private
            // overload reports as unequal.
            return Equals(other as SeasonalSetId);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as SeasonalSetId);
        }

        public override int GetHashCode()
        {
            // Hashes exactly the two values that equality compares, so equal ids always give equal
            // hashes.
            return HashCodeUtils.Combine(_fromYear, _yearsBack);
        }

        public override string ToString()
        {
            // Prints fromYear minus yearsBack, then fromYear, so (100, 3) gives "SeasonalSetId 97
            // - 100".
            return string.Format("SeasonalSetId {0} - {1}", _fromYear - _yearsBack, _fromYear);
        }
    }

    /// <summary>
    /// A field set containing one numeric field per year, counting back from a starting year.
    /// </summary>
    public class SeasonalFieldSet : FieldSet
    {
        private readonly FieldSpec[] _fields;
        private const int DefaultYearsBack = 70;

        /// <summary>
        /// Evaluated once at type initialization, so its start year is the UTC year at that moment,
        /// not at each use.
        /// </summary>
        public static SeasonalFieldSet Default = new SeasonalFieldSet(DateTime.UtcNow.Year, DefaultYearsBack);

        public SeasonalFieldSet(int fromYear = 0, int yearsBack = DefaultYearsBack)
        {
            _fields = MakeFields(fromYear, yearsBack);
            // The id keeps the arguments as passed, so a set built with the default fromYear of 0
            // gets an id holding 0 rather than the year MakeFields substituted.
            Id = new SeasonalSetId(fromYear, yearsBack);
        }

        private FieldSpec[] MakeFields(int fromYear, int yearsBack)
        {
            // A zero or negative start year falls back to the current UTC year, and a non-positive
            // count falls back to 70, so the array below always has at least one slot.
            if (fromYear <= 0){ 
                fromYear = DateTime.UtcNow.Year;
            }
            
            if (yearsBack <= 0)
            {
                yearsBack = DefaultYearsBack;
            }
            
            var yearsList = new FieldSpec[yearsBack];
            var year = fromYear;
            var ndx = 0;
            
            // The do-while runs at least once, which the guards above allow; for fromYear 100 and
            // yearsBack 3 it fills slots 0 to 2 with fields "100", "99" and "98", newest first.
            do
            {
                yearsList[ndx++] = MakeFieldForYear(year--);
            } while (ndx < yearsBack);
            return yearsList;
        }

        private FieldSpec MakeFieldForYear(int year)
        {
            // The year's decimal text is passed for all three string arguments, and every field is
            // typed as a number.
            var field = year.ToString();
            return new FieldSpec(field, field, field, FieldValueType.StandardNumber);
        }

        #region implementation of FieldSet:

        public FieldSetId Id { get; }

        /// <summary>
        /// Exposes the array built in the constructor; nothing in this class writes to it
        /// afterward.
        /// </summary>
        public QuadeRex.Collections.ReadOnlyArray<FieldSpec> Fields => _fields;

        // Indicates a complete and valid list of field definitions, ready for use.
        public SynchronizationStatus Status => SynchronizationStatus.Ready;

        // Provides an error message if Status is in any of the failed states, or the empty
        // string otherwise.
        public string ErrorMessage => string.Empty;

        // This event is the mechanism implementers may use to communicate new information
        // about the set of fields that are available for use.
        public event FieldsLoadedEventHandler FieldsLoaded
        {
            // ReSharper disable ValueParameterNotUsed
            // ReSharper disable UnusedParameter.Local
            // Since this object represents a dedicated, non-shared data structure, we can
            // never have a change to the field definitions (if they happen to change, we
            // represent that change with a new instance and thus a different Id).
            add { }
            // Both accessors ignore the handler, so subscribing stores nothing and no subscriber
            // is ever called.
            remove { }
            // ReSharper restore UnusedParameter.Local
            // ReSharper restore ValueParameterNotUsed
        }

        // This event is the mechanism that implementers may use to communicate changes in their
        // synchronization status. It indicates that this Status property has changed.
        public event PropertyChangedEventHandler PropertyChanged
        {
            // ReSharper disable ValueParameterNotUsed
            // ReSharper disable UnusedParameter.Local
            // Same comment as for the FieldsLoaded event -- never changes.
            add { }
            // As with FieldsLoaded, handlers are discarded, so no property change is ever raised.
            remove { }
            // ReSharper restore UnusedParameter.Local
            // ReSharper restore ValueParameterNotUsed
        }

        // The DisposeFieldSet method is called once for each call to a FieldSetProvider's
        // GetFieldSet method. Beware of reference count semantics: note that GetFieldSet may
        // return the same object for different callers but expects a distinct call to
        // Dispose by each caller. It is therefore the implementer's responsibility to
        // do whatever is needed so that the last call to Dispose (and only the last) can
        // properly act to, say, disconnect from the source of field definitions.
        public void Dispose()
        {
        }
        #endregion
    }
}
