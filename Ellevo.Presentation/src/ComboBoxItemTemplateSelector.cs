/*
 * Chooses different templates for a combo box's selected-item area and for its dropdown entries,
 * by looking at the container's ancestors.
 */
using System.Windows;
using System.Windows.Controls;

namespace Ellevo.Presentation
{
	public class ComboBoxItemTemplateSelector : DataTemplateSelector
	{
		public DataTemplate SelectedItemTemplate { get; set; }
		public DataTemplate DropdownListItemTemplate { get; set; }

		public DataTemplateSelector SelectedItemTemplateSelector { get; set; }
		public DataTemplateSelector DropdownListItemTemplateSelector { get; set; }

		public override DataTemplate SelectTemplate(object item, DependencyObject container)
		{
			// Walks visual or logical parents and stops at the nearest ComboBoxItem or ComboBox. A
			// fixed template takes precedence over the matching selector, and null results when
			// neither is set or no such ancestor exists.
			for (var treeItem = container; treeItem != null; treeItem = VisualTreeUtils.GetVisualOrLogicalParent(treeItem))
			{
				// Checking for popup item is important since the selected item inside combo box is also containing ComboBoxItem.
				if (treeItem is ComboBoxItem)
					return DropdownListItemTemplate ?? DropdownListItemTemplateSelector?.SelectTemplate(item, container);

				if (treeItem is ComboBox)
					return SelectedItemTemplate ?? SelectedItemTemplateSelector?.SelectTemplate(item, container);
			}

			return null;
		}
	}
}
