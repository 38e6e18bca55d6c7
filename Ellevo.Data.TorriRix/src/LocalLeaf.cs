/*
 * Holds one local symbol as a leaf item: its market data fields, the permission flags it was
 * given, and property change notices. CopyFrom sets parent and symbol, then calls UpdateFrom,
 * which writes the rest without notices and ends with one notice for all properties. The Symbol
 * and Description setters notify one property at a time, and only on a real change. Equality and
 * hash code rest on Symbol and ParentId alone, while ordering uses Symbol and then Description.
 */
namespace Ellevo.Data.TorriRix
{
	using System;
	using System.ComponentModel;
	using Ellevo.Connectivity.IpcClient;
	using QuadeRex;

	internal sealed class LocalLeaf :
		ChainSymbolInfoData,
		LocalSymbolLeaf,
		IEquatable<LocalSymbolLeaf>,
		IComparable<MarketSymbol>
	{
		private readonly LocalSymbolsAccessPermission.AccessPermission _permissionFlags;
		private PropertyChangedEventHandler _propertyChanged;

		public LocalLeaf()
		{
			// This default lasts only if no copy follows, since UpdateFrom replaces the attributes
			// with those of the info.
			NodeAttributes = NodeAttributeProviders.LocalSymbols.SymbolAttributes;
		}

		public LocalLeaf( LocalSymbolLeaf info, LocalSymbolsAccessPermission.AccessPermission permissionFlags )
			: this()
		{
			_permissionFlags = permissionFlags;
			CopyFrom(info);
		}

		/// <summary>
		/// The ParentId taken from info is replaced by parentId after the copy.
		/// </summary>
		public LocalLeaf( LocalSymbolLeaf info, LocalSymbolsAccessPermission.AccessPermission permissionFlags, Suid? parentId )
			: this(info, permissionFlags)
		{
			ParentId = parentId;
		}

		public override string Symbol
		{
			get { return base.SymbolDirect; }
			set
			{
				// Ordinal comparison, so setting the same text again raises no notice.
				if( !string.Equals(value, base.SymbolDirect) )
				{
					base.SymbolDirect = value;
					OnPropertyChanged(new PropertyChangedEventArgs("Symbol"));
				}
			}
		}

		public override string Description
		{
			get { return base.DescriptionDirect; }
			set
			{
				if( !string.Equals(value, base.DescriptionDirect) )
				{
					base.DescriptionDirect = value;
					OnPropertyChanged(new PropertyChangedEventArgs("Description"));
				}
			}
		}

		public Suid? ParentId { get; internal set; }

		/// <summary>
		/// Needs both Read and Write: flags holding Write alone give false, because
		/// IsUserPermissioned is then false.
		/// </summary>
		public bool IsEditable
		{
			get { return IsUserPermissioned && (_permissionFlags & LocalSymbolsAccessPermission.AccessPermission.Write) != LocalSymbolsAccessPermission.AccessPermission.None; }
		}

		public bool IsUserPermissioned
		{
			get { return (_permissionFlags & LocalSymbolsAccessPermission.AccessPermission.Read) != LocalSymbolsAccessPermission.AccessPermission.None; }
		}

		public string Copyright { get; private set; }

		/// <summary>
		/// Also overwrites ParentId and Symbol, the two values that Equals and GetHashCode depend
		/// on.
		/// </summary>
		public void CopyFrom( LocalSymbolLeaf info )
		{
			this.ParentId = info.ParentId;

			base.SymbolDirect = info.Symbol; // do not trigger property change

			UpdateFrom(info);
		}

		public void UpdateFrom( LocalSymbolLeaf info )
		{
			base.DescriptionDirect = info.Description; // do not trigger property change

			ExchangeCode = info.ExchangeCode;
			ExpirationDate = info.ExpirationDate != null ? (Date?)info.ExpirationDate : null;
			DisplayDate = info.DisplayDate != null ? (Date?)info.DisplayDate : null;
			OptionRoot = info.OptionRoot;
			Underlier = info.Underlier;
			SecurityType = info.SecurityType;
			StrikePrice = info.StrikePrice;
			ExchangeCurrency = info.ExchangeCurrency;
			LotUnit = info.LotUnit;
			ConversionFactor = info.ConversionFactor;
			TimeZone = info.TimeZone;
			PutCall = info.PutCall;
			TableSupported = info.TableSupported;
			NodeAttributes = info.NodeAttributes;
			this.DataProvider = info.DataProvider;

			// A missing trade session clears any earlier value instead of keeping it.
			if( info.TradeSession.HasValue )
				this.TradeSession = (TradeSession)info.TradeSession.Value;
			else
				this.TradeSession = null;

			// One notice covers every field written above, including the description and symbol
			// set without a notice.
			OnPropertyChanged(NotifyPropertyChangedHelpers.AllPropertiesChangedArgs);
		}

		public bool Equals( LocalSymbolLeaf other )
		{
			return Equals(this, other);
		}

		public override bool Equals( object obj )
		{
			return Equals(this, obj as LocalSymbolLeaf);
		}

		/// <summary>
		/// Two nulls are equal, and a null and a non-null are not. Description and all other fields
		/// are ignored, so two leaves with the same symbol under the same parent are equal.
		/// </summary>
		public static bool Equals( LocalSymbolLeaf x, LocalSymbolLeaf y )
		{
			if( ReferenceEquals(x, null) )
				return ReferenceEquals(y, null);

			if( ReferenceEquals(y, null) )
				return false;

			if( !string.Equals(x.Symbol, y.Symbol) )
				return false;
			if( x.ParentId != y.ParentId ) // Suid? types
				return false;

			return true;
		}

		/// <summary>
		/// A null other sorts before this leaf. Symbols are compared in natural order, and
		/// Description only breaks ties.
		/// </summary>
		public int CompareTo( MarketSymbol other )
		{
			if( other == null )
				return 1;

			if( ReferenceEquals(this, other) )
				return 0;

			int result = QuadeRex.Text.NaturalStringComparer.Compare(Symbol, other.Symbol);
			if( result == 0 )
				result = QuadeRex.Text.NaturalStringComparer.Compare(Description, other.Description);

			return result;
		}

		/// <summary>
		/// Uses the same two fields as Equals, with 0 for a null part, so equal leaves hash alike.
		/// </summary>
		public override int GetHashCode()
		{
			return HashCodeUtils.Combine(
				Symbol?.GetHashCode() ?? 0,
				ParentId?.GetHashCode() ?? 0);
		}

		public event PropertyChangedEventHandler PropertyChanged
		{
			add { _propertyChanged += value; }
			remove { _propertyChanged -= value; }
		}

		private void OnPropertyChanged( PropertyChangedEventArgs args )
		{
			// Copying to a local first means the call uses the handler list read at the check,
			// even if a handler is removed in between.
			var handler = _propertyChanged;
			if( handler != null )
				handler(this, args);
		}
	}
}
