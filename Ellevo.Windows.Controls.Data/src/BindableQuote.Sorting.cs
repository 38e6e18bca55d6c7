/*
 * Describes one sort key for a quote grid: a column id, an optional separate quote property name,
 * and a direction. Equality and hashing use only ColumnId and Direction, so two keys that differ
 * only in QuoteProperty are equal. Ordering compares ColumnId ordinally first and then the
 * direction. A static helper checks whether a list of keys already holds a given column id.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows.Controls;
using Ellevo.Presentation;

namespace Ellevo.Windows.Controls.Data
{
	[DebuggerDisplay("{DebuggerDisplay,nq}")]
	public struct ColumnSortOrder : IEquatable<ColumnSortOrder>, IComparable<ColumnSortOrder>
	{
		private string _quoteProperty;

		public string ColumnId { get; set; }

		/// <summary>
		/// Falls back to ColumnId whenever the stored value is null or empty, so assigning an empty
		/// string restores the fallback.
		/// </summary>
		public string QuoteProperty
		{
			get
			{
				if (string.IsNullOrEmpty(_quoteProperty))
				{
					return ColumnId;
				}

				return _quoteProperty;
			}
			set => _quoteProperty = value;
		}

		public ListSortDirection Direction { get; set; }

		/// <summary>
		/// Hashes the same two members that Equals compares; a null ColumnId contributes 0, so only
		/// Direction decides the hash.
		/// </summary>
		public override int GetHashCode()
		{
			return
				(ColumnId != null ? ColumnId.GetHashCode() : 0) ^
				Direction.GetHashCode();
		}

		public override bool Equals(object obj)
		{
			if (obj is ColumnSortOrder order)
			{
				return Equals(order);
			}

			return false;
		}

		public bool Equals(ColumnSortOrder other)
		{
			return
				String.Equals(ColumnId, other.ColumnId) &&
				Direction == other.Direction;
		}

		public static bool operator ==(ColumnSortOrder left, ColumnSortOrder right)
		{
			return left.Equals(right);
		}

		public static bool operator !=(ColumnSortOrder left, ColumnSortOrder right)
		{
			return !left.Equals(right);
		}

		/// <summary>
		/// Ordinal comparison puts a null ColumnId before any non-null id; ties fall to the enum
		/// difference, e.g. Ascending (0) against Descending (1) gives -1.
		/// </summary>
		public int CompareTo(ColumnSortOrder other)
		{
			int idComparison = String.CompareOrdinal(ColumnId, other.ColumnId);
			if (idComparison != 0)
			{
				return idComparison;
			}

			return (int)Direction - (int)other.Direction;
		}

		public static bool operator <(ColumnSortOrder left, ColumnSortOrder right)
		{
			return left.CompareTo(right) < 0;
		}

		public static bool operator <=(ColumnSortOrder left, ColumnSortOrder right)
		{
			return left.CompareTo(right) <= 0;
		}

		public static bool operator >(ColumnSortOrder left, ColumnSortOrder right)
		{
			return left.CompareTo(right) > 0;
		}

		public static bool operator >=(ColumnSortOrder left, ColumnSortOrder right)
		{
			return left.CompareTo(right) >= 0;
		}

		private string DebuggerDisplay => String.Format("{0} ({1})", ColumnId, Direction);

		/// <summary>
		/// Returns whether there is any column in the sort order being tracked
		/// equals the column with <paramref name="columnId"/>.
		/// </summary>
		public static bool IsAnyMatchingColumnId(IList<ColumnSortOrder> sortOrder, string columnId)
		{
			// A null list or a null id yields false rather than throwing; the match is ordinal and
			// case-sensitive.
			if ((sortOrder == null) || (columnId == null))
			{
				return false;
			}

			int count = sortOrder.Count;
			for (int i = 0; i < count; i++)
			{
				if (String.Equals(columnId, sortOrder[i].ColumnId))
				{
					return true;
				}
			}

			return false;
		}
	}
}
