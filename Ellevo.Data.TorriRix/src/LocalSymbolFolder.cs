/*
 * Holds the data for one local symbols folder, filled either from node attributes alone or by
 * copying another branch description. Equality compares id, name, parent, description and table
 * support. The hash uses only the id, which equal folders always share. Formula and folder
 * creation are always refused, and visibility is always null.
 */
namespace Ellevo.Data.TorriRix
{
	using System;
	using System.Collections.Generic;
	using QuadeRex;
	using QuadeRex.Collections;

	internal sealed class LocalSymbolFolder :
		SymbolTreeBranchInfo,
		IEquatable<SymbolTreeBranchInfo>
	{
		public Suid? Id { get; set; }
		public Suid? ParentId { get; set; }
		public string OriginalId { get; set; }
		public string Name { get; set; }
		public string Description { get; set; }
		public bool TableSupported { get; set; }
		public bool CanCreateFormula { get { return false; } }
		public bool CanCreateFolder { get { return false; } }
		public UserDefinedFormulaVisibility? Visibility { get { return null; } }

		public ReadOnlyArray<SymbolTreeNodeAttribute> NodeAttributes { get; private set; }

		public HashSet<string> Exchanges { get; private set; }

		public HashSet<string> SecurityTypes { get; private set; }

		public HashSet<string> DataProviders { get; private set; }

		public LocalSymbolFolder( ReadOnlyArray<SymbolTreeNodeAttribute> nodeAttributes )
		{
			// When AsNullable gives null, the standard local symbols folder attributes are used
			// instead.
			NodeAttributes = nodeAttributes.AsNullable ?? NodeAttributeProviders.LocalSymbols.FolderAttributes;
		}

		/// <summary>
		/// A null info is rejected here rather than failing inside CopyFrom.
		/// </summary>
		public LocalSymbolFolder( SymbolTreeBranchInfo info )
		{
			if( info == null )
				throw new ArgumentNullException("info");

			CopyFrom(info);
		}

		public LocalSymbolFolder( SymbolTreeBranchInfo info, Suid? parentId )
			: this(info)
		{
			ParentId = parentId;
		}

		/// <summary>
		/// OriginalId is left untouched. The three sets are kept exactly as info returns them, so
		/// this folder holds those same set objects and makes none of its own.
		/// </summary>
		public void CopyFrom( SymbolTreeBranchInfo info )
		{
			Id = info.Id;
			Name = info.Name;
			Description = info.Description;
			ParentId = info.ParentId;
			TableSupported = info.TableSupported;
			NodeAttributes = info.NodeAttributes;
			Exchanges = info.Exchanges;
			SecurityTypes = info.SecurityTypes;
			DataProviders = info.DataProviders;
		}

		public bool Equals( SymbolTreeBranchInfo other )
		{
			return Equals(this, other);
		}

		public override bool Equals( object obj )
		{
			return Equals(this, obj as SymbolTreeBranchInfo);
		}

		/// <summary>
		/// Checks run in the order Id, Name, ParentId, Description, TableSupported and stop at the
		/// first difference. Attributes and the three sets take no part.
		/// </summary>
		public static bool Equals( SymbolTreeBranchInfo x, SymbolTreeBranchInfo y )
		{
			if( ReferenceEquals(x, null) )
				return ReferenceEquals(y, null);

			if( ReferenceEquals(y, null) )
				return false;

			// <Id>
			if( x.Id != y.Id ) // Suid? type
				return false;
			// </Id>

			// <Name>
			if( !string.Equals(x.Name, y.Name) )
				return false;
			// </Name>

			// <ParentId>
			if( x.ParentId != y.ParentId ) // Suid? type
				return false;
			// </ParentId>

			// <Description>
			if( !string.Equals(x.Description, y.Description) )
				return false;
			// </Description>

			// <TableSupported>
			if( x.TableSupported != y.TableSupported )
				return false;
			// </TableSupported>

			return true;
		}

		public override string ToString()
		{
			// Falls back from Name to Description, then to a fixed text when both are null.
			return Name ?? Description ?? "<n/a>";
		}

		public override int GetHashCode()
		{
			return HashCodeUtils.GetHashCodeSafe(Id);
		}
	}
}
