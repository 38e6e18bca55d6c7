/*
 * Holds root-symbol metadata and packs the tri-state flags into one int. IsProprietary,
 * IsOptionOnly and HasOptionChain each take a two-bit pair at shifts 0, 2 and 4, coded 00 unset,
 * 01 true and 10 false. IsUserPermissioned takes bit 6. RootSymbolTreeLeafImpl exposes the same
 * data as a read-only tree leaf. Its equality and sorting go through RootSymbolInfoComparer, and
 * its hash is built from Symbol, ExchangeCode and TradeSession.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Ellevo.Connectivity.IpcClient;
using QuadeRex;
using QuadeRex.Collections;
using QuadeRex.Text;

namespace Ellevo.Data.TorriRix
{
	internal class RootSymbolInfoData : RootSymbolInfo, ForCurveBuilder
	{
		public RootSymbolInfoData()
		{
		}

		/// <summary>
		/// AltExchanges and CurveBuilderViable are not copied and keep their defaults.
		/// </summary>
		public RootSymbolInfoData(RootSymbolInfo rootSymbolInfo)
		{
			if (rootSymbolInfo == null)
			{
				throw new ArgumentNullException("rootSymbolInfo");
			}

			Symbol = rootSymbolInfo.Symbol;
			Description = rootSymbolInfo.Description;
			ExchangeCode = rootSymbolInfo.ExchangeCode;
			ExchangeName = rootSymbolInfo.ExchangeName;
			ExchangeGroup = rootSymbolInfo.ExchangeGroup;
			SecurityType = rootSymbolInfo.SecurityType;
			TradeSession = rootSymbolInfo.TradeSession;
			TradeSessionName = rootSymbolInfo.TradeSessionName;
			FidGroup = rootSymbolInfo.FidGroup;
			IsProprietary = rootSymbolInfo.IsProprietary;
			IsOptionOnly = rootSymbolInfo.IsOptionOnly;
			HasOptionChain = rootSymbolInfo.HasOptionChain;
			IsUserPermissioned = rootSymbolInfo.IsUserPermissioned;
			TableSupported = rootSymbolInfo.TableSupported;
		}

		/// <summary>
		/// Backing bits for the three nullable flags and the permission bit, so each property
		/// setter must touch only its own bits.
		/// </summary>
		private int _flags;

		public string Symbol { get; set; }
		public string Description { get; set; }
		public string ExchangeCode { get; set; }
		public string ExchangeName { get; set; }
		public string ExchangeGroup { get; set; }
		public string SecurityType { get; set; }
		public string TradeSessionName { get; set; }
		public string FidGroup { get; set; }
		public IEnumerable<string> AltExchanges { get; set; }
		public bool TableSupported { get; set; }
		public bool CurveBuilderViable { get; set; }

		public TradingSession? TradeSession { get; set; }

		public Ellevo.Connectivity.IpcClient.TradeSession? TradeSessionInternal
		{
			// Write-only. It converts the connectivity session type and stores the result in
			// TradeSession, which is how the query projection fills it.
			set { TradeSession = Helpers.ToThunderTradeSession(value); }
		}

		// "All"/null is not allowed in the current bitwise persistence scheme.
		// Keep this as bool? just in case though (and to reset with null).

		public bool? IsProprietary
		{
			get { return FlagToBool(_flags & 3); }
			set { _flags = BoolToFlag(value, _flags, 0); }
		}

		public string IsProprietaryRaw
		{
			// Matching is case-insensitive. Any value other than Y or N, including null, resets
			// the pair to 00.
			set
			{
				// Y/N (don't care about N*)
				if (string.Equals(value, "Y", StringComparison.OrdinalIgnoreCase))
				{
					IsProprietary = true;
				}
				else if (string.Equals(value, "N", StringComparison.OrdinalIgnoreCase))
				{
					IsProprietary = false;
				}
				else
				{
					IsProprietary = null; // Should never happen?
				}
			}
		}

		public bool? IsOptionOnly
		{
			// Masks bits 2–3 after shifting them down.
			get { return FlagToBool((_flags >> 2) & 3); }
			set { _flags = BoolToFlag(value, _flags, 2); }
		}

		public bool? HasOptionChain
		{
			get { return FlagToBool((_flags >> 4) & 3); }
			set { _flags = BoolToFlag(value, _flags, 4); }
		}

		public bool IsUserPermissioned
		{
			get { return (_flags & (1 << 6)) == (1 << 6); }
			set
			{
				// 64 is bit 6, and -65 equals ~64, so clearing affects only that bit.
				_flags = value
					? _flags | 64
					: _flags & -65;
			}
		}

		/// <summary>
		/// Produces "Symbol [Description on ExchangeCode, session: TradeSessionName]".
		/// </summary>
		public override string ToString()
		{
			// Good for debugging, logging
			return
				Symbol.Append(" [")
					.Append(Description)
					.Append(" on ")
					.Append(ExchangeCode)
					.Append(", session: ")
					.Append(TradeSessionName)
					.Append(']');
		}

		private static bool? FlagToBool(int flag)
		{
			// 1 reads as true. Both 2 and the unused pattern 3 read as false.
			if (flag == 0) // i.e. not specified
			{
				return null;
			}
			return flag == 1;
		}

		private static int BoolToFlag(bool? value, int flags, int shift)
		{
			// Example: with flags 7 and false at shift 2, clearing gives 7 & ~12 = 3, then OR with
			// 8 gives 11.
			flags &= ~(3 << shift); // clear the pair of bits for this value
			if (value == true)
			{
				return flags | (1 << shift); // 01
			}
			else if (value == false)
			{
				return flags | (2 << shift); // 10
			}
			return flags; // 00
		}
	}

	internal class RootSymbolTreeLeafImpl : RootSymbolInfoData, RootSymbolTreeLeaf
	{
		public RootSymbolTreeLeafImpl()
		{}

		public RootSymbolTreeLeafImpl(RootSymbolInfo info) : base(info)
		{}

		/// <summary>
		/// Subscriptions are discarded and no notification is ever raised, consistent with
		/// IsEditable being false.
		/// </summary>
		public event PropertyChangedEventHandler PropertyChanged
		{
			add { }
			remove { }
		}

		public bool IsEditable
		{
			get { return false; }
		}

		public ReadOnlyArray<SymbolTreeNodeAttribute> NodeAttributes
		{
			get { return NodeAttributeProviders.CurvesTree.CurveRootAttributes; }
		}

		/// <summary>
		/// Any read throws.
		/// </summary>
		public Suid? ParentId
		{
			// Not required. Nested QueryApi manages the tree
			get { throw new NotImplementedException(); }
		}

		// Need for Find and Duplicate checks on ObservableCollectionPlus
		public override bool Equals(object obj)
		{
			// Accepts any RootSymbolTreeLeaf, not only this class, and compares through the shared
			// comparer.
			var that = obj as RootSymbolTreeLeaf;
			return that != null && RootSymbolInfoComparer.Compare(this, that) == 0;
		}

		// Need for sorting ObservableCollectionPlus
		public int CompareTo(object obj)
		{
			var that = obj as RootSymbolTreeLeaf;
			// A null or non-leaf argument returns -1.
			return (that != null) ? RootSymbolInfoComparer.Compare(this, that) : -1;
		}

		public override int GetHashCode()
		{
			// Hashes only these three fields, so setting any of them changes the hash of an item
			// already in a hashed collection.
			return HashCodeUtils.Combine(Symbol, ExchangeCode, TradeSession);
		}
	} // RootSymbolTreeLeafImpl
}
