/*
 * Presents a fixed price format through the live price format contract: status is always
 * Synchronized, ErrorMessage is always null, Clone wraps this instance in a new one, and Dispose
 * does nothing.
 */
using System.ComponentModel;
using JetBrains.Annotations;
using Ellevo.Connectivity.IpcClient;
using QuadeRex;

namespace Ellevo.Data.TorriRix
{
    internal sealed class FixedLivePriceFormat : StaticPriceFormat, LivePriceFormat
    {
        private readonly int _hashCode;

        public FixedLivePriceFormat(PriceFormat value) : base(value)
        {
            _hashCode = value.GetHashCode();
        }

        public SynchronizationStatus Status => SynchronizationStatus.Synchronized;
        public string ErrorMessage => null;
        // ReSharper disable once EventNeverSubscribedTo.Local
        public event PropertyChangedEventHandler PropertyChanged { add { } remove { } }

        public LivePriceFormat Clone()
        {
            return new FixedLivePriceFormat(this);
        }

        public void Dispose()
        {
        }
    }
}
