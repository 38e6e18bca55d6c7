/*
 * Finds, by reflection, a nested category class under a given type and the static auto-property
 * backing field inside it, matching names case-insensitively; each category lookup descends one
 * nesting level.
 */
using System;
using System.Reflection;


namespace Ellevo.Theming
{
	internal static class ThemeReflection
	{
		public static readonly Type ThemeRootClassType = typeof(Theme);
		public static readonly Type ColorNodeType = typeof(ColorNode);

		public static Type TryGetThemeCategoryClass(Type declaringType, string className)
		{
			if (String.IsNullOrEmpty(className))
			{
				throw new ArgumentNullException(nameof(className));
			}

			var categoryClass = declaringType.GetNestedType(className, BindingFlags.Static | BindingFlags.Public | BindingFlags.DeclaredOnly | BindingFlags.IgnoreCase);
			// Returns null rather than throwing when no public nested class matches, so the caller
			// decides how to report it.
			return categoryClass != null && categoryClass.Attributes.HasFlag(TypeAttributes.NestedPublic)
				? categoryClass
				: null;
		}

		public static FieldInfo TryGetBackingField(Type categoryClass, string propertyName)
		{
			return categoryClass.GetField(GetBackingFieldName(propertyName), BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.DeclaredOnly | BindingFlags.IgnoreCase);
		}

		/// <summary>
		/// Example: "Background" becomes "&lt;Background&gt;k__BackingField".
		/// </summary>
		public static string GetBackingFieldName(string propertyName) => "<" + propertyName + ">k__BackingField";
	}
}
