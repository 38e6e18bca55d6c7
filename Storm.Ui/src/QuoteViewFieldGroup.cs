using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace Storm.Ui
{
	/// <summary>
	/// A titled group of quote fields in <see cref="QuoteFieldSelector"/> (a group of the field set's quote view, or all its
	/// fields). The fields shown are those the selector's search filter keeps, taken again on <see cref="RefreshView"/>.
	/// </summary>
	public sealed class QuoteViewFieldGroup : INotifyPropertyChanged
	{
		private readonly Func<object, bool> _filter;
		private bool? _allSelected;

		public QuoteViewFieldGroup(string title, QuoteFieldState[] fields, Func<object, bool> filter)
		{
			Title = title;
			Fields = fields;
			_filter = filter;
			foreach (var field in fields)
				field.AddGroup(this);
		}

		public string Title { get; }

		public IReadOnlyList<QuoteFieldState> Fields { get; }

		public IEnumerable<QuoteFieldState> DisplayedFields => Fields.Where(state => _filter == null || _filter(state)).ToArray();

		/// <summary>
		/// True when every field of the group is selected, false when none is, null when some are.
		/// </summary>
		public bool? AllSelected
		{
			get => _allSelected;
			set
			{
				if (_allSelected != value)
				{
					_allSelected = value;
					PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AllSelected)));
				}
			}
		}

		public void RecalculateAllSelected()
		{
			int selected = Fields.Count(field => field.Selected);
			AllSelected = selected == Fields.Count ? selected > 0 : selected == 0 ? false : null;
		}

		public void RefreshView()
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DisplayedFields)));
		}

		public event PropertyChangedEventHandler PropertyChanged;
	}
}
