using System.Collections.Generic;
using System.ComponentModel;

namespace Storm.Ui
{
	/// <summary>
	/// A quote field shown in <see cref="QuoteFieldSelector"/>: its name, whether it is selected and the groups that show it.
	/// One state stands for a name in every group and field set.
	/// </summary>
	public sealed class QuoteFieldState : INotifyPropertyChanged
	{
		private readonly List<QuoteViewFieldGroup> _groups = new List<QuoteViewFieldGroup>();
		private bool _selected;

		public QuoteFieldState(string name)
		{
			Name = name;
		}

		public string Name { get; }

		public bool Selected
		{
			get => _selected;
			set
			{
				if (_selected != value)
				{
					_selected = value;
					PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Selected)));
				}
			}
		}

		/// <summary>
		/// The groups holding this field; a group adds itself when it is made.
		/// </summary>
		public IEnumerable<QuoteViewFieldGroup> Groups => _groups;

		internal void AddGroup(QuoteViewFieldGroup group) => _groups.Add(group);

		public event PropertyChangedEventHandler PropertyChanged;

		public override string ToString() => Name;
	}
}
