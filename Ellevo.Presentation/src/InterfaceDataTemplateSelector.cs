/*
 * Chooses a data template by testing the item against a list of types, usually interfaces, and
 * looking up a resource keyed by a matching Type object.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace Ellevo.Presentation
{
	[DefaultProperty("Types")]
	[ContentProperty("Types")]
	public class InterfaceDataTemplateSelector : DataTemplateSelector
	{
		public sealed class TypeCollection : List<Type>
		{
		}

		public InterfaceDataTemplateSelector()
		{
			Types = new TypeCollection();
		}

		public override DataTemplate SelectTemplate(object item, DependencyObject container)
		{
			if (item == null || Types == null || Types.Count <= 0)
				return null;

			if (container is FrameworkElement main)
			{
				var itemType = item.GetType();

				// Types are tried in list order, and a matching type without a DataTemplate
				// resource is skipped. Example: with [IA, IB] and an item implementing both, IA's
				// template wins if found, otherwise IB's.
				for (var count = 0; count < Types.Count; count++)
				{
					var type = Types[count];

					if (type.IsAssignableFrom(itemType))
					{
						if (main.TryFindResource(type) is DataTemplate template)
							return template;
					}
				}
			}

			return null;
		}

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public TypeCollection Types { get; set; }
	}
}
