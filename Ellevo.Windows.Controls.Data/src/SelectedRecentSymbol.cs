/*
 * Represents a recent-symbol item that tracks whether its pin state has changed since it was
 * created. Setting Pinned to a new value raises notifications for both Pinned and Changed, because
 * Changed compares the current state with the one given to the constructor. Toggling twice back to
 * the starting state makes Changed false again.
 */
using System.ComponentModel;
using Ellevo.Data;
using QuadeRex;

namespace Ellevo.Windows.Controls.Data
{
    public class SelectedRecentSymbol : RecentSymbol, INotifyPropertyChanged
    {
        bool _pinned;
        private readonly MarketSymbol _leaf;
        private readonly bool _pinnedInitial;

        public event PropertyChangedEventHandler? PropertyChanged;

        public SelectedRecentSymbol(MarketSymbol leaf, bool pinned)
        {
            _leaf = leaf;
            _pinned = pinned;
            _pinnedInitial = pinned;
        }

        public MarketSymbol Leaf => _leaf;
        
        public bool Pinned
        {
            get => _pinned;
            set
            {
                if (value != _pinned)
                {
                    _pinned = value;
                    PropertyChanged?.Invoke(this, PinnedProperty);
                    PropertyChanged?.Invoke(this, ChangedProperty);
                }
            }
        }

        public static readonly PropertyChangedEventArgs PinnedProperty = NotifyPropertyChangedHelpers.MakeArgs("Pinned");

        public bool Changed => _pinned != _pinnedInitial;

        public static readonly PropertyChangedEventArgs ChangedProperty = NotifyPropertyChangedHelpers.MakeArgs("Changed");

        public override string ToString()
        {
            return Leaf.Symbol;
        }
    }
}
