/*
 * Chooses a style the same way KeyMatchDataTemplateSelector chooses templates, and shares its
 * predicate type and default Type match.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace Ellevo.Presentation
{
	[DefaultProperty("StyleKeys")]
	[ContentProperty("StyleKeys")]
	public class KeyMatchStyleSelector : StyleSelector
	{
		public sealed class StyleKeyCollection : List<StyleKey>
		{
		}

		public KeyMatchStyleSelector()
		{
			StyleKeys = new StyleKeyCollection();
		}

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public StyleKeyCollection StyleKeys { get; set; }

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public KeyMatchDataTemplateSelector.MatchPredicate MatchFunction { get; set; }

		public override Style SelectStyle(object item, DependencyObject container)
		{
			if (item == null || StyleKeys == null || StyleKeys.Count <= 0)
				return null;

			Style firstStyle = null;
			Style cachedDefaultStyle = null;

			// The first entry whose key matches wins. With no match, the last entry marked Default
			// is used, else the first entry's style. Example: [typeof(string), Default A] gives A
			// for an int item.
			var matchFunc = MatchFunction ?? DefaultTypeKeyMatch;
			foreach (var styleKey in StyleKeys)
			{
				var style = styleKey.Style;
				if (matchFunc(item, styleKey.Key))
					return style;

				if (firstStyle == null)
					firstStyle = style;

				if (styleKey.Default)
					cachedDefaultStyle = style;
			}

			return cachedDefaultStyle ?? firstStyle;
		}

		/// <summary>
		/// The same delegate instance as the template selector's default, so both selectors match
		/// keys identically.
		/// </summary>
		public static readonly KeyMatchDataTemplateSelector.MatchPredicate DefaultTypeKeyMatch = KeyMatchDataTemplateSelector.DefaultTypeKeyMatch;
	}
}
