using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Xml.Linq;
using QuadeRex;
using QuadeRex.Collections;
using Ellevo.Presentation;


namespace Ellevo.Theming
{
	/// <summary>
	/// Loads Theme values from .XML (where nodes are Theme categories and elements are Theme entries).
	/// </summary>
	internal static class ThemeLoader
	{
		///////////////////////////////////////////////////////////////////////
		// Nested Type(s)

		/// <summary>
		/// Provides the actual Theme value <see cref="Type"/>.
		/// </summary>
		private interface ThemeValueTypeInfo
		{
			/// <summary>
			/// Theme value type.
			/// </summary>
			Type ValueType { get; }
		}


		/// <summary>
		/// Theme node that holds a value.
		/// </summary>
		private interface ThemeValue : ThemeValueTypeInfo
		{
			/// <summary>
			/// Theme value.
			/// </summary>
			object Value { get; }
		}


		/// <summary>
		/// Theme node that references another value in Theme.
		/// </summary>
		private interface ThemeValueReference : ThemeValueTypeInfo
		{
			/// <summary>
			/// Value path in Theme.
			/// </summary>
			NodePath RefPath { get; }
		}


		/// <summary>
		/// Theme value node (<see cref="ThemeValue"/> or <see cref="ThemeValueReference"/>).
		/// </summary>
		private abstract class ThemeNode : ThemeValueTypeInfo
		{
			/// <summary>
			/// Theme value type (the actual <see cref="Type"/>, not the (empty) instance <see cref="Type"/>).
			/// </summary>
			public Type ValueType { get; }

			/// <summary>
			/// Creates Theme node and assigns <see cref="ValueType"/>.
			/// </summary>
			/// <param name="valueType"></param>
			protected ThemeNode(Type valueType)
			{
				// A node always carries a type so that type checks on values and references never
				// see null.
				if (valueType == null)
				{
					throw new ArgumentNullException(nameof(valueType));
				}

				ValueType = valueType;
			}
		}


		/// <summary>
		/// Theme value of <typeparamref name="T"/> type (<see cref="Color"/>, <see cref="Thickness"/>, etc).
		/// </summary>
		private sealed class StructValue<T> : ThemeNode, ThemeValue
			where T : struct
		{
			/// <summary>
			/// Theme value.
			/// </summary>
			public readonly T Value;

			/// <summary>
			/// Creates value node.
			/// </summary>
			/// <param name="value">Node value.</param>
			public StructValue(T value) : base(typeof(T)) => Value = value;

			/// <summary>
			/// Theme value (object <see cref="Value"/>).
			/// </summary>
			object ThemeValue.Value => Value;

			/// <summary>
			/// Text representation (for easier debugging).
			/// </summary>
			/// <returns></returns>
			public override string ToString() => $"{ValueType.Name}:{Value}";
		}


		/// <summary>
		/// Theme value of <typeparamref name="T"/> type (resources: <see cref="ImageSource"/>, <see cref="FontFamily"/>, etc).
		/// </summary>
		private sealed class RefValue<T> : ThemeNode, ThemeValue
			where T : class
		{
			/// <summary>
			/// Theme value.
			/// </summary>
			public readonly T Value;

			/// <summary>
			/// Creates value node.
			/// </summary>
			/// <param name="value">Node value.</param>
			public RefValue(T value) : base(typeof(T))
			{
				// Null would make the value node indistinguishable from a failed extraction, which
				// TryGetThemeValue signals by returning null.
				if (value == null)
				{
					throw new ArgumentNullException(nameof(value), "Null is not a valid Theme value.");
				}

				Value = value;
			}

			/// <summary>
			/// Theme value (object <see cref="Value"/>).
			/// </summary>
			object ThemeValue.Value => Value;

			/// <summary>
			/// Text representation (for easier debugging).
			/// </summary>
			/// <returns></returns>
			public override string ToString() => $"{ValueType.Name}:{Value}";
		}


		/// <summary>
		/// Theme value reference (of <typeparamref name="T"/> type).
		/// </summary>
		private sealed class ValueRef<T> : ThemeNode, ThemeValueReference
		{
			/// <summary>
			/// Value path in Theme.
			/// </summary>
			public NodePath RefPath { get; }

			/// <summary>
			/// Creates Theme value reference node.
			/// </summary>
			/// <param name="refPath">Value path in Theme.</param>
			public ValueRef(NodePath refPath) : base(typeof(T))
			{
				// A self-reference is rejected by TryAddThemeNode before this node is stored, not
				// here.
				RefPath = refPath;
			}

			/// <summary>
			/// Text representation (for easier debugging).
			/// </summary>
			/// <returns></returns>
			public override string ToString() => $"RefTo({ValueType.Name}):{RefPath}";
		}


		/// <summary>
		/// Local structure used to capture state when Theme value is a reference to another value.
		/// </summary>
		private struct ReferenceNodeCapture
		{
			/// <summary>
			/// Reference creator node path.
			/// </summary>
			public readonly NodePath NodePath;

			/// <summary>
			/// Reference node.
			/// </summary>
			public readonly ThemeValueReference ValueReference;

			/// <summary>
			/// <see cref="Theme"/>'s class that this reference is set into.
			/// </summary>
			public readonly Type CategoryClass;

			/// <summary>
			/// Captures state of reference node.
			/// </summary>
			/// <param name="themeNode"></param>
			/// <param name="categoryClass"></param>
			public ReferenceNodeCapture(KeyValuePair<NodePath, ThemeNode> themeNode, Type categoryClass)
			{
				NodePath = themeNode.Key;
				// The cast throws if the node holds a value; the caller only captures nodes
				// already known to be references.
				ValueReference = (ThemeValueReference)themeNode.Value;
				CategoryClass = categoryClass;
			}

			/// <summary>
			/// Applies reference node to <see cref="Theme"/>.
			/// </summary>
			/// <param name="nodes">Theme nodes dictionary.</param>
			public void Resolve(SortedDictionary<NodePath, ThemeNode> nodes)
			{
				// References are resolved only after every node is in the dictionary, so a target
				// may appear later in the file than the reference to it.
				ThemeValue referencedValue = TryGetReferencedValue(NodePath, ValueReference, nodes);
				// The category class was captured when the reference node was visited, so no
				// second reflection lookup is needed.
				TryAssignValue(NodePath, referencedValue, CategoryClass);
			}

			/// <summary>
			/// Text representation (for easier debugging).
			/// </summary>
			/// <returns></returns>
			public override string ToString() => $"{NodePath},{ValueReference}";
		}


		/// <summary>
		/// Function that creates Theme node from provided <see cref="XElement"/> and appends it to <paramref name="nodes"/>.
		/// </summary>
		/// <param name="element"><see cref="XElement"/> that describes Theme node.</param>
		/// <param name="nodes">Output node dictionary.</param>
		/// <param name="basePath">Base <see cref="NodePath"/> (parent's category to add node to).</param>
		private delegate void AddNodeFunc(XElement element, SortedDictionary<NodePath, ThemeNode> nodes, NodePath? basePath);


		///////////////////////////////////////////////////////////////////////
		// Private Field(s), etc.

		private static readonly Dictionary<string, AddNodeFunc> __themeNodeExtractors = new Dictionary<string, AddNodeFunc>(StringComparer.OrdinalIgnoreCase)
		{
			{ NodeNames.Int, (element, nodes, basePath) => TryAddThemeNode(element, nodes, basePath, e => TryGetThemeNode(e, __tryGetInt)) },
			{ NodeNames.Float, (element, nodes, basePath) => TryAddThemeNode(element, nodes, basePath, e => TryGetThemeNode(e, __tryGetDouble)) },
			{ NodeNames.Color, (element, nodes, basePath) => TryAddThemeNode(element, nodes, basePath, e => TryGetThemeNode(e, __tryGetColor)) },
			{ NodeNames.Thickness, (element, nodes, basePath) => TryAddThemeNode(element, nodes, basePath, e => TryGetThemeNode(e, __tryGetThickness)) },
			{ NodeNames.String, (element, nodes, basePath) => TryAddThemeNode(element, nodes, basePath, e => TryGetThemeNode(e, __tryGetString)) },
			{ NodeNames.Boolean, (element, nodes, basePath) => TryAddThemeNode(element, nodes, basePath, e => TryGetThemeNode(e, __tryGetBoolean)) },
			{ NodeNames.Category, (element, nodes, basePath) => AppendCategory(element, nodes, basePath) }
		};

		/// <summary>
		/// An attribute value takes precedence over element text; if both are absent or unparsable,
		/// the result is null and the caller falls back to the "ref" attribute.
		/// </summary>
		private static readonly Func<XElement, int?> __tryGetInt = e => e == null
			? null
			: e.GetAttributeAsInt(AttributeNames.Value, true) ?? e.GetElementTextAsInt();

		private static readonly Func<XElement, double?> __tryGetDouble = e => e == null
			? null
			: e.GetAttributeAsDouble(AttributeNames.Value, true) ?? e.GetElementTextAsDouble();

		/// <summary>
		/// Colours need extra handling for the "hsb#" prefix, so they use a named method rather
		/// than an inline lambda.
		/// </summary>
		private static readonly Func<XElement, Color?> __tryGetColor = TryGetColor;

		private static readonly Func<XElement, Thickness?> __tryGetThickness = e => e == null
			? null
			: e.GetAttributeAsThickness("value", true) ?? e.GetElementTextAsThickness();

		/// <summary>
		/// A string is null only when neither the attribute nor the text is present; an empty
		/// attribute still yields a value.
		/// </summary>
		private static readonly Func<XElement, string> __tryGetString = e =>
			e?.GetAttributeAsString(AttributeNames.Value, true) ?? e?.GetElementText();

		private static readonly Func<XElement, bool?> __tryGetBoolean = e => e == null
			? null
			: e.TryGetAttributeAsBool(AttributeNames.Value, true) ?? e.GetElementTextAsBool();


		/// <summary>
		/// Common attribute names used in Theme XML.
		/// </summary>
		private static class AttributeNames
		{
			public const string Name = "name";
			public const string Value = "value";
			public const string Ref = "ref";
		}


		/// <summary>
		/// Common node (element) names used in Theme XML.
		/// </summary>
		private static class NodeNames
		{
			public const string Theme = "theme";

			public const string Category = "category";
			public const string Color = "color";
			public const string Thickness = "thickness";
			public const string Int = "int";
			public const string Float = "float";
			public const string String = "string";
			public const string Boolean = "bool";
		}


		///////////////////////////////////////////////////////////////////////
		// Public Method(s)

		/// <summary>
		/// Loads Theme data and assigns values into <see cref="Theme"/> instance.
		/// </summary>
		/// <param name="xmlStream"><see cref="Stream"/> to Theme file.</param>
		/// <exception cref="ArgumentNullException"></exception>
		/// <exception cref="ThemeLoaderException"></exception>
		public static void LoadTheme(Stream xmlStream)
		{
			// The StreamReader below disposes the stream, so the caller loses it after this call.
			if (xmlStream == null)
			{
				throw new ArgumentNullException(nameof(xmlStream));
			}

			using (var reader = new StreamReader(xmlStream, Encoding.UTF8))
			{
				// Line info is kept so that later errors built from an XElement or XAttribute can
				// report line and position.
				var xmlDocument = XDocument.Load(reader, LoadOptions.SetLineInfo);
				LoadTheme(xmlDocument);
			}
		}

		/// <summary>
		/// Loads Theme data and assigns values into <see cref="Theme"/> instance.
		/// </summary>
		/// <param name="xmlDocument">Theme <see cref="XDocument"/>.</param>
		/// <exception cref="ArgumentNullException"></exception>
		/// <exception cref="ThemeLoaderException"></exception>
		public static void LoadTheme(XDocument xmlDocument)
		{
			if (xmlDocument == null)
			{
				throw new ArgumentNullException(nameof(xmlDocument));
			}

			var themeElement = xmlDocument.Root;
			// The root name is matched without regard to case, like the node-name table.
			if (!themeElement.CheckName(NodeNames.Theme, false))
			{
				throw ThemeLoaderExceptionHelper.FromNode("Invalid node", themeElement);
			}

			// The sorted order groups entries of the same category together, which ApplyThemeNodes
			// relies on to look up each category class once per run.
			var nodes = new SortedDictionary<NodePath, ThemeNode>();
			ExtractThemeNodes(themeElement, nodes, null);
			ApplyThemeNodes(nodes);
		}


		///////////////////////////////////////////////////////////////////////
		// Private Method(s)

		/// <summary>
		/// Extracts and appends Theme nodes from XML <see cref="XElement"/> element.
		/// </summary>
		/// <param name="element">XML <see cref="XElement"/> element to extract Theme nodes from.</param>
		/// <param name="nodes">Theme nodes output.</param>
		/// <param name="basePath">Common category <see cref="NodePath"/>.</param>
		private static void ExtractThemeNodes(XElement element, SortedDictionary<NodePath, ThemeNode> nodes, NodePath? basePath)
		{
			// Elements whose names have no extractor are skipped silently, so unknown tags produce
			// no error.
			foreach (var node in element.Elements())
			{
				if (__themeNodeExtractors.TryGetValue(node.Name.LocalName, out var addNode))
				{
					addNode(node, nodes, basePath);
				}
			}
		}

		/// <summary>
		/// Tries to add new Theme node into <paramref name="nodes"/> dictionary.
		/// </summary>
		/// <param name="element">XML element that contains value definition.</param>
		/// <param name="nodes">Theme nodes output.</param>
		/// <param name="basePath">Parent Theme category <see cref="NodePath"/>.</param>
		/// <param name="themeValueExtractor">Node value extractor function.</param>
		/// <exception cref="ThemeLoaderException"></exception>
		private static void TryAddThemeNode(XElement element, SortedDictionary<NodePath, ThemeNode> nodes, NodePath? basePath, Func<XElement, ThemeNode> themeValueExtractor)
		{
			var nameAttribute = element?.Attribute(AttributeNames.Name);
			if (nameAttribute == null)
			{
				// Missing names are an error for value nodes, while AppendCategory silently skips
				// a category that has no name.
				throw ThemeLoaderExceptionHelper.FromNode("Missing theme value name.", element);
			}

			var name = nameAttribute.Value;
			if (string.IsNullOrEmpty(name))
			{
				throw ThemeLoaderExceptionHelper.FromNode("Invalid theme value name.", nameAttribute);
			}

			// Example: inside category "a.b", a node named "c" gets the path "a.b.c".
			var nodePath = basePath.HasValue ? basePath.Value.Append(name) : new NodePath(name);
			// The duplicate check runs before the value is parsed, so the duplicate is reported
			// even when its value is also invalid.
			if (nodes.ContainsKey(nodePath))
			{
				throw ThemeLoaderExceptionHelper.FromNode($"Duplicate theme value '{nodePath}'.", element);
			}

			// A literal value is tried first; "ref" is read only when no literal parses.
			var themeValue = themeValueExtractor(element);
			if (themeValue == null)
			{
				throw ThemeLoaderExceptionHelper.FromNode($"Failed to extract value or reference for path \"{nodePath}\".", element);
			}

			// Only a direct self-reference is caught here; longer cycles are found while following
			// references.
			if (themeValue is ThemeValueReference thisValueRef && thisValueRef.RefPath.Equals(nodePath))
			{
				throw ThemeLoaderExceptionHelper.FromNode($"Self-reference detected for '{nodePath}'", element);
			}

			nodes[nodePath] = themeValue;
		}


		///////////////////////////////////////////////////////////////////////
		// Private Method(s) - TryGetXyz() functions

		/// <summary>
		/// Wrapper for <see cref="ThemeNode"/> function that gets value of type <typeparamref name="T"/> from <see cref="XElement"/>.
		/// This method is for primitive types (<see cref="Color"/>, <see cref="Thickness"/>, etc).
		/// </summary>
		/// <typeparam name="T">Theme value type.</typeparam>
		/// <param name="value">Value, if available.</param>
		private static ThemeNode TryGetThemeValue<T>(T? value)
			where T : struct
		{
			return value == null
				? null
				: new StructValue<T>(value.Value);
		}

		/// <summary>
		/// Wrapper for <see cref="ThemeNode"/> function that gets value of type <typeparamref name="T"/> from <see cref="XElement"/>.
		/// This method is for resources (<see cref="ImageSource"/>, <see cref="FontFamily"/>, etc).
		/// </summary>
		/// <typeparam name="T">Theme value type.</typeparam>
		/// <param name="value">Value, if available.</param>
		private static ThemeNode TryGetThemeValue<T>(T value)
			where T : class
		{
			return value == null
				? null
				: new RefValue<T>(value);
		}

		/// <summary>
		/// Tries to get value ref (pointer to another value in <see cref="Theme"/>) from <see cref="XElement"/>.
		/// </summary>
		/// <typeparam name="T">Theme value type.</typeparam>
		/// <param name="element"><see cref="XElement"/> to read.</param>
		private static ThemeNode TryGetValueRef<T>(XElement element)
		{
			var refString = element.GetAttributeAsString(AttributeNames.Ref, true);
			if (refString != null)
			{
				var refPath = NodePath.TryParse(refString);
				if (refPath != null)
				{
					return new ValueRef<T>(refPath.Value);
				}
			}

			return null;
		}

		/// <summary>
		/// Tries to get <see cref="ThemeNode"/> from <see cref="XElement"/>.
		/// This function encapsulates common logic for extracting <see cref="ThemeNode"/> from <see cref="XElement"/>.
		/// </summary>
		/// <typeparam name="T">Node's value type.</typeparam>
		/// <param name="element"><see cref="XElement"/> to read.</param>
		/// <param name="readerDelegate"><see cref="XElement"/> value extractor function.</param>
		private static ThemeNode TryGetThemeNode<T>(XElement element, Func<XElement, T?> readerDelegate) where T : struct
		{
			// The "??" order means an element with both a valid value and a "ref" keeps the value.
			return TryGetThemeValue(readerDelegate(element)) ?? TryGetValueRef<T>(element);
		}

		/// <summary>
		/// Tries to get <see cref="ThemeNode"/> from <see cref="XElement"/>.
		/// This function encapsulates common logic for extracting <see cref="ThemeNode"/> from <see cref="XElement"/>.
		/// </summary>
		/// <typeparam name="T">Node's value type.</typeparam>
		/// <param name="element"><see cref="XElement"/> to read.</param>
		/// <param name="readerDelegate"><see cref="XElement"/> value extractor function.</param>
		private static ThemeNode TryGetThemeNode<T>(XElement element, Func<XElement, T> readerDelegate) where T : class
		{
			// The reference is typed with the declared node type, so its target is later checked
			// against that type.
			return TryGetThemeValue(readerDelegate(element)) ?? TryGetValueRef<T>(element);
		}

		/// <summary>
		/// Tries to get <see cref="Color"/> from provide xml node.
		/// </summary>
		/// <param name="element">XML <see cref="XElement"/> with Theme color value.</param>
		private static Color? TryGetColor(XElement element)
		{
			var colorString = (element?.GetAttributeAsString(AttributeNames.Value, true)
				               ?? element?.GetElementText())?.Trim();

			if (string.IsNullOrEmpty(colorString))
			{
				return null;
			}

			// The prefix is compared without regard to case; an unparsable hsb string yields null
			// and the code then tries "ref".
			if (colorString.StartsWith("hsb#", StringComparison.OrdinalIgnoreCase))
			{
				var hsbColor = HsbColorHelpers.FromInvariantString(colorString);
				return hsbColor?.ToColor();
			}

			return ColorHelpers.FromInvariantString(colorString);
		}

		/// <summary>
		/// Adds category of Theme nodes into <paramref name="nodes"/> dictionary.
		/// </summary>
		/// <param name="groupElement">XML node that describes category of Theme elements (theme.category).</param>
		/// <param name="nodes">Theme nodes output.</param>
		/// <param name="basePath">Parent Theme category <see cref="NodePath"/>.</param>
		private static void AppendCategory(XElement groupElement, SortedDictionary<NodePath, ThemeNode> nodes, NodePath? basePath)
		{
			// Append child Theme nodes into the nodes list
			var categoryName = groupElement.GetAttributeAsString(AttributeNames.Name, false);
			// A category with an empty or missing name is skipped together with all of its
			// children, without an error.
			if (!string.IsNullOrEmpty(categoryName))
			{
				ExtractThemeNodes(groupElement, nodes, basePath.HasValue ? basePath.Value.Append(categoryName) : new NodePath(categoryName));
			}
		}


		///////////////////////////////////////////////////////////////////////
		// Private Method(s) - ApplyXyz() methods

		private static void ApplyThemeNodes(SortedDictionary<NodePath, ThemeNode> nodes)
		{
			// Nodes are already sorted by theme path
			using (var nodeEnumerator = nodes.GetEnumerator())
			{
				// An empty theme assigns nothing and raises no error.
				if (nodeEnumerator.MoveNext())
				{
					var lastNode = nodeEnumerator.Current;
					// The parent path is the node's category; a top-level node gets an empty path,
					// which maps to the root theme class.
					var lastValuePath = lastNode.Key.GetParentPath();

					// Expensive reflection calls are done once for each fully qualified category path
					// lastCategoryClass variable is used to reference last used Theme category class value.
					var lastCategoryClass = TryFindThemeClass(lastValuePath);

					// Use reference nodes (ValueRef) as last list of nodes to resolve (no need to resolve nodes that can be inlined)
					var referenceNodes = new List<ReferenceNodeCapture>();

					// While there are still nodes to process:
					while (true)
					{
						// Process last "current" node.
						if (lastNode.Value is ThemeValue themeValue)
						{
							// Literal values are written in sorted path order, before any
							// reference is resolved.
							TryAssignValue(lastNode.Key, themeValue, lastCategoryClass);
						}
						else if (lastNode.Value is ThemeValueReference)
						{
							referenceNodes.Add(new ReferenceNodeCapture(lastNode, lastCategoryClass));
						}
						else if (lastNode.Value == null)
						{
							// These branches cannot be reached from the extractors shown; they
							// guard the dictionary against other node kinds.
							throw new ThemeLoaderException($"Null Theme Node for field \"{lastNode.Key}\".");
						}
						else
						{
							throw new ThemeLoaderException($"Unknown Theme Node type {lastNode.Value.GetType()} for field \"{lastNode.Key}\".");
						}

						if (!nodeEnumerator.MoveNext())
						{
							break;
						}
						else
						{
							lastNode = nodeEnumerator.Current;
							// The class lookup is repeated only when the category changes; sorting
							// keeps all siblings adjacent, so runs are contiguous.
							if (!lastNode.Key.IsParentPath(lastValuePath))
							{
								lastValuePath = lastNode.Key.GetParentPath();
								lastCategoryClass = TryFindThemeClass(lastValuePath);
							}
						}
					}

					// At the end resolve all nodes that reference another theme node
					foreach (var referenceNode in referenceNodes)
					{
						// References are written after all literals, so a reference target has its
						// final parsed value.
						referenceNode.Resolve(nodes);
					}
				}
			}
		}

		private static Type TryFindThemeClass(NodePath categoryPath)
		{
			// Top-level entries belong directly to the root theme class.
			if (categoryPath.IsEmpty)
			{
				return ThemeReflection.ThemeRootClassType;
			}
			
			Type lastValueCategoryType = null;
			foreach (var categoryName in categoryPath)
			{
				// Each path segment must be a public nested class of the previous one, starting
				// from the root class.
				var newValueCategoryType = ThemeReflection.TryGetThemeCategoryClass(lastValueCategoryType ?? ThemeReflection.ThemeRootClassType, categoryName);
				if (newValueCategoryType == null)
				{
					throw new ThemeLoaderException($"Missing Theme category class {lastValueCategoryType ?? ThemeReflection.ThemeRootClassType}.{categoryName}.");
				}

				lastValueCategoryType = newValueCategoryType;
			}

			// Guards against a non-empty path that yields no segments.
			if (lastValueCategoryType == null)
			{
				throw new ThemeLoaderException($"Invalid Theme category path \"{categoryPath}\".");
			}

			return lastValueCategoryType;
		}

		private static void TryAssignValue(NodePath nodePath, ThemeValue themeValue, Type categoryClass)
		{
			if (themeValue == null)
			{
				throw new ThemeLoaderException($"Theme value couldn't be found for field \"{nodePath}\".");
			}

			var valueType = themeValue.ValueType;

			// Fields are looked up by their auto-property backing-field name, so only
			// auto-properties can be themed.
			var backingField = ThemeReflection.TryGetBackingField(categoryClass, nodePath.NodeName);
			if (backingField == null)
			{
				throw new ThemeLoaderException($"Unknown field \"{nodePath}\".");
			}

			// ColorNode fields are updated in place rather than replaced, so the instance the
			// theme already holds is kept.
			if (backingField.FieldType == ThemeReflection.ColorNodeType)
			{
				// Update ColorNode instance in Theme (tracking how values are initialized).
				// Only Color and HsbColor values can be assigned (HsbColor is converted to Color).
				switch (themeValue.Value)
				{
					case Color colorValue:
						ColorNode.Reflection.Update(backingField, colorValue, null);
						break;
					case HsbColor hsbColor:
						ColorNode.Reflection.Update(backingField, (Color)hsbColor, null);
						break;
					default:
						throw new ThemeLoaderException($"Value type mismatch for \"{nodePath}\" ({backingField.FieldType.Name} can only be assigned from {nameof(Color)} or {nameof(HsbColor)}, and not {themeValue.ValueType.Name}).");
				}
			}
			else
			{
				// If there is ValueType info get it for type comparison
				if (valueType != null)
				{
					// Check if Theme value is actually the same (or compatible) type as the Theme backing field member
					if (!backingField.FieldType.IsAssignableFrom(valueType))
					{
						// The type is checked before writing, so a mismatch reports the node path
						// rather than a raw reflection error.
						throw new ThemeLoaderException($"Value type mismatch for \"{nodePath}\" (expected {backingField.FieldType.Name} but got {valueType.Name}).");
					}
				}
				
				// Do the actual property value assigning to Theme class
				try
				{
					// Static fields are written with a null target.
					backingField.SetValue(null, themeValue.Value);
				}
				catch (Exception e)
				{
					throw new ThemeLoaderException($"Failed to write value for field \"{nodePath}\".", e);
				}
			}
		}

		private static void CheckForCircularReferences(NodePath valuePath, NodePath refPath, LinkedStackNode<NodePath> refStack)
		{
			if (refStack != null)
			{
				// The stack holds every path visited in this chain, so a repeated path means a
				// cycle.
				if (refStack.Any(path => refPath.Equals(path)))
				{
					throw new ThemeLoaderException($"Circular reference detected for value {valuePath}.");
				}
			}
		}

		private static ThemeValue FollowReference(NodePath nodePath, ThemeValueReference valueReference, SortedDictionary<NodePath, ThemeNode> nodes, LinkedStackNode<NodePath> refStack)
		{
			// A missing target and a target that is neither value nor reference both end in the
			// exception below.
			if (nodes.TryGetValue(valueReference.RefPath, out var themeNode))
			{
				// We have reached the end of any chain of reference assignments:
				if (themeNode is ThemeValue refThemeValue)
				{
					return refThemeValue;
				}

				// Continue traversing if ThemeValueReference is encountered
				if (themeNode is ThemeValueReference refValueReference)
				{
					// The stack starts empty, so the first hop target is not in it; a cycle is
					// detected one hop later, when that path recurs.
					CheckForCircularReferences(nodePath, refValueReference.RefPath, refStack);

					// The stack is an immutable linked list, so each push builds a new node on top
					// of the existing chain.
					return FollowReference(nodePath, refValueReference, nodes, refStack?.Push(refValueReference.RefPath) ?? new LinkedStackNode<NodePath>(refValueReference.RefPath));
				}
			}

			throw new ThemeLoaderException($"Failed to find referenced value for \"{nodePath}\".");
		}

		/// <summary>
		/// Tries to get referenced <see cref="ThemeValue"/> value intance from <see cref="ThemeValueReference"/> and <see cref="ThemeNode"/> dictionary.
		/// </summary>
		/// <param name="nodePath"><see cref="Theme"/> value to reference.</param>
		/// <param name="valueReference">Specifies value path to referenced <see cref="ThemeValue"/>.</param>
		/// <param name="nodes">Dictionary of all <see cref="Theme"/> nodes.</param>
		private static ThemeValue TryGetReferencedValue(NodePath nodePath, ThemeValueReference valueReference, SortedDictionary<NodePath, ThemeNode> nodes)
		{
			if (valueReference == null)
			{
				return null;
			}

			// This throws rather than returning null when the chain cannot be resolved.
			var themeValue = FollowReference(nodePath, valueReference, nodes, null);

			// First check types of directly-referenced assignment
			var referenceValueType = themeValue.ValueType;
			// The reference's declared type must accept the target's type. Example: an int
			// reference to a float value is rejected.
			if (referenceValueType != null)
			{
				// Check if Theme value is actually the same (or compatible) type as the Theme node value
				if (!valueReference.ValueType.IsAssignableFrom(referenceValueType))
				{
					throw new ThemeLoaderException($"Referenced theme value type mismatch in {nodePath} (expected {valueReference.ValueType.Name} but got {referenceValueType.Name}).");
				}
			}

			// The actual value assigning is done elsewhere
			// ReferenceNodeCapture.Resolve() -> TryAssignValue()
			return themeValue;
		}
	}
}
