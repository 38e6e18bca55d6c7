/*
 * Pairs a match key with a style for KeyMatchStyleSelector; Default marks the entry to use when no
 * key matches.
 */
using System.Windows;
using System.ComponentModel;
using System.Windows.Markup;

namespace Ellevo.Presentation
{
	[DefaultProperty("Style")]
	[ContentProperty("Style")]
	public sealed class StyleKey
	{
		private object _key;
		private bool _default;
		private Style _style;

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public object Key { get { return _key; } set { _key = value; } }

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public Style Style
		{
			get { return _style; }
			// Seals the style on assignment so it cannot change after being selected; null is
			// stored as is.
			set
			{
				if (value != null && !value.IsSealed)
					value.Seal();

				_style = value;
			}
		}

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public bool Default { get { return _default; } set { _default = value; } }
	}
}
