/*
 * An immutable key describing a symbol request: the symbol string plus optional lead-lag, ISO,
 * conversion, rollover, settle-for-close and calendar settings. Equality and the hash both cover
 * all seven values, so two requests with the same settings match as dictionary keys.
 * FromSymbolData and ToSymbolData copy the same seven values between this key and a SymbolData.
 */
using System;
using System.Text;
using QuadeRex;
using QuadeRex.Diagnostics;
using QuadeRex.Text;
using Ellevo.Data;

namespace Storm.NewRtd
{
	internal sealed class SymbolRequest : IEquatable<SymbolRequest>
	{
		/// <summary>
		/// The hash is computed once in the constructor, because every property is get-only and set
		/// only there.
		/// </summary>
		private readonly int _hashCode;

		public string Symbol { get; }
		public LeadLagOptions LeadLagOptions { get; }
		public ISOParams IsoParams { get; }
		public Conversions Conversions { get; }
		public RolloverOptions Rollover { get; }
		public bool? SettleForClose { get; }
		public string Calendar { get; }

		public SymbolRequest(string symbol, LeadLagOptions leadLagOptions = null, ISOParams isoParams = null,
			Conversions conversions = null, RolloverOptions rollover = null, bool? settleForClose = null,
			string calendar = null)
		{
			ExceptionHelpers.ThrowIfNull(symbol, nameof(symbol));

			Symbol = symbol;
			LeadLagOptions = leadLagOptions;
			IsoParams = isoParams;
			Conversions = conversions;
			Rollover = rollover;
			SettleForClose = settleForClose;
			// The calendar goes through NullIfEmpty before it is stored, so equality and hashing
			// both use the stored value.
			Calendar = calendar?.NullIfEmpty();

			_hashCode = MakeHashCode();
		}

		public static SymbolRequest FromSymbolData(SymbolData symbolData)
		{
			ExceptionHelpers.ThrowIfNull(symbolData, nameof(symbolData));
			return new SymbolRequest(symbolData.Symbol, symbolData.LeadLag, symbolData.IsoParams, symbolData.Conversions,
				symbolData.Rollover, symbolData.SettleForClose, symbolData.Calendar);
		}

		public override bool Equals(object obj) => ReferenceEquals(this, obj) || (obj is SymbolRequest other && EqualsInternal(other));
		public bool Equals(SymbolRequest other) => ReferenceEquals(this, other) || (other is not null && EqualsInternal(other));

		/// <summary>
		/// The option objects are compared with their types' == operators, which means reference
		/// equality unless those types overload the operator.
		/// </summary>
		private bool EqualsInternal(SymbolRequest other) =>
			string.Equals(this.Symbol, other.Symbol)
			&& this.LeadLagOptions == other.LeadLagOptions
			&& this.IsoParams == other.IsoParams
			&& this.Conversions == other.Conversions
			&& this.Rollover == other.Rollover
			&& this.SettleForClose == other.SettleForClose
			&& this.Calendar == other.Calendar;

		public override int GetHashCode() => _hashCode;

		/// <summary>
		/// The seven values are folded in two steps: the last four are combined first, and that
		/// result is then mixed with the symbol, lead-lag and ISO hashes. Null options contribute
		/// 0, and a null SettleForClose also hashes to 0.
		/// </summary>
		private int MakeHashCode() =>
			HashCodeUtils.Combine(
				Symbol.GetHashCode(),
				LeadLagOptions?.GetHashCode() ?? 0,
				IsoParams?.GetHashCode() ?? 0,
				HashCodeUtils.Combine(
					Conversions?.GetHashCode() ?? 0,
					Rollover?.GetHashCode() ?? 0,
					SettleForClose.GetHashCode(),
					Calendar?.GetHashCode() ?? 0
				));

		public override string ToString()
		{
			StringBuilder sb = new StringBuilder(Symbol);

			if (this.Conversions is not null)
			{
				sb.Append("; Conversions=(").Append(this.Conversions).Append(')');
			}
			if (this.LeadLagOptions is not null)
			{
				sb.Append("; LeadLag=(").Append(this.LeadLagOptions).Append(')');
			}
			if (this.IsoParams is not null)
			{
				sb.Append("; ISO=(").Append(this.IsoParams).Append(')');
			}
			// Rollover is written only when it is present and IsValid returns true. SettleForClose
			// is written only when it is true, so false and null print the same way.
			if (this.Rollover?.IsValid() ?? false)
			{
				sb.Append("; Rollover=(").Append(this.Rollover).Append(')');
			}
			if (this.SettleForClose is true)
			{
				sb.Append("; SettleForClose=true");
			}
			if (!string.IsNullOrEmpty(this.Calendar))
			{
				sb.Append("; Calendar=(").Append(this.Calendar).Append(')');
			}
			return sb.ToString();
		}
		
		/// <summary>
		/// Copies the same seven values that FromSymbolData reads, so a SymbolData can be rebuilt
		/// from this key.
		/// </summary>
		public SymbolData ToSymbolData() => new(new SymbolDataBuilder()
		{
			Symbol = this.Symbol,
			Conversions = this.Conversions,
			LeadLag = this.LeadLagOptions,
			IsoParams = this.IsoParams,
			Rollover = this.Rollover,
			SettleForClose = this.SettleForClose,
			Calendar = this.Calendar
		});

		/// <summary>
		/// A null left operand is equal only to a null right operand. Otherwise the check goes to
		/// Equals, which returns early when both sides are the same reference.
		/// </summary>
		public static bool operator ==(SymbolRequest left, SymbolRequest right) => left?.Equals(right) ?? right is null;
		public static bool operator !=(SymbolRequest left, SymbolRequest right) => !(left == right);
	}
}
