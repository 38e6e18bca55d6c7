/*
 * Pairs a match key with a data template for KeyMatchDataTemplateSelector; Default marks the entry
 * to use when no key matches.
 */
using System.Windows;
using System.ComponentModel;
using System.Windows.Markup;

namespace Ellevo.Presentation
{
	[DefaultProperty("Template")]
	[ContentProperty("Template")]
	public sealed class DataTemplateKey
	{
		private object _key;
		private bool _default;
		private DataTemplate _template;

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public object Key { get { return _key; } set { _key = value; } }

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public DataTemplate Template
		{
			get { return _template; }
			// Seals the template on assignment so it cannot change after being handed out; null is
			// stored as is.
			set
			{
				if (value != null && !value.IsSealed)
					value.Seal();

				_template = value;
			}
		}

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public bool Default { get { return _default; } set { _default = value; } }
	}
}
