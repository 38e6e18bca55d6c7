using System;
using System.Collections.Generic;
using QuadeRex;
using QuadeRex.Collections;

namespace Ellevo.Data
{
    /// <summary>
    /// Handler for event when fields are loaded.
    /// </summary>
    /// <param name="sender">field set that raised the event</param>
    public delegate void FieldsLoadedEventHandler(FieldSet sender);

    /// <summary>
    /// Describes a set of fields.
    /// </summary>
    public interface FieldSet : WithFieldSetId, WithSynchronizationStatus, IDisposable
    {
        /// <summary>
        /// List of FieldSpecs. Should not be used until <see cref="INotifyPropertyChanged.PropertyChanged"/> notification has been invoked.
        /// </summary>
        ReadOnlyArray<FieldSpec> Fields { get; }

        /// <summary>
        /// The fields that carry the set's values.
        /// </summary>
        ReadOnlyArray<FieldSpec> ValueFields => Fields;

        /// <summary>
        /// Raised when fields are loaded.
        /// </summary>
        event FieldsLoadedEventHandler FieldsLoaded;
    }
}
