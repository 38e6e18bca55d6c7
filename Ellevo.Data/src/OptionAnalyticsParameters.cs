/*
 * Holds the inputs for option analytics on one option or on a whole chain: model code, underlier
 * and contract price selections, interest rate, volatility and year day count. The single-option
 * class also carries the underlier and option symbol. Several of its setters are reachable only
 * through IOptionAnalyticsParameters, so code holding the concrete type can change only
 * OptionSymbol, Volatility and YearDayCount directly. Both classes compare by value, with strings
 * compared ordinally and case-sensitively, and hash the same fields they compare.
 */
namespace Ellevo.Data
{
	public sealed class OptionAnalyticsParameters : IOptionAnalyticsParameters
	{
		public OptionAnalyticsParameters()
		{
		}

		/// <summary>
		/// The underlier comes first and the option symbol second; yearDays is stored as
		/// YearDayCount.
		/// </summary>
		public OptionAnalyticsParameters(string underlier, string optionSymbol, string optionModel,
			PriceSelection? underlierPriceSelection = null, PriceSelection? contractPriceSelection = null,
			double? interestRate = null, double? volatility = null, int? yearDays = null)
		{
			OptionSymbol = optionSymbol;
			Underlier = underlier;
			OptionModel = optionModel;
			UnderlierPriceSelection = underlierPriceSelection;
			ContractPriceSelection = contractPriceSelection;
			InterestRate = interestRate;
			Volatility = volatility;
			YearDayCount = yearDays;
		}

		public string OptionSymbol { get; set; }

		/// <summary>
		/// Same as the constructor above but leaves OptionSymbol null, and that null still takes
		/// part in Equals and in the hash.
		/// </summary>
		public OptionAnalyticsParameters(string underlier, string optionModel,
			PriceSelection? underlierPriceSelection = null, PriceSelection? contractPriceSelection = null,
			double? interestRate = null, double? volatility = null, int? yearDays = null)
		{
			Underlier = underlier;
			OptionModel = optionModel;
			UnderlierPriceSelection = underlierPriceSelection;
			ContractPriceSelection = contractPriceSelection;
			InterestRate = interestRate;
			Volatility = volatility;
			YearDayCount = yearDays;
		}

		public string Underlier { get; private set; }

		public string OptionModel { get; private set; }

		/// <summary>
		/// Explicit implementation, so the interface can set the model even though the public
		/// property's setter is private.
		/// </summary>
		string IOptionAnalyticsParameters.OptionModel
		{
			get { return OptionModel; }
			set { OptionModel = value; }
		}

		public PriceSelection? UnderlierPriceSelection { get; private set; }

		PriceSelection? IOptionAnalyticsParameters.UnderlierPriceSelection
		{
			get { return UnderlierPriceSelection; }
			set { UnderlierPriceSelection = value; }
		}

		public PriceSelection? ContractPriceSelection { get; private set; }

		PriceSelection? IOptionAnalyticsParameters.ContractPriceSelection
		{
			get { return ContractPriceSelection; }
			set { ContractPriceSelection = value; }
		}

		public double? InterestRate { get; private set; }

		double? IOptionAnalyticsParameters.InterestRate
		{
			get { return InterestRate; }
			set { InterestRate = value; }
		}

		public double? Volatility { get; set; }

		public int? YearDayCount { get; set; }

		public override bool Equals(object obj)
		{
			var other = obj as OptionAnalyticsParameters;
			return other != null && Equals(other);
		}

		/// <summary>
		/// Nullable fields compare with lifted ==, so two nulls are equal and null never equals a
		/// value. Doubles use exact equality, so 0.1 + 0.2 and 0.3 differ.
		/// </summary>
		public bool Equals(OptionAnalyticsParameters other)
		{
			return other != null
				&& OptionSymbol == other.OptionSymbol
				&& Underlier == other.Underlier
				&& InterestRate == other.InterestRate
				&& OptionModel == other.OptionModel
				&& UnderlierPriceSelection == other.UnderlierPriceSelection
				&& ContractPriceSelection == other.ContractPriceSelection
				&& Volatility == other.Volatility
				&& YearDayCount == other.YearDayCount;
		}
		
		/// <summary>
		/// Null parts contribute 0 and XOR merges the rest. Doubles and the day count hash through
		/// their ToString text rather than their own hash codes.
		/// </summary>
		public override int GetHashCode()
		{
			return (OptionSymbol?.GetHashCode() ?? 0)
				^ (Underlier?.GetHashCode() ?? 0)
				^ (ContractPriceSelection.HasValue ? ContractPriceSelection.GetHashCode() : 0)
				^ (OptionModel?.GetHashCode() ?? 0)
				^ (UnderlierPriceSelection.HasValue ? UnderlierPriceSelection.GetHashCode() : 0)
				^ (InterestRate.HasValue ? InterestRate.ToString().GetHashCode() : 0)
				^ (Volatility.HasValue ? Volatility.ToString().GetHashCode() : 0)
				^ (YearDayCount.HasValue ? YearDayCount.ToString().GetHashCode() : 0);
		}

		/// <summary>
		/// Prints every field in a fixed order and shows nulls as empty slots, so a symbol-less
		/// instance with underlier X and model bs prints "(,X,bs,,,,,)".
		/// </summary>
		public override string ToString()
		{
			return $"({OptionSymbol},{Underlier},{OptionModel},{UnderlierPriceSelection},{ContractPriceSelection},"
				+ $"{InterestRate},{Volatility},{YearDayCount})";
		}
	}

	/// <summary>
	/// Chain-level form of OptionAnalyticsParameters with the same fields minus OptionSymbol and
	/// Underlier, and the same equality, hash and text rules.
	/// </summary>
	public sealed class OptionChainAnalyticsParameters
	{
		public OptionChainAnalyticsParameters()
		{
		}
		
		public OptionChainAnalyticsParameters(string optionModel,
			PriceSelection? underlierPriceSelection = null, PriceSelection? contractPriceSelection = null,
			double? interestRate = null, double? volatility = null, int? yearDays = null)
		{
			OptionModel = optionModel;
			UnderlierPriceSelection = underlierPriceSelection;
			ContractPriceSelection = contractPriceSelection;
			InterestRate = interestRate;
			Volatility = volatility;
			YearDayCount = yearDays;
		}

		public string OptionModel { get; private set; }

		public PriceSelection? UnderlierPriceSelection { get; private set; }

		public PriceSelection? ContractPriceSelection { get; private set; }

		public double? InterestRate { get; private set; }
		
		public double? Volatility { get; set; }

		public int? YearDayCount { get; set; }

		public override bool Equals(object obj)
		{
			var other = obj as OptionChainAnalyticsParameters;
			return other != null && Equals(other);
		}

		public bool Equals(OptionChainAnalyticsParameters other)
		{
			return other != null
				&& InterestRate == other.InterestRate
				&& OptionModel == other.OptionModel
				&& UnderlierPriceSelection == other.UnderlierPriceSelection
				&& ContractPriceSelection == other.ContractPriceSelection
				&& Volatility == other.Volatility
				&& YearDayCount == other.YearDayCount;
		}

		public override int GetHashCode()
		{
			return (ContractPriceSelection.HasValue ? ContractPriceSelection.GetHashCode() : 0)
				^ (OptionModel?.GetHashCode() ?? 0)
				^ (UnderlierPriceSelection.HasValue ? UnderlierPriceSelection.GetHashCode() : 0)
				^ (InterestRate.HasValue ? InterestRate.ToString().GetHashCode() : 0)
				^ (Volatility.HasValue ? Volatility.ToString().GetHashCode() : 0)
				^ (YearDayCount.HasValue ? YearDayCount.ToString().GetHashCode() : 0);
		}
		
		/// <summary>
		/// A default instance prints "(,,,,,)".
		/// </summary>
		public override string ToString()
		{
			return $"({OptionModel},{UnderlierPriceSelection},{ContractPriceSelection},{InterestRate},{Volatility},"
				+ $"{YearDayCount})";
		}
	}
}
