/*
 * Selects a style from a dictionary keyed by the item's exact runtime type, so a derived item does
 * not get its base type's style; otherwise it returns DefaultStyle, also for null items.
 */
using System.Windows;
using System.Windows.Controls;

namespace Ellevo.Presentation
{
	public class PerTypeStyleSelector : StyleSelector
	{
		public override Style SelectStyle(object item, DependencyObject container)
		{
			if (item == null)
				return this.DefaultStyle;

			// Check if the style exists in the dictionary
			if (Styles.Contains(item.GetType()))
				return Styles[item.GetType()] as Style;

			return DefaultStyle;
		}

		public ResourceDictionary Styles { get; set; }
		public Style DefaultStyle { get; set; }
	}
}
