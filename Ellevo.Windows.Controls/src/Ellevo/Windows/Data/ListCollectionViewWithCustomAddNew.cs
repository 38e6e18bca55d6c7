/*
 * Lets an AddingNew handler supply the object a WPF list view adds, instead of the view
 * constructing one itself.
 */
using System.ComponentModel;
using System.Collections;
using System.Windows.Data;

namespace Ellevo.Windows.Data
{
	public class ListCollectionViewWithCustomAddNew : ListCollectionView, IEditableCollectionView
	{
		public ListCollectionViewWithCustomAddNew(IList list) : base(list)
		{
		}

		public event AddingNewEventHandler AddingNew;

		/// <summary>
		/// True whenever at least one handler is attached, even if it supplies no object.
		/// </summary>
		protected bool AddingNewHandled => (AddingNew != null);

		protected virtual object OnAddingNew() 
		{
			var handler = AddingNew;
			if (handler != null)
			{
				// NewObject starts as null; every handler sees the same args, so the last value
				// assigned is the one returned.
				var args = new AddingNewEventArgs(null);
				handler(this, args);
				return args.NewObject;
			}
			return null;
		}

		public object AddNew()
		{
			if (AddingNewHandled)
			{
				var newItem = OnAddingNew();
				// When handlers leave NewObject null, the view falls back to the base behaviour.
				if (newItem != null)
					return AddNewItem(newItem);
			}
			return base.AddNew();
		}

		/// <summary>
		/// This public AddNew hides the base method rather than overriding it, so calls through
		/// IEditableCollectionView are routed here explicitly.
		/// </summary>
		object IEditableCollectionView.AddNew()
		{
			return AddNew();
		}
	}
}
