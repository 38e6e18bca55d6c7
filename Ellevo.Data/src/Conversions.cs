/*
 * Holds an immutable set of conversion settings: a currency with its source, a unit with an
 * optional conversion factor, and a display precision. Values are staged on the mutable
 * ConversionsBuilder and copied once by the Conversions constructor. TryGetTargetCurrency and
 * TryGetTargetUnit build target objects only when the text they need is present. Equality,
 * hashing, ordering, the operators and ToString all work over the same five values.
 */
using System;
using System.Collections.Generic;
using System.Text;
using QuadeRex;
using QuadeRex.Text;

namespace Ellevo.Data
{
    /// <summary>
    /// Mutable staging object; the Conversions constructor copies each value, so changing a builder
    /// afterwards leaves instances already built from it unchanged.
    /// </summary>
    public sealed class ConversionsBuilder
    {
        public string Currency { get; set; }
        public string CurrencySource { get; set; }
        public string Unit { get; set; }
        public double? UnitConversionFactor { get; set; }
        public SymbolPrecision Precision { get; set; }
    }

    public sealed class Conversions : IComparable<Conversions>
    {
        /// <summary>
        /// Shared instance whose texts and factor are all null and whose precision is Hundredths;
        /// it equals any other instance built with those values.
        /// </summary>
        public static Conversions Empty { get; } = new Conversions(new ConversionsBuilder()
        {
            Precision = SymbolPrecision.Hundredths
        });
        #region Constructors
        /// <summary>
        /// A null builder fails with NullReferenceException at the first property read.
        /// </summary>
        public Conversions(ConversionsBuilder builder)
        {
            Currency = builder.Currency;
            CurrencySource = builder.CurrencySource;
            Unit = builder.Unit;
            UnitConversionFactor = builder.UnitConversionFactor;
            Precision = builder.Precision;
        }
        #endregion

        #region Properties
        public SymbolPrecision Precision { get; }
        public string Currency { get; }
        public string CurrencySource { get; }
        public string Unit { get; }
        public double? UnitConversionFactor { get; }

        #endregion

        #region Methods
        /// <summary>
        /// Succeeds only when Currency and CurrencySource both come out of NullIfEmpty as non-null;
        /// otherwise the out value is null and false is returned.
        /// </summary>
        public bool TryGetTargetCurrency(out TargetCurrency targetCurrency)
        {
            var currency = Currency?.NullIfEmpty();
            if (currency != null)
            {
                var currencySource = CurrencySource?.NullIfEmpty();
                if (currencySource != null)
                {
                    targetCurrency = new TargetCurrency(currency, currencySource);
                    return true;
                }
            }

            targetCurrency = null;
            return false;
        }

        /// <summary>
        /// Only Unit is required; the factor is passed on as it is, so a target unit may carry a
        /// null factor.
        /// </summary>
        public bool TryGetTargetUnit(out TargetUnit targetUnit)
        {
            string unit = Unit?.NullIfEmpty();
            if (unit != null)
            {
                double? unitConversionFactor = UnitConversionFactor;
                targetUnit = new TargetUnit(unit,
                                            unitConversionFactor);
                return true;
            }

            targetUnit = null;
            return false;
        }
        #endregion

        #region Equality
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj)) return true;
            if (obj is Conversions that) return EqualsInternal(that);
            return false;
        }

        public bool Equals(Conversions other)
        {
            return ReferenceEquals(this, other) || other is object && EqualsInternal(other);
        }

        /// <summary>
        /// Strings are matched with ordinal == and the factor exactly, while CompareTo passes a
        /// 1e-9 tolerance for the factor, so CompareTo can return 0 for two instances that are not
        /// Equal.
        /// </summary>
        private bool EqualsInternal(Conversions other)
        {
            return CurrencySource == other.CurrencySource &&
                   Currency == other.Currency &&
                   Unit == other.Unit &&
                   UnitConversionFactor == other.UnitConversionFactor &&
                   Precision == other.Precision;
        }

        /// <summary>
        /// Hashes the same five values that EqualsInternal compares, with Unit and factor folded
        /// into one value first, so equal instances hash alike; unchecked lets the arithmetic wrap
        /// instead of throwing.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                return HashCodeUtils.Combine(Currency?.GetHashCode() ?? 0,
                                             CurrencySource?.GetHashCode() ?? 0,
                                             Precision.GetHashCode(),
                                             HashCodeUtils.Combine(Unit?.GetHashCode() ?? 0,
                                                                   UnitConversionFactor?.GetHashCode() ?? 0));
            }
        }
        #endregion

        #region Comparer
        /// <summary>
        /// Orders by Currency, CurrencySource, Unit, Precision and then factor, stopping at the
        /// first difference. A null other sorts first, and Comparer&lt;string&gt;.Default places
        /// null strings before any text and compares the rest by culture.
        /// </summary>
        public int CompareTo(Conversions other)
        {
            if (other is null) return 1;

            int result = Comparer<string>.Default.Compare(Currency,
                                                          other.Currency);

            if (result != 0) return result;

            result = Comparer<string>.Default.Compare(CurrencySource,
                                                      other.CurrencySource);

            if (result != 0) return result;

            result = Comparer<string>.Default.Compare(Unit,
                                                      other.Unit);

            if (result != 0) return result;

            result = Comparer<SymbolPrecision>.Default.Compare(Precision,
                                                               other.Precision);

            if (result != 0) return result;

            // A missing factor sorts before a present one; two present factors go to
            // EpsilonCompare with a tolerance of 1e-9.
            if (UnitConversionFactor.HasValue)
            {
                return other.UnitConversionFactor.HasValue
                    ? EpsilonCompare.Compare(UnitConversionFactor.Value, other.UnitConversionFactor.Value, 1e-9)
                    : 1;
            }

            // ReSharper disable once ConvertIfStatementToReturnStatement
            if (other.UnitConversionFactor.HasValue)
            {
                return -1;
            }

            return 0;
        }
        #endregion

        /// <summary>
        /// Joins up to three parts with ';': Currency plus ':' and CurrencySource when the source
        /// is non-empty, Unit plus ':' and the factor when one is set, and always Precision. For
        /// Currency "USD", CurrencySource "FX", Unit "oz" and factor 2.5 the parts are USD:FX,
        /// oz:2.5 and the precision; a null Currency or Unit drops its part.
        /// </summary>
        public override string ToString()
        {
            var sbuilder = new StringBuilder();
            if (Currency != null)
            {
                sbuilder.Append(Currency);
                if (!string.IsNullOrEmpty(CurrencySource))
                {
                    sbuilder.Append(':').Append(CurrencySource);
                }
            }

            if (Unit != null)
            {
                sbuilder.AppendIfNonEmpty(';');

                sbuilder.Append(Unit);
                if (UnitConversionFactor.HasValue)
                {
                    sbuilder.Append(':').Append(UnitConversionFactor.Value);
                }
            }

            sbuilder.AppendIfNonEmpty(';').Append(Precision);

            return sbuilder.ToString();
        }

        #region Equals/Compare Operators
        /// <summary>
        /// Two nulls are equal; otherwise the left side's Equals decides, which gives false for a
        /// null right side.
        /// </summary>
        public static bool operator ==(Conversions left, Conversions right)
        {
            return left?.Equals(right) ?? right is null;
        }

        public static bool operator !=(Conversions left, Conversions right)
        {
            return !(left == right);
        }

        /// <summary>
        /// The ordering operators treat null as smaller than any instance, in line with CompareTo
        /// returning 1 for a null other; two nulls satisfy &lt;= and &gt;= but not &lt; or &gt;.
        /// </summary>
        public static bool operator <(Conversions left, Conversions right)
        {
            return left is object ? left.CompareTo(right) < 0 : right is object;
        }

        public static bool operator <=(Conversions left, Conversions right)
        {
            return left is null || left.CompareTo(right) <= 0;
        }

        public static bool operator >(Conversions left, Conversions right)
        {
            return left is object && left.CompareTo(right) > 0;
        }

        public static bool operator >=(Conversions left, Conversions right)
        {
            return left is object ? left.CompareTo(right) >= 0 : right is null;
        }
        #endregion
    }
}
