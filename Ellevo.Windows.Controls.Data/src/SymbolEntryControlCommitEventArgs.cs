using System.Windows;
using Ellevo.Data;

namespace Ellevo.Windows.Controls.Data
{
    public sealed class SymbolEntryControlCommitEventArgs : RoutedEventArgs
    {
        public SymbolEntryControlCommitEventArgs(SymbolEntity finalEntity, bool isResolved, bool editingCanceled)
            : base(SymbolEntryControl.CommitEvent)
        {
            FinalEntity = finalEntity;
            IsResolved = isResolved;
            EditingCanceled = editingCanceled;
        }

        /// <summary>
        /// Entity that was added to the control upon commiting.
        /// Can differ from SelectedEntity.
        /// </summary>
        public SymbolEntity? FinalEntity { get; private set; }

        /// <summary>
        /// True if symbol name that was added by user was successfully resolved to SymbolEntity.
        /// </summary>
        public bool IsResolved { get; }

        /// <summary>
        /// True if editing was canceled.
        /// </summary>
        public bool EditingCanceled { get; }
    }
}
