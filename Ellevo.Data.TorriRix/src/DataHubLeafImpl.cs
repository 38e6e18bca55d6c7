/*
 * Mutable symbol record that serves both as the parsed row of a Data Hub symbol query and as the
 * leaf object kept in the tree. Identity is the symbol plus the parent folder id: Equals and
 * GetHashCode use only these, and CopyFrom sets them. UpdateFrom replaces every other field in
 * place and then raises one PropertyChanged with a null name, so bound views reread the whole
 * object. Permission flags are fixed at construction and are not changed by either copy method.
 */
using System;
using QuadeRex;
using QuadeRex.Collections;
using QuadeRex.Text;
using Ellevo.Connectivity.IpcClient;

namespace Ellevo.Data.TorriRix
{
	internal sealed class DataHubLeafImpl : ChainSymbolInfoData, DataHubLeaf
	{
		private void OnPropertyChanged(string propertyName)
		{
			PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
		}

		private void OnAllPropertiesChanged()
		{
			// PropertyChanged(this, new PropertyChangedEventArgs(null)) means every property has changed.
			OnPropertyChanged(null);
		}

		public DataHubLeafImpl(LocalSymbolsAccessPermission.AccessPermission permissions, ReadOnlyArray<SymbolTreeNodeAttribute> nodeAttributes)
		{
			// Editing implies reading, so a leaf that has EditingAllowed but not ReadAccess still
			// counts as permissioned.
			this.IsEditable = permissions.HasFlag(LocalSymbolsAccessPermission.AccessPermission.EditingAllowed);
			this.IsUserPermissioned = this.IsEditable || permissions.HasFlag(LocalSymbolsAccessPermission.AccessPermission.ReadAccess);
			// When the given attributes array holds no value, the default Data Hub symbol
			// attributes are used instead.
			this.NodeAttributes = nodeAttributes.AsNullable ?? NodeAttributeProviders.DataHub.SymbolAttributes;
		}

		public DataHubLeafImpl(DataHubLeaf leaf)
		{
			this.IsEditable = leaf.IsEditable;
			this.IsUserPermissioned = leaf.IsUserPermissioned;
			// CopyFrom also copies NodeAttributes, so this copy keeps the source's attributes
			// rather than a default.
			this.CopyFrom(leaf);
		}

		public bool IsEditable { get; }

		public bool IsUserPermissioned { get; }

		public Suid? ParentId { get; internal set; }

		public string Namespace { get; internal set; }

		public string BareSymbol { get; internal set; }

		public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

		public int CompareTo(DataHubLeaf other)
		{
			if (other is null)
			{
				return 1;
			}
			if (ReferenceEquals(this, other))
			{
				return 0;
			}
			// Leaves are ordered by symbol, then by description, using natural string comparison.
			// Two leaves with the same symbol and description under different parents compare as
			// 0, yet Equals returns false for them.
			var cmp = NaturalStringComparer.Compare(this.Symbol, other.Symbol);
			if (cmp != 0)
			{
				return cmp;
			}
			return NaturalStringComparer.Compare(this.Description, other.Description);
		}

		public bool Equals(DataHubLeaf other)
		{
			if (other is null)
			{
				return false;
			}
			// The symbol comparison is ordinal and case-sensitive, and a null ParentId equals only
			// another null ParentId.
			return String.Equals(this.Symbol, other.Symbol) && Nullable.Equals(this.ParentId, other.ParentId);
		}

		public override bool Equals(object obj)
		{
			return this.Equals(obj as DataHubLeaf);
		}

		public override int GetHashCode()
		{
			return HashCodeUtils.Combine(this.Symbol?.GetHashCode() ?? 0, this.ParentId?.GetHashCode() ?? 0);
		}

		public override string Symbol => this.SymbolDirect;

		public override string Description => this.DescriptionDirect;

		public string Copyright { get; private set; }

		public void CopyFrom(DataHubLeaf leaf)
		{
			this.ParentId = leaf.ParentId;
			this.SymbolDirect = leaf.Symbol;
			// Identity fields are set before UpdateFrom, so the single change notification raised
			// at its end also covers them.
			this.UpdateFrom(leaf);
		}

		public void UpdateFrom(DataHubLeaf leaf)
		{
			this.DescriptionDirect = leaf.Description;
			this.ExchangeCode = leaf.ExchangeCode;
			this.ExpirationDate = (Date?)leaf.ExpirationDate;
			this.DisplayDate = (Date?)leaf.DisplayDate;
			this.OptionRoot = leaf.OptionRoot;
			this.Underlier = leaf.Underlier;
			this.SecurityType = leaf.SecurityType;
			this.StrikePrice = leaf.StrikePrice;
			this.ExchangeCurrency = leaf.ExchangeCurrency;
			this.LotUnit = leaf.LotUnit;
			this.ConversionFactor = leaf.ConversionFactor;
			this.TimeZone = leaf.TimeZone;
			this.TradeSession = (TradeSession?)leaf.TradeSession;
			this.PutCall = leaf.PutCall;
			this.TableSupported = leaf.TableSupported;
			this.Namespace = leaf.Namespace;
			this.BareSymbol = leaf.BareSymbol;
			this.Copyright = leaf.Copyright;
			this.NodeAttributes = leaf.NodeAttributes;
			this.DataProvider = leaf.DataProvider;
			this.OnAllPropertiesChanged();
		}
	}
}
