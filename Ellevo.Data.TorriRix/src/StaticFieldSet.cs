/*
 * Holds a fixed snapshot of a field set: id, fields, status, optional error message and the UTC
 * time it was made. Instances come only from the three factories, for stable, synchronizing and
 * erroneous sets. Since nothing in it changes after construction, its change events keep no
 * handlers and Dispose does nothing.
 */
using System;
using System.ComponentModel;
using QuadeRex;
using QuadeRex.Collections;
using QuadeRex.Diagnostics;

namespace Ellevo.Data.TorriRix
{
    internal sealed class StaticFieldSet
           : FieldSet
           , IEquatable<StaticFieldSet>
    {
        /// <summary>
        /// Private, so every instance goes through a factory. SaveTime is taken at construction,
        /// and the cache traces it in local time when a snapshot is replaced.
        /// </summary>
        private StaticFieldSet(
            FieldSetId id,
            in        ReadOnlyArray<FieldSpec> fields,
            SynchronizationStatus                       status,
            string? errorMessage = null)
        {
            ExceptionHelpers.ThrowIfNull(id, nameof(id));

            Id                                 = id;
            Fields                          = fields;
            SaveTime                        = DateTime.UtcNow;
            Status             = status;
            ErrorMessage = errorMessage;
        }

        public static StaticFieldSet MakeStableSet(
            FieldSetId          id,
            in ReadOnlyArray<FieldSpec> fields)
        {
            // Rejects a default, uninitialized ReadOnlyArray; an empty but initialized array is
            // accepted.
            if (fields.IsDefault)
            {
                ExceptionHelpers.ThrowArgument(nameof(fields), "Invalid fields array.");
            }

            return new StaticFieldSet(id, fields, SynchronizationStatus.Stable);
        }

        /// <summary>
        /// Placeholder with no fields, marked Synchronizing.
        /// </summary>
        public static StaticFieldSet MakeSynchronizingSet(
            FieldSetId id)
        {
            return new StaticFieldSet(
                id,
                EmptyReadOnlyArray<FieldSpec>.Instance,
                SynchronizationStatus.Synchronizing);
        }

        /// <summary>
        /// No fields, and the message may be null.
        /// </summary>
        public static StaticFieldSet MakeErroneousSet(
            FieldSetId  id,
            string?     errorMessage)
        {
            return new StaticFieldSet(
                id,
                EmptyReadOnlyArray<FieldSpec>.Instance,
                SynchronizationStatus.Erroneous,
                errorMessage);
        }

        public DateTime                    SaveTime  { get; }

        public FieldSetId                     Id                           { get; }
        public ReadOnlyArray<FieldSpec> Fields                { get; }
        public SynchronizationStatus        Status       { get; }
        public string?                         ErrorMessage { get; }

        /// <summary>
        /// SaveTime is left out, so two snapshots that differ only in when they were made are
        /// equal. Fields are compared with ReadOnlyArray's == operator.
        /// </summary>
        public bool Equals(StaticFieldSet? other)
        {
            return other != null &&
                   FieldSetId.Equals(Id, other.Id) &&
                   Status == other.Status &&
                   ErrorMessage == other.ErrorMessage &&
                   Fields == other.Fields;
        }

        /// <summary>
        /// Handlers are discarded, so subscribers are never called.
        /// </summary>
        event FieldsLoadedEventHandler FieldSet.FieldsLoaded
        {
            add { }
            remove { }
        }

        event PropertyChangedEventHandler? INotifyPropertyChanged.PropertyChanged
        {
            add { }
            remove { }
        }
        void IDisposable.Dispose() { }
    }
}
