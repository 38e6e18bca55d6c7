using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using QuadeRex;
using QuadeRex.Collections;

namespace Ellevo.Data.TorriRix
{
    // Can be used as temp/default implementation of the interface
    public class Leaf : ChainSymbolInfoData, MarketSymbolLeaf, IEquatable<Leaf>
    {
        /// <summary>
        ///     Temp constructor
        /// </summary>
        public Leaf(bool isUserPermissioned, string parentId = null, string copyright = null)
            : this(isUserPermissioned, NodeAttributeProviders.SymbolAttributes,
                parentId, isEditable: false, isTableSupported: false, copyright)
        {
        }

        public Leaf
        (
            bool isUserPermissioned,
            ReadOnlyArray<SymbolTreeNodeAttribute> nodeAttribute,
            string parentId,
            bool isEditable,
            bool isTableSupported,
            string copyright
        )
        {
            IsUserPermissioned = isUserPermissioned;
            NodeAttributes = nodeAttribute;
            // The parent id arrives as text and is turned into a Suid here, so callers always pass
            // the string form.
            ParentId = Suid.FromString(parentId);
            IsEditable = isEditable;
            TableSupported = isTableSupported;
            Copyright = copyright;
        }

        /// <summary>
        ///     IUserPermission. Indicates whether user has entitlement to view data of given symbol
        /// </summary>
        public bool IsUserPermissioned { get; }

        /// <summary>
        ///     EDITABLE - symbols,  Read and Write access can be provided,
        /// </summary>
        public bool IsEditable { get; }

        public Suid? ParentId { get; }

        public string Copyright { get; private set; }

        /// <summary>
        /// The add and remove accessors are empty, so handlers attached through
        /// INotifyPropertyChanged are dropped and never called.
        /// </summary>
        event PropertyChangedEventHandler INotifyPropertyChanged.PropertyChanged
        {
            add { }
            remove { }
        }

        public override bool Equals(object obj) => obj is Leaf leaf && Equals(leaf);

        /// <summary>
        /// If the other object is the same instance, the result is true without further checks.
        /// Otherwise the symbols must match by ordinal string comparison, and the exchange part of
        /// the comparison is handed to WithExchangeCodeHelpers.Equals.
        /// </summary>
        public virtual bool Equals(Leaf other)
            => ReferenceEquals(other, this) ||
               (other != null && string.Equals(Symbol, other.Symbol) && WithExchangeCodeHelpers.Equals(this, other));

        /// <summary>
        /// The hash is built from the symbol, the exchange code and one combined hash of the
        /// alternate exchanges taken as a sequence.
        /// </summary>
        public override int GetHashCode()
            => HashCodeUtils.Combine(Symbol, ExchangeCode, HashCodeUtils.Combine((IEnumerable) AltExchanges));

        public override string ToString()
            => Symbol;
    }
}
