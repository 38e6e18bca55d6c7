/*
 * Declares iterator contracts that pair each field value with a double weight, with a HasWeight
 * flag telling whether weights are present.
 */
using System;

using Ellevo.Data;
using Storm.DataSource.Options;

namespace Storm.NewRtd
{
    internal interface IFieldValueIteratorWithWeight<T> : IIterator<FieldValue<T>>
    {
        bool HasWeight { get; }
        (Optional<FieldValue<T>> Point, double Weight) CurrentWithWeight { get; }
        (Optional<FieldValue<T>> Point, double Weight) NextWithWeight();
    }

    public interface IForwardIteratorWithWeight<T> : IDisposable
    {
        /// <summary>
        /// Asynchronous forward-only step; returning ValueTask lets an implementation complete
        /// synchronously without allocating a Task.
        /// </summary>
        System.Threading.Tasks.ValueTask<(Optional<T> Point, double Weight)> Next();
    }

    internal interface IIterableSeriesWithWeight<T> : IForwardIterableSeries<T>
    {
        bool HasWeight { get; }
        IForwardIteratorWithWeight<FieldValue<T>> GetWeightedIterator(DateTime date, int? subscriberId);
    }
}
