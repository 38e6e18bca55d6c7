/*
 * Represents one user-defined formula as a tree leaf. Symbol, namespace and description raise
 * PropertyChanged when set through their public properties; the Direct properties, CopyFrom and
 * UpdateFrom assign silently, and UpdateFrom then raises one all-properties notification.
 * Free-form attributes live in a sorted string dictionary that may be null. NodeAttributes
 * switches between curve-root and symbol attributes depending on FormulaUtilities.IsCurve.
 * Equality compares content fields, the hash uses symbol, namespace and ParentId, and ordering
 * sorts by visibility, then symbol, then namespace.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using QuadeRex;
using QuadeRex.Collections;
using QuadeRex.Text;

namespace Ellevo.Data.TorriRix
{
    public class UserDefinedFormulaLeaf : UserDefinedFormulaSymbolTreeLeaf, SymbolTreeLeaf, UserPermissioning, UserDefinedFormulaInfo, UserDefinedFormulaOverloadInfo, IEquatable<UserDefinedFormulaLeaf>, IComparable<UserDefinedFormulaLeaf>
    {
        private SortedDictionary<string, string> _attributes;
        public QuadeRex.Collections.ReadOnlyArray<SymbolTreeNodeAttribute> NodeAttributes { get; private set; } = NodeAttributeProviders.MarketScript.SymbolAttributes;

        public UserDefinedFormulaLeaf()
        {
        }

        /// <summary>
        /// Namespace and Description are assigned through their public setters, which raise
        /// PropertyChanged only on a change. NodeAttributes is taken from the argument rather than
        /// recomputed. This is the only constructor that gives TableSupported a value.
        /// </summary>
        public UserDefinedFormulaLeaf(
            string nameSpace,
            string definition,
            int? syntax,
            int? visibility,
            bool tableSupported,
            string description,
            string folderPath,
            Suid? parentId,
            Suid? originalParentId,
            Suid? id,
            QuadeRex.Collections.ReadOnlyArray<SymbolTreeNodeAttribute> nodeAttributes)
        {
            this.Namespace = nameSpace;
            this.Definition = definition;
            this.SyntaxVersion = syntax;
            this.VisibilityInternal = visibility;
            this.TableSupported = tableSupported;
            this.Description = description;
            this.FolderPath = folderPath;
            this.ParentId = parentId;
            this.NodeAttributes = nodeAttributes;
            this.OriginalParentId = originalParentId;
            this.Id = id;
        }

        public UserDefinedFormulaLeaf(IEnumerable<KeyValuePair<string, string>> attributes)
        {
            _attributes = GetAttributesDictionaryFrom(attributes);
            UpdateNodeAttributes();
        }

        public UserDefinedFormulaLeaf(IEnumerable<KeyValuePair<string, string>> attributes, Suid? id)
        {
            this.Id = id;
            _attributes = GetAttributesDictionaryFrom(attributes);
            UpdateNodeAttributes();
        }

        public UserDefinedFormulaLeaf(UserDefinedFormulaInfo info)
        {
            CopyFrom(info);
        }

        public UserDefinedFormulaLeaf(UserDefinedFormulaInfo info, Suid? parentId)
            : this(info)
        {
            ParentId = parentId;
        }

        /// <summary>
        /// A null Visibility counts as editable; only Builtin is not.
        /// </summary>
        public bool IsEditable => Visibility != UserDefinedFormulaVisibility.Builtin;
        public bool IsUserPermissioned => true;

        /// <summary>
        /// string.Equals here is ordinal and case-sensitive: a change in letter case alone raises
        /// PropertyChanged, while setting the same value raises nothing.
        /// </summary>
        public string Symbol
        {
            get => SymbolDirect;
            set
            {
                if (!string.Equals(value, SymbolDirect))
                {
                    SymbolDirect = value;
                    OnPropertyChanged(new(nameof(Symbol)));
                }
            }
        }

        /// <summary>
        /// Assigning SymbolDirect skips the notification; CopyFrom relies on this and leaves
        /// notifying to UpdateFrom.
        /// </summary>
        internal string SymbolDirect { get; set; }

        public string Namespace
        {
            get => NamespaceDirect;
            set
            {
                if (!string.Equals(value, NamespaceDirect))
                {
                    NamespaceDirect = value;
                    OnPropertyChanged(new(nameof(Namespace)));
                }
            }
        }

        internal string NamespaceDirect { get; set; }

        public string Description
        {
            get => DescriptionDirect;
            set
            {
                if (!string.Equals(value, DescriptionDirect))
                {
                    DescriptionDirect = value;
                    OnPropertyChanged(new(nameof(Description)));
                }
            }
        }

        internal string DescriptionDirect { get; set; }

        public Suid? Id { get; private set; }
        public Suid? ParentId { get; set; }
        public Suid? OriginalParentId { get; set; }
        public string Definition { get; set; }
        public int? SyntaxVersion { get; set; }
        public string FolderPath { get; set; }
        public UserDefinedFormulaVisibility? Visibility { get; set; }
        public bool? IsOverloaded { get; set; }
        public bool TableSupported { get; }
        public bool CurveBuilderViable { get; }

        public IEnumerable<KeyValuePair<string, string>> Attributes
        {
            get => (IEnumerable<KeyValuePair<string, string>>)_attributes ?? EmptyEnumerable<KeyValuePair<string, string>>.Instance;
        }

        /// <summary>
        /// Converts Visibility to and from int through MarketScriptQueries. The getter is private
        /// and serves CompareTo.
        /// </summary>
        internal int? VisibilityInternal
        {
            private get => MarketScriptQueries.VisibilityToInt(Visibility);
            set => Visibility = MarketScriptQueries.VisibilityFromInt(value);
        }

        /// <summary>
        /// Symbol, namespace and the ids are written only here, without notifications; the
        /// remaining fields and the single notification come from UpdateFrom. Id has a private
        /// setter, so apart from the constructors this is the only way to change it.
        /// </summary>
        public void CopyFrom(UserDefinedFormulaInfo info)
        {
            if (info == null)
            {
                throw new ArgumentNullException(nameof(info));
            }
            SymbolDirect = info.Symbol;
            NamespaceDirect = info.Namespace;
            ParentId = info.ParentId;
            OriginalParentId = info.OriginalParentId;
            Id = info.Id;

            UpdateFrom(info);
        }

        /// <summary>
        /// Symbol, namespace and ids are left untouched. IsOverloaded keeps its current value when
        /// info is not an overload info or reports null. Attributes are replaced as a whole.
        /// NodeAttributes is recomputed after the other fields so that IsCurve sees the new state.
        /// </summary>
        public void UpdateFrom(UserDefinedFormulaInfo info)
        {
            if (info == null)
            {
                throw new ArgumentNullException(nameof(info));
            }

            DescriptionDirect = info.Description;
            Definition = info.Definition;
            SyntaxVersion = info.SyntaxVersion;
            FolderPath = info.FolderPath;
            Visibility = info.Visibility;
            IsOverloaded = (info as UserDefinedFormulaOverloadInfo)?.IsOverloaded ?? IsOverloaded;

            _attributes = GetAttributesDictionaryFrom(info?.Attributes);
            UpdateNodeAttributes();

            OnPropertyChanged(NotifyPropertyChangedHelpers.AllPropertiesChangedArgs);
        }

        private void UpdateNodeAttributes()
        {
            NodeAttributes = FormulaUtilities.IsCurve(this)
                ? NodeAttributeProviders.MarketScript.CurveRootAttributes
                : NodeAttributeProviders.MarketScript.SymbolAttributes;
        }

        public override bool Equals(object obj)
        {
            return Equals(this, obj as UserDefinedFormulaLeaf);
        }

        public bool Equals(UserDefinedFormulaLeaf other)
        {
            return Equals(this, other);
        }

        /// <summary>
        /// A null other sorts before this leaf. Nullable.Compare puts a null visibility before any
        /// number; ties fall to symbol order, then to case-sensitive ordinal namespace order. A
        /// result of 0 does not imply Equals, which also checks description, parent, definition and
        /// more.
        /// </summary>
        public int CompareTo(UserDefinedFormulaLeaf other)
        {
            if (other == null)
            {
                return 1;
            }
            if (this == other)
            {
                return 0;
            }

            int cmp = Nullable.Compare(VisibilityInternal, other.VisibilityInternal);       // Visibility first

            if (cmp == 0)
            {
                cmp = NaturalStringComparer.Compare(Symbol, other.Symbol);                  // then symbol by name
            }

            if (cmp == 0)
            {
                cmp = string.CompareOrdinal(NamespaceDirect, other.NamespaceDirect);        // then namespace
            }
            return cmp;

            // ParentId is not checked, because it's hard to define order there
        }

        /// <summary>
        /// Uses only fields that Equals also compares, so equal leaves get equal hashes.
        /// </summary>
        public override int GetHashCode()
        {
            return HashCodeUtils.Combine(
                SymbolDirect?.GetHashCode() ?? 0,
                NamespaceDirect?.ToUpperInvariant().GetHashCode() ?? 0,     // Namespace is compared case insensitively
                ParentId?.GetHashCode() ?? 0);

            // Description is not checked, because it's hard to define equality
        }

        /// <summary>
        /// With no namespace, the raw symbol is shown. Otherwise the result is the namespace in
        /// "=[...]" followed by the symbol after StripPrefix, so namespace Ns gives "=[Ns]" plus
        /// the stripped symbol. A null symbol, or a null stripped result, prints as
        /// "&lt;empty&gt;".
        /// </summary>
        public override string ToString()
        {
            return NamespaceDirect == null
                ? SymbolDirect ?? "<empty>"
                : "=[" + NamespaceDirect + "]" + (FormulaUtilities.StripPrefix(SymbolDirect) ?? "<empty>");
        }

        /// <summary>
        /// Id, OriginalParentId, IsOverloaded, TableSupported and NodeAttributes are not compared.
        /// Attributes are compared as sequences of key-sorted pairs through SequenceEqualEx.
        /// </summary>
        public static bool Equals(UserDefinedFormulaLeaf x, UserDefinedFormulaLeaf y)
        {
            if (ReferenceEquals(x, y))
            {
                return true;
            }

            if (x == null || y == null)
            {
                return false;
            }

            return x.SymbolDirect == y.SymbolDirect
                && string.Equals(x.NamespaceDirect, y.NamespaceDirect, StringComparison.OrdinalIgnoreCase)
                && x.DescriptionDirect == y.DescriptionDirect
                && Nullable.Equals(x.ParentId, y.ParentId)
                // Ignore OriginalParentId
                && x.Definition == y.Definition
                && x.Visibility == y.Visibility
                && x.SyntaxVersion == y.SyntaxVersion
                && x.FolderPath == y.FolderPath
                && x._attributes.SequenceEqualEx(y._attributes);
        }

        // PropertyChanged implementation.
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged(System.ComponentModel.PropertyChangedEventArgs args)
        {
            PropertyChanged?.Invoke(this, args);
        }

        /// <summary>
        /// A null attribute name throws, even when the leaf has no attributes.
        /// </summary>
        public bool TryGetAttributeValue(string attribute, out string value)
        {
            if (attribute == null)
            {
                throw new ArgumentNullException(nameof(attribute));
            }

            if (_attributes == null)
            {
                value = null;
                return false;
            }

            return _attributes.TryGetValue(attribute, out value);
        }

        /// <summary>
        /// Set-only: a null value removes the attribute, and any other value adds or replaces it,
        /// creating the dictionary on first use. Neither path raises PropertyChanged or recomputes
        /// NodeAttributes.
        /// </summary>
        public string this[string attribute]
        {
            set
            {
                if (attribute == null)
                {
                    throw new ArgumentNullException(nameof(attribute));
                }

                if (value == null)
                {
                    _attributes?.Remove(attribute);
                    return;
                }

                (_attributes ?? (_attributes = new()))[attribute] = value;
            }
        }

        /// <summary>
        /// Returns false both when there is no dictionary and when the name is absent.
        /// </summary>
        public bool RemoveAttribute(string attribute)
        {
            if (attribute == null)
            {
                throw new ArgumentNullException(nameof(attribute));
            }

            return _attributes?.Remove(attribute) ?? false;
        }

        /// <summary>
        /// Null input gives null. Otherwise the pairs become a sorted dictionary passed through
        /// NullIfEmpty. Attributes and the lookup methods treat a null dictionary as having no
        /// attributes.
        /// </summary>
        private static SortedDictionary<string, string> GetAttributesDictionaryFrom(IEnumerable<KeyValuePair<string, string>> attributes)
        {
            return attributes?
                .ToSortedDictionary().NullIfEmpty();
        }
    }
}
