/*
 * Describes quote fields and classifies quote rows. A property attribute tags a field with its
 * family, and BindableQuoteFieldInfo is a value-equal record of a field's name, data type and
 * family. Extension methods on BindableQuoteProxy test what kind of symbol entity a row holds and
 * read its QuoteChainItemInfo; each returns false or null for a null row. QuoteChainItemInfo pins
 * a row to a chain by id and a non-negative position, and it round-trips through a
 * semicolon-separated text form via Serialize and Parse.
 */
using System;
using System.Windows;
using QuadeRex;
using Ellevo.Data;

namespace Ellevo.Windows.Controls.Data
{
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class BindableQuoteFieldFamilyAttribute : Attribute
    {
        public readonly BindableQuoteFieldFamily FieldFamily;
        public BindableQuoteFieldFamilyAttribute(BindableQuoteFieldFamily fieldFamily)
        {
            FieldFamily = fieldFamily;
        }
    }

    /// <summary>
    /// Equality covers all three fields and GetHashCode combines the same three, so equal infos
    /// hash alike when used as dictionary keys.
    /// </summary>
    public struct BindableQuoteFieldInfo :
        IEquatable<BindableQuoteFieldInfo>
    {
        public readonly string Name;
        public readonly FieldDataType DataType;
        public readonly BindableQuoteFieldFamily Family;

        public BindableQuoteFieldInfo(string name, FieldDataType dataType, BindableQuoteFieldFamily family)
        {
            Name = name;
            DataType = dataType;
            Family = family;
        }
        public bool Equals(BindableQuoteFieldInfo other)
        {
            // string.Equals is ordinal, so names that differ only in case count as different
            // fields.
            return
                string.Equals(Name, other.Name)
             && DataType == other.DataType
             && Family == other.Family;
        }
        public override bool Equals(object obj)
        {
            // Null and boxed values of other types are never equal.
            if (!(obj is BindableQuoteFieldInfo)) return false;
            return Equals((BindableQuoteFieldInfo)obj);
        }
        public override int GetHashCode()
        {
            return HashCodeUtils.Combine(Name, DataType, Family);
        }

        public static bool operator ==(BindableQuoteFieldInfo left, BindableQuoteFieldInfo right)
        {
            return left.Equals(right);
        }
        public static bool operator !=(BindableQuoteFieldInfo left, BindableQuoteFieldInfo right)
        {
            return !left.Equals(right);
        }
    }

    public static class BindableQuoteExtensions
    {
        public static bool IsGroup(this BindableQuote? quote)
        {
            return quote is object && quote.InputSymbol is GroupEntity;
        }
        public static bool IsGroup(this BindableQuoteProxy? quote)
        {
            return quote is object && quote.InputSymbol is GroupEntity;
        }
        public static bool IsFormula(this BindableQuoteProxy? quote)
        {
            return quote is object && quote.InputSymbol is FormulaEntity;
        }
        public static bool IsSymbol(this BindableQuoteProxy? quote)
        {
            return quote is object && quote.InputSymbol is SingleSymbolEntity;
        }
        public static bool IsEmpty(this BindableQuoteProxy? quote)
        {
            return quote is null || quote.InputSymbol is null;
        }
        public static bool IsChainUnderlier(this BindableQuoteProxy? quote)
        {
            return quote is object && quote.InputSymbol is ChainUnderlierEntity;
        }
        public static bool IsSubscribable(this BindableQuoteProxy? quote)
        {
            return quote is object && quote.InputSymbol is Subscribable;
        }
        public static bool IsGroupingBoundaryItem(this BindableQuoteProxy? quote)
        {
            return quote is object && IsGroupingBoundaryEntity(quote.InputSymbol);
        }
        /// <summary>
        /// True for group and chain-underlier entities; null fails both type tests and gives false.
        /// </summary>
        public static bool IsGroupingBoundaryEntity(this SymbolEntity? entity)
        {
            return entity is GroupEntity || entity is ChainUnderlierEntity;
        }
        public static SymbolEntity? AsEntitySafe(this BindableQuoteProxy? quote)
        {
            return quote?.InputSymbol;
        }

        public static bool HasStableSymbolChainInfo(this BindableQuoteProxy? quote)
        {
            // Only a chain underlier whose ChainSymbols is already set counts, and a chain
            // underlier still without it returns false.
            return quote is object && IsChainUnderlier(quote) && quote.ChainSymbols is object;
        }
        public static Guid? TryGetChainId(this BindableQuoteProxy? quote)
        {
            if (quote is object)
            {
                QuoteChainItemInfo? info = quote.ChainItemInfo;
                if (info != null)
                    return info.ChainId;
            }
            // The default of Guid? is null, so a row without chain info gives no id.
            return default;
        }
        public static bool BelongsToChain(this BindableQuoteProxy? quote, Guid chainId)
        {
            if (quote is object)
            {
                QuoteChainItemInfo? info = quote.ChainItemInfo;
                if (info != null)
                    return chainId.Equals(info.ChainId);
            }
            return false;
        }
        public static int? TryGetChainIndex(this BindableQuoteProxy? quote, Guid chainId)
        {
            if (quote is object)
            {
                QuoteChainItemInfo? info = quote.ChainItemInfo;
                // The index comes back only when the row is in the requested chain. A row from
                // another chain gives null, just like a row with no chain info.
                if (info != null && chainId.Equals(info.ChainId))
                    return info.Index;
            }
            return default;
        }
    }

    /// <summary>
    /// Cannot change after construction, because both fields are readonly and are set only in the
    /// constructor.
    /// </summary>
    [Serializable]
    public class QuoteChainItemInfo :
        Parameter, IEquatable<QuoteChainItemInfo>
    {
        private readonly Guid _chainId;
        private readonly int _index;

        public QuoteChainItemInfo(Guid chainId, int index)
        {
            // A negative index is rejected here, so every instance holds a position of zero or
            // more.
            if (index < 0)
                throw new ArgumentOutOfRangeException(nameof(index), $"Index for a symbol chain member must be non-negative.");
            _chainId = chainId;
            _index = index;
        }

        public Guid ChainId
        {
            get { return _chainId; }
        }

        public int Index
        {
            get { return _index; }
        }

        public override bool Equals(object obj)
        {
            // obj as QuoteChainItemInfo gives null for other types, and the static Equals treats
            // that null as unequal to this non-null instance.
            return Equals(this, obj as QuoteChainItemInfo);
        }

        public bool Equals(QuoteChainItemInfo? other)
        {
            return Equals(this, other);
        }

        /// <summary>
        /// Value equality on chain id and index. Two nulls are equal, and one null against a
        /// non-null is not.
        /// </summary>
        public static bool Equals(QuoteChainItemInfo? x, QuoteChainItemInfo? y)
        {
            if (x is null)
                return y is null;

            if (y is null)
                return false;

            return x._chainId == y._chainId && x._index == y._index;
        }

        public override int GetHashCode()
        {
            // Hashes the same two fields that Equals compares, so equal items hash alike.
            return HashCodeUtils.Combine(_chainId.GetHashCode(), _index);
        }

        public override string ToString()
        {
            // Uses the current culture for display, while Serialize uses the invariant culture for
            // stored text.
            return MakeStringRepresentation(System.Globalization.CultureInfo.CurrentCulture).ToString();
        }
        void Parameter.RenderToString(System.Text.StringBuilder sb)
        {
        }

        public string Serialize()
        {
            return MakeStringRepresentation(System.Globalization.CultureInfo.InvariantCulture).ToString();
        }

        /// <summary>
        /// Writes the id in "D" form (hyphenated hex digits), then ';' and the index, each through
        /// CsvHelpers with ';' as the separator. For example, index 3 yields the id text followed
        /// by ";3".
        /// </summary>
        private System.Text.StringBuilder MakeStringRepresentation(IFormatProvider formatProvider, System.Text.StringBuilder? stringBuilder = null)
        {
            System.Text.StringBuilder sb = stringBuilder ?? new System.Text.StringBuilder(128);

            CsvHelpers.AppendCsvFieldValue(_chainId.ToString("D"), sb, ';');
            sb.Append(';');
            CsvHelpers.AppendCsvFieldValue(_index.ToString(formatProvider), sb, ';');

            return sb;
        }

        public static Parameter? Parse(string? text, IFormatProvider formatProvider)
        {
            if (string.IsNullOrEmpty(text))
                return null;
            // Reads the first two ';'-separated fields and ignores any extra ones. Text whose
            // first field is not a "D" form Guid, or whose second is not a non-negative integer,
            // yields null instead of throwing, because the index check runs before the constructor
            // could throw.
            string[] fieldValues = text.Split(';');
            if (fieldValues.Length >= 2 && Guid.TryParseExact(fieldValues[0], "D", out Guid chainId) && int.TryParse(fieldValues[1], out int index) && index >= 0)
                return new QuoteChainItemInfo(chainId, index);
            return null;
        }

        /// <summary>
        /// The operators go through the static Equals, so comparing null with null is true and
        /// dereferences nothing.
        /// </summary>
        public static bool operator ==(QuoteChainItemInfo? x, QuoteChainItemInfo? y)
        {
            return Equals(x, y);
        }

        public static bool operator !=(QuoteChainItemInfo? x, QuoteChainItemInfo? y)
        {
            return !Equals(x, y);
        }
    }
}
