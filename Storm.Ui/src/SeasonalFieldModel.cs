using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using QuadeRex.Collections;
using Ellevo.Data;
using Storm.Layout;

namespace Storm.Ui
{
    [DebuggerDisplay(@"{Name} ({SymbolNames})")]
    public sealed class SeasonalFieldModel
    {
        private IList<ISelectedSymbolWithFields> _symbols;

        public SeasonalFieldModel(IList<ISelectedSymbolWithFields> symbols, string fieldKey, string fieldName)
        {
            _symbols = symbols ?? throw new ArgumentNullException(nameof(symbols));
            Key = fieldKey ?? throw new ArgumentNullException(nameof(fieldKey));
            Name = fieldName ?? throw new ArgumentNullException(nameof(fieldName));
        }

        /// <summary>
        /// Gets the key identifier for the seasonal field's formula.
        /// </summary>
        public string Key { get; }

        /// <summary>
        /// Gets the seasonal field's formula name.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// Gets or sets the symbols that own this seasonal field.
        /// </summary>
        public IList<ISelectedSymbolWithFields> Symbols
        {
            get => _symbols;
            set
            {
                if (!ReferenceEquals(_symbols, value))
                {
                    _symbols = value ?? EmptyArray<ISelectedSymbolWithFields>.Instance;
                }
            }
        }

        private string SymbolNames => Symbols.Safe()
                                             .Select(s => s.Leaf?.Symbol)
                                             .Aggregate((curr, next) => curr + "," + next);

        /// <summary>
        /// Sets the owning symbol's selected seasonal field to the field represented by this instance.
        /// </summary>
        public void Select() => Symbols.Safe()
                                       .Where(s => s.FieldSetId != null)
                                       .Iter(s => s.SelectedSeasonalField = Name);

        /// <summary>
        /// Gets a value indicating whether the field represented by this instance is selected for its owner
        /// symbol.
        /// </summary>
        public bool IsSelected
        {
            get
            {
                return Symbols.Safe().Any()
                    && Symbols.All(
                        s => s.FieldSetId != null && s.SelectedSeasonalField == Name);
            }
        }

        public override string ToString() => Name;
    }
}
