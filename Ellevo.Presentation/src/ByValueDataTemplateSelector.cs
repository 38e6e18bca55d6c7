/*
 * Picks a data template by using the bound item itself as the resource key, searching upward from
 * the container; a missing or non-template resource gives null.
 */
using System.Windows;
using System.Windows.Controls;

namespace Ellevo.Presentation
{
	public class ByValueDataTemplateSelector : DataTemplateSelector
	{
		public static ByValueDataTemplateSelector Default { get; } = new ByValueDataTemplateSelector();

		public override DataTemplate SelectTemplate(object item, DependencyObject container)
		{
			return item == null ? null : (container as FrameworkElement)?.TryFindResource(item) as DataTemplate;
		}
	}
}
