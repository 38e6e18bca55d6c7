using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Ellevo.Theming
{
	/// <summary>
	/// Dotted path of a Theme value or category ("PriceGrid.Light.UpTickBackground"). Names compare
	/// without regard to case, as the Theme classes are looked up. Paths sort by depth first, so all
	/// values of one category stand together.
	/// </summary>
	public readonly struct NodePath : IEquatable<NodePath>, IComparable<NodePath>, IEnumerable<string>
	{
		private static readonly StringComparer __comparer = StringComparer.OrdinalIgnoreCase;

		private readonly string[] _names;

		public NodePath(string nodeName)
			: this(new[] { nodeName })
		{
		}

		private NodePath(string[] names)
		{
			_names = names;
		}

		public bool IsEmpty => _names == null || _names.Length == 0;

		/// <summary>
		/// Last name of the path, null for the empty path.
		/// </summary>
		public string NodeName => IsEmpty ? null : _names[_names.Length - 1];

		public NodePath Append(string nodeName) => new NodePath((_names ?? new string[0]).Append(nodeName).ToArray());

		/// <summary>
		/// The path of the category that holds this node; a top-level node gives the empty path.
		/// </summary>
		public NodePath GetParentPath() => IsEmpty ? this : new NodePath(_names.Take(_names.Length - 1).ToArray());

		/// <summary>
		/// True when <paramref name="parentPath"/> is the category that directly holds this node.
		/// </summary>
		public bool IsParentPath(NodePath parentPath) => !IsEmpty && GetParentPath().Equals(parentPath);

		/// <summary>
		/// Null for an empty path or one with an empty name ("a..b", ".a").
		/// </summary>
		public static NodePath? TryParse(string path)
		{
			if (string.IsNullOrWhiteSpace(path))
			{
				return null;
			}

			var names = path.Split('.').Select(name => name.Trim()).ToArray();
			return names.Any(string.IsNullOrEmpty) ? (NodePath?)null : new NodePath(names);
		}

		public bool Equals(NodePath other) => CompareTo(other) == 0;

		public override bool Equals(object obj) => obj is NodePath other && Equals(other);

		public override int GetHashCode() => this.Aggregate(17, (hash, name) => hash * 31 + __comparer.GetHashCode(name));

		public int CompareTo(NodePath other)
		{
			var count = _names?.Length ?? 0;
			var otherCount = other._names?.Length ?? 0;
			if (count != otherCount)
			{
				return count.CompareTo(otherCount);
			}

			for (var i = 0; i < count; i++)
			{
				var result = __comparer.Compare(_names[i], other._names[i]);
				if (result != 0)
				{
					return result;
				}
			}

			return 0;
		}

		public IEnumerator<string> GetEnumerator() => ((IEnumerable<string>)_names ?? Enumerable.Empty<string>()).GetEnumerator();

		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

		public override string ToString() => IsEmpty ? string.Empty : string.Join(".", _names);
	}
}
