using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using QuadeRex.Collections;
using Storm.Layout;

namespace Storm.Ui
{
    /// <summary>
    /// A field offered by all the highlighted symbols, as the field list shows it: checked when all of them select it,
    /// unchecked when none does, undetermined otherwise. Checking it selects it for each symbol.
    /// </summary>
    [DebuggerDisplay(@"{Name} ({Selected})")]
    public sealed class MergedFieldModel : INotifyPropertyChanged
    {
        private IList<ISelectedSymbolWithFields> _symbols;
        private readonly Action<MergedFieldModel> _selectedStateChanged;

        public MergedFieldModel(
            IList<ISelectedSymbolWithFields> symbols,
            string fieldKey,
            string fieldName,
            IQueryContextSource queryContextSource,
            Action<MergedFieldModel> selectedStateChanged)
        {
            _symbols = symbols ?? throw new ArgumentNullException(nameof(symbols));
            Key = fieldKey ?? throw new ArgumentNullException(nameof(fieldKey));
            Name = fieldName ?? throw new ArgumentNullException(nameof(fieldName));
            _selectedStateChanged = selectedStateChanged;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Gets the key identifier of the field.
        /// </summary>
        public string Key { get; }

        /// <summary>
        /// Gets the field's name.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// Gets or sets the symbols that offer this field.
        /// </summary>
        public IList<ISelectedSymbolWithFields> Symbols
        {
            get => _symbols;
            set
            {
                if (!ReferenceEquals(_symbols, value))
                {
                    _symbols = value ?? EmptyArray<ISelectedSymbolWithFields>.Instance;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Selected)));
                }
            }
        }

        /// <summary>
        /// True when every symbol selects the field, false when none does, null when they differ.
        /// </summary>
        public bool? Selected
        {
            get => SelectedSymbolWithFieldsHelpers.GetMergedFieldState(_symbols, Name);
            set
            {
                if (value is not { } selected || Selected == selected)
                    return;
                foreach (var symbol in _symbols.Where(s => s.FieldSetId != null))
                    symbol[Name] = selected;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Selected)));
                _selectedStateChanged?.Invoke(this);
            }
        }

        public override string ToString() => Name;
    }
}
