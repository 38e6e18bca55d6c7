/*
 * Chooses a data template by testing the item against each entry's key with a predicate, by
 * default a Type assignability test, with a Default or first-entry fallback.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace Ellevo.Presentation
{
	[DefaultProperty("TemplateKeys")]
	[ContentProperty("TemplateKeys")]
	public class KeyMatchDataTemplateSelector : DataTemplateSelector
	{
		public sealed class DataTemplateKeyCollection : List<DataTemplateKey>
		{
		}

		public KeyMatchDataTemplateSelector()
		{
			TemplateKeys = new DataTemplateKeyCollection();
		}

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public DataTemplateKeyCollection TemplateKeys { get; set; }

		public delegate bool MatchPredicate(object dataItem, object key);
		
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public MatchPredicate MatchFunction { get; set; }

		public override DataTemplate SelectTemplate(object item, DependencyObject container)
		{
			// A null item or an empty list returns null without calling the predicate.
			if (item == null || TemplateKeys == null || TemplateKeys.Count <= 0)
				return null;

			DataTemplate firstTemplate = null;
			DataTemplate cachedDefaultTemplate = null;

			var matchFunc = MatchFunction ?? DefaultTypeKeyMatch;
			foreach (var templateKey in TemplateKeys)
			{
				var template = templateKey.Template;
				if (matchFunc(item, templateKey.Key))
					return template;

				if (firstTemplate == null)
					firstTemplate = template;

				if (templateKey.Default)
					cachedDefaultTemplate = template;
			}

			// With no match, the last entry marked Default wins, else the first entry. Example:
			// entries [typeof(string), Default A, Default B] give B for an int item and the first
			// entry's template for a string item.
			return cachedDefaultTemplate ?? firstTemplate;
		}

		/// <summary>
		/// Matches when the key is a Type and the item's runtime type equals, derives from or
		/// implements it; a non-Type key never matches.
		/// </summary>
		private static bool DefaultTypeKeyMatchFunc(object dataItem, object key) => dataItem != null && key is System.Type type && type.IsAssignableFrom(dataItem.GetType());

		public static readonly MatchPredicate DefaultTypeKeyMatch = DefaultTypeKeyMatchFunc;
	}
}
