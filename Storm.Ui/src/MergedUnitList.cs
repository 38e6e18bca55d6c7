/*
 * Holds a settable sequence of Unit items and reports a fixed state: status always Valid, error
 * message and code always null, and Refresh does nothing.
 */
using Ellevo.Data;

namespace Storm.Ui
{
    internal sealed class MergedUnitList : LiveList<Unit>, WithSynchronizationStatus
        , System.ComponentModel.INotifyPropertyChanged, WithErrorCode, IRefreshable
    {
        public System.Collections.Generic.IEnumerable<Unit> Items { get; set; }
        public SynchronizationStatus Status { get { return SynchronizationStatus.Valid; } }
        public string ErrorMessage { get { return null; } }
        public int? ErrorCode { get { return null; } }
        public void Refresh() { }

        /// <summary>
        /// Handlers passed to add are dropped, so subscribers never receive a PropertyChanged
        /// notification.
        /// </summary>
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged
        {
            add { }
            remove { }
        }
    }
}
