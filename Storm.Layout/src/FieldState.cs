using System.ComponentModel;
using Ellevo.Data;

namespace Storm.Layout
{
    /// <summary>
    /// A field of a symbol and whether the user selected it.
    /// </summary>
    public sealed class FieldState : INotifyPropertyChanged
    {
        private bool _isSelected;
        private FieldAggregationMethod _aggregationMethod;

        public FieldState(FieldSpec field, bool isSelected = false)
        {
            Field = field;
            _isSelected = isSelected;
            _aggregationMethod = field.AggregationMethod;
        }

        public FieldSpec Field { get; }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (_isSelected != value)
                {
                    _isSelected = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
                }
            }
        }

        public FieldAggregationMethod AggregationMethod
        {
            get => _aggregationMethod;
            set
            {
                if (_aggregationMethod != value)
                {
                    _aggregationMethod = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AggregationMethod)));
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
