/*
 * Resolves theme values by node path and caches them: a path's parent names a category class, and
 * the static field named by the last node holds the value. Category classes are found by
 * reflection one level at a time from the root class and are cached under a single lock. Each
 * value kind has its own concurrent cache, keyed by path or, for brushes and pens, by path plus
 * alpha, brightness and thickness. A factory fills each cache on a miss and throws
 * InvalidOperationException when the field is missing or its type differs. Colors and pens are
 * built from the cached brushes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using QuadeRex;
using Ellevo.Presentation;

namespace Ellevo.Theming
{
	/// <summary>
	/// Generate brushes and other values from theme nodes.
	/// </summary>
	internal static class ThemeCache
	{
		// Category classes are cached to avoid GetCategoryClass hits for the other methods.
		// We can't use a ConcurrentDictionary because evaluating the category may
		// recursively evaluate nested categories. Use a dictionary and explicit lock.
		private static readonly object __categoryClassesLock = new object();
		/// <summary>
		/// Maps each non-root category path to its reflected class; it is read and written only
		/// inside GetCategoryClass's lock.
		/// </summary>
		private static readonly Dictionary<NodePath, Type> __categoryClasses = new Dictionary<NodePath, Type>();

		/// <summary>
		/// On concurrent misses GetOrAdd may run a factory more than once but stores one value. A
		/// factory that throws stores nothing, so a bad path throws again on every call.
		/// </summary>
		private static readonly ConcurrentDictionary<BrushKey, SolidColorBrush> __brushes = new ConcurrentDictionary<BrushKey, SolidColorBrush>();
		private static readonly ConcurrentDictionary<PenKey, Pen> __pens = new ConcurrentDictionary<PenKey, Pen>();
		private static readonly ConcurrentDictionary<NodePath, Thickness> __thicknesses = new ConcurrentDictionary<NodePath, Thickness>();
		private static readonly ConcurrentDictionary<NodePath, int> __integers = new ConcurrentDictionary<NodePath, int>();
		private static readonly ConcurrentDictionary<NodePath, double> __doubles = new ConcurrentDictionary<NodePath, double>();
		private static readonly ConcurrentDictionary<NodePath, string> __strings = new ConcurrentDictionary<NodePath, string>();
		private static readonly ConcurrentDictionary<NodePath, bool> __booleans = new ConcurrentDictionary<NodePath, bool>();

		private static readonly Type __colorType = typeof(Color);
		private static readonly Type __hsbColorType = typeof(HsbColor);
		private static readonly Type __thicknessType = typeof(Thickness);
		private static readonly Type __intType = typeof(int);
		private static readonly Type __doubleType = typeof(double);
		private static readonly Type __stringType = typeof(string);
		private static readonly Type __booleanType = typeof(bool);

		/// <summary>
		/// Held once so that each GetOrAdd call passes the same delegate instead of converting the
		/// method group again.
		/// </summary>
		private static readonly Func<BrushKey, SolidColorBrush> __brushMaker = BrushMaker;
		private static readonly Func<PenKey, Pen> __penMaker = PenMaker;
		private static readonly Func<NodePath, Thickness> __thicknessMaker = ThicknessMaker;
		private static readonly Func<NodePath, int> __intMaker = IntMaker;
		private static readonly Func<NodePath, double> __doubleMaker = DoubleMaker;
		private static readonly Func<NodePath, string> __stringMaker = StringMaker;
		private static readonly Func<NodePath, bool> __booleanMaker = BooleanMaker;

		/// <summary>
		/// Key used by brushes cache and as part of pen cache key.
		/// </summary>
		private struct BrushKey : IEquatable<BrushKey>
		{
			private static readonly IEqualityComparer<int?> __alphaComparer = EqualityComparer<int?>.Default;

			// Store value "Path" instead of "NodePath" so there's no ambiguity between the fields "Path" and "NodePath".
			public readonly NodePath Path;
			/// <summary>
			/// Null keeps the source color's own alpha; a value replaces it.
			/// </summary>
			public readonly byte? Alpha;
			/// <summary>
			/// Hundredths of a brightness step: 20 becomes 0.2 before it is passed to
			/// AdjustBrightness.
			/// </summary>
			public readonly int BrightnessAdjust;

			public BrushKey(NodePath path, object alpha, int brightnessAdjust)
			{
				Path = path;
				// Different alpha objects that convert to the same byte give equal keys and share
				// one cached brush.
				Alpha = ColorConverterHelpers.TryGetAlpha(alpha);
				BrightnessAdjust = brightnessAdjust;
			}

			public bool Equals(BrushKey other)
			{
				return Path.Equals(other.Path) &&
				       __alphaComparer.Equals(Alpha, other.Alpha) &&
				       (BrightnessAdjust == other.BrightnessAdjust);
			}

			public override bool Equals(object obj)
			{
				return obj is BrushKey && Equals((BrushKey)obj);
			}

			public override int GetHashCode()
			{
				NodePath path = Path;
				// Null alpha hashes as -1, which no byte can produce, so null and 0 feed different
				// inputs into the hash.
				return HashCodeUtils.Combine(path.GetHashCode(), Alpha ?? -1, BrightnessAdjust);
			}

			public override string ToString()
			{
				// With Alpha 128 and BrightnessAdjust 20, the result is the path followed by "#128
				// (B:20)".
				if (BrightnessAdjust == 0)
					return Alpha == null ? Path.ToString() : $"{Path}#{Alpha}";
				return Alpha == null ? $"{Path} (B:{BrightnessAdjust})" : $"{Path}#{Alpha} (B:{BrightnessAdjust})";
			}
		}

		private struct PenKey : IEquatable<PenKey>
		{
			public readonly BrushKey BrushKey;
			public readonly double Thickness;

			public PenKey(BrushKey brushKey, double thickness)
			{
				BrushKey = brushKey;
				Thickness = thickness;
			}

			public bool Equals(PenKey other)
			{
				// Thickness uses EpsilonCompare rather than exact ==.
				return BrushKey.Equals(other.BrushKey) && EpsilonCompare.Equals(Thickness, other.Thickness);
			}

			public override bool Equals(object obj)
			{
				return obj is PenKey && Equals((PenKey)obj);
			}

			public override int GetHashCode()
			{
				return HashCodeUtils.Combine(BrushKey, Thickness);
			}

			public override string ToString()
			{
				return $"{BrushKey};{Thickness}";
			}
		}

		public static SolidColorBrush GetBrush(NodePath nodePath, object alpha = null, int brightnessAdjust = 0)
		{
			// Builds the key first, so the alpha object is converted before the lookup.
			return __brushes.GetOrAdd(new BrushKey(nodePath, alpha, brightnessAdjust), __brushMaker);
		}

		private static SolidColorBrush BrushMaker(BrushKey brushKey)
		{
			NodePath nodePath = brushKey.Path;

			// Get the color and brightness (if specified).
			Type parentCategoryClass = GetCategoryClass(nodePath.GetParentPath());
			// Null when the category class has no such field; the code then falls through to the
			// throw.
			FieldInfo staticField = ThemeReflection.TryGetBackingField(parentCategoryClass, nodePath.NodeName);
			if (staticField != null)
			{
				Type fieldType = staticField.FieldType;
				// Three field types are accepted, checked in order; a field of any other type ends
				// in the exception.
				if (fieldType == __colorType)
				{
					// Create a brush from the specified color and alpha.
					var color = (Color)staticField.GetValue(null);
					return BrushFromColor(color, brushKey);
				}
				if (fieldType == __hsbColorType)
				{
					// Create a brush from the specified HsbColor and alpha.
					var color = (HsbColor)staticField.GetValue(null);
					return BrushFromHsbColor(color, brushKey);
				}
				if (fieldType == ThemeReflection.ColorNodeType)
				{
					// Create a brush from the ColorNode.
					var color = (ColorNode)staticField.GetValue(null);
					// A ColorNode applies alpha and brightness itself; the byte? alpha is widened
					// to int? for that call.
					return color.GetBrush(brushKey.Alpha == null ? (int?)null : (int)brushKey.Alpha, brushKey.BrightnessAdjust);
				}
			}
			throw new InvalidOperationException($"Unable to find Color value on path \"{nodePath}\".");
		}

		/// <summary>
		/// Alpha is set before the color goes to HSB and has its brightness changed, and the cast
		/// turns it back into a Color.
		/// </summary>
		private static SolidColorBrush BrushFromColor(Color color, BrushKey brushKey)
		{
			// These brushes are frozen, so they will never change.
			// Caching these brushes is safe as long as they are frozen.
			return brushKey.BrightnessAdjust != 0
				? BrushFactory.Solid((Color)HsbColor.FromColor(GetColor(color, brushKey.Alpha)).AdjustBrightness(brushKey.BrightnessAdjust * 0.01))
				: BrushFactory.Solid(GetColor(color, brushKey.Alpha));
		}

		/// <summary>
		/// Unlike BrushFromColor, this adjusts brightness first and sets alpha afterwards.
		/// </summary>
		private static SolidColorBrush BrushFromHsbColor(HsbColor hsbColor, BrushKey brushKey)
		{
			// These brushes are frozen, so they will never change.
			// Caching these brushes is safe as long as they are frozen.
			return brushKey.BrightnessAdjust != 0
				? BrushFactory.Solid((Color)GetColor(hsbColor.AdjustBrightness(brushKey.BrightnessAdjust * 0.01), brushKey.Alpha))
				: BrushFactory.Solid((Color)GetColor(hsbColor, brushKey.Alpha));
		}

		public static Pen GetPen(NodePath nodePath, double thickness, object alpha = null, int brightnessAdjust = 0)
		{
			// Pens with the same path, alpha and brightness but different thickness are cached
			// separately.
			return __pens.GetOrAdd(new PenKey(new BrushKey(nodePath, alpha, brightnessAdjust), thickness), __penMaker);
		}

		private static Pen PenMaker(PenKey penKey)
		{
			// Goes through the brush cache, so the pen holds the same brush instance that GetBrush
			// returns for that key.
			SolidColorBrush brush = __brushes.GetOrAdd(penKey.BrushKey, __brushMaker);
			var pen = new Pen(brush, penKey.Thickness);
			// A frozen Pen cannot change and can be used from any thread, which lets one instance
			// be cached and shared.
			pen.Freeze();
			return pen;
		}

		/// <summary>
		/// Reads the color out of the cached brush, so calling this also fills the brush cache, and
		/// it throws for the same paths GetBrush does.
		/// </summary>
		public static Color GetColor(NodePath nodePath, object alpha = null, int brightnessAdjust = 0)
		{
			// Currently colors are wrapped in frozen brushes.
			// Get the brush from the cache and return the cached color.
			return __brushes.GetOrAdd(new BrushKey(nodePath, alpha, brightnessAdjust), __brushMaker).Color;
		}

		public static Thickness GetThickness(NodePath nodePath)
		{
			return __thicknesses.GetOrAdd(nodePath, __thicknessMaker);
		}

		private static Thickness ThicknessMaker(NodePath nodePath)
		{
			Type parentCategoryClass = GetCategoryClass(nodePath.GetParentPath());
			FieldInfo staticField = ThemeReflection.TryGetBackingField(parentCategoryClass, nodePath.NodeName);
			// When the field is missing, ?. yields null and the comparison is false. The type has
			// to match exactly.
			if (staticField?.FieldType == __thicknessType)
				return (Thickness)staticField.GetValue(null);
			throw new InvalidOperationException($"Unable to find Thickness value on path \"{nodePath}\".");
		}

		public static int GetInt(NodePath nodePath)
		{
			return __integers.GetOrAdd(nodePath, __intMaker);
		}

		private static int IntMaker(NodePath nodePath)
		{
			Type parentCategoryClass = GetCategoryClass(nodePath.GetParentPath());
			FieldInfo staticField = ThemeReflection.TryGetBackingField(parentCategoryClass, nodePath.NodeName);
			if (staticField?.FieldType == __intType)
				return (int)staticField.GetValue(null);
			throw new InvalidOperationException($"Unable to find Integer value on path \"{nodePath}\".");
		}

		public static double GetDouble(NodePath nodePath)
		{
			return __doubles.GetOrAdd(nodePath, __doubleMaker);
		}

		private static double DoubleMaker(NodePath nodePath)
		{
			Type parentCategoryClass = GetCategoryClass(nodePath.GetParentPath());
			FieldInfo staticField = ThemeReflection.TryGetBackingField(parentCategoryClass, nodePath.NodeName);
			// Only an exact match passes, so an int field requested through GetDouble throws
			// because typeof(int) is not typeof(double).
			if (staticField?.FieldType == __doubleType)
				return (double)staticField.GetValue(null);
			throw new InvalidOperationException($"Unable to find Double value on path \"{nodePath}\".");
		}

		public static string GetString(NodePath nodePath)
		{
			return __strings.GetOrAdd(nodePath, __stringMaker);
		}

		private static string StringMaker(NodePath nodePath)
		{
			Type parentCategoryClass = GetCategoryClass(nodePath.GetParentPath());
			FieldInfo staticField = ThemeReflection.TryGetBackingField(parentCategoryClass, nodePath.NodeName);
			if (staticField?.FieldType == __stringType)
				return (string)staticField.GetValue(null);
			throw new InvalidOperationException($"Unable to find String value on path \"{nodePath}\".");
		}

		public static bool GetBoolean(NodePath nodePath)
		{
			return __booleans.GetOrAdd(nodePath, __booleanMaker);
		}

		private static bool BooleanMaker(NodePath nodePath)
		{
			Type parentCategoryClass = GetCategoryClass(nodePath.GetParentPath());
			FieldInfo staticField = ThemeReflection.TryGetBackingField(parentCategoryClass, nodePath.NodeName);
			if (staticField?.FieldType == __booleanType)
				return (bool)staticField.GetValue(null);
			throw new InvalidOperationException($"Unable to find Boolean value on path \"{nodePath}\".");
		}

		private static Type GetCategoryClassDirect(NodePath categoryPath)
		{
			// The empty path stands for the root, which is never stored in the dictionary.
			if (categoryPath.IsEmpty)
			{
				// Return the root theme node class.
				return ThemeReflection.ThemeRootClassType;
			}

			// Check the dictionary, otherwise we'll evaluate the parent path and then descend down.
			Type categoryClass;
			// A cached level stops the recursion there, so a sibling path walks back only to its
			// shared parent.
			if (__categoryClasses.TryGetValue(categoryPath, out categoryClass))
				return categoryClass;

			// Get the parent category type. This is recursive until we reach the parent of the root category.
			Type parentCategoryClass = GetCategoryClassDirect(categoryPath.GetParentPath());

			string nodeName = categoryPath.NodeName;
			// For a three-level path, the recursion resolves level one, then two, then three, and
			// each level is cached as it is found.
			categoryClass = ThemeReflection.TryGetThemeCategoryClass(parentCategoryClass, nodeName);
			if (categoryClass != null)
			{
				__categoryClasses[categoryPath] = categoryClass;
				return categoryClass;
			}

			// A failed lookup caches nothing, so each later call walks the path again and throws
			// again.
			throw new InvalidOperationException($"Unable to find Theme category with path \"{categoryPath}\".");
		}

		private static Type GetCategoryClass(NodePath categoryPath)
		{
			// The root needs no lookup, so this returns before taking the lock.
			if (categoryPath.IsEmpty)
				return ThemeReflection.ThemeRootClassType;

			lock (__categoryClassesLock)
				return GetCategoryClassDirect(categoryPath);
		}

		/// <summary>
		/// With null alpha the color's own alpha is kept.
		/// </summary>
		private static Color GetColor(Color color, byte? alpha)
		{
			return alpha != null
				? color.SetAlpha((byte)alpha)
				: color;
		}

		private static HsbColor GetColor(HsbColor color, byte? alpha)
		{
			return alpha != null
				? color.SetAlpha((byte)alpha)
				: color;
		}
	}
}
