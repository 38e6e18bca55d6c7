/*
 * Holds one combobox choice with a name and a code; every set of Selected raises PropertyChanged,
 * even when the value is unchanged.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Ellevo.Windows.Controls.Data
{
	/// <summary>
	/// Just representation of combobox item
	/// </summary>
    public class SymbolTypeItem : INotifyPropertyChanged
    {
		public event PropertyChangedEventHandler PropertyChanged;

        private bool _selected;
        public bool Selected
        {
            get => _selected;
            set
            {
                _selected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Selected)));
            }
        }

        public string Name { get; private set; }
        public string Code { get; private set; }

        public SymbolTypeItem(string name, string code)
        {
			Name = name;
			Code = code;
        }

        /// <summary>
        /// Code comes first: code "A" and name "B" give "A,B".
        /// </summary>
        public override string ToString() => Code + "," + Name;
    }
}
