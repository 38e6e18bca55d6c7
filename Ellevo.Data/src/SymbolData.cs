/*
 * Holds one immutable request description: a symbol plus its conversion, lead/lag, rollover, ISO,
 * aggregation, curve, session and calendar options, copied once from a SymbolDataBuilder. Equals
 * and GetHashCode cover the options through EqualsNoField and GetHashCodeNoField and then add the
 * field, so callers can also match requests that differ only in field. SerializeIntoString writes
 * a subset of the options as separator-delimited key/value parts, and DeserializeFromString reads
 * them back into a builder, returning null on the first malformed part. ToSymbolEntity turns the
 * symbol into a formula or single-symbol entity carrying the conversion parameters. The nested
 * FieldAggregations map keeps per-field aggregation methods and treats a missing entry as None.
 */
using Ellevo.Connectivity.IpcClient;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Ellevo.Data
{
	using QuadeRex;
	using QuadeRex.Collections;

	using static QuadeRex.HashCodeUtils;

	public sealed partial class SymbolData : IComparable<SymbolData>
	{
		private readonly string _symbol;
		private readonly Conversions _conversions;
		private readonly LeadLagOptions _leadLag;
		private readonly RolloverOptions _rollover;
		private readonly ISOParams _isoParams;
		private readonly int? _daysIntoAccount;
		private readonly int? _weekStartDay;
		private readonly bool _skipWeekendsWhenAggregating;
		private readonly AggregationMethods _aggregationMethods;
		private readonly FieldAggregations _fieldAggregations;
		private readonly double? _optionVolatility;
		private readonly string _underlier;
		private readonly TradingSession? _session;
		private readonly DateTime? _forDate;
		private readonly string _curveDate;
		private readonly string _curveDateTo;
		private readonly string _field;
		private readonly ForwardCurveValueType? _valueType;
		private readonly bool? _settleForClose;
		private readonly bool? _curveBuilderViable;
		/// <summary>
		/// Stored by reference from the builder and left out of equality, hashing, ordering and
		/// serialization.
		/// </summary>
		private readonly List<string> _selectedFields;
		private readonly string _calendar;

		/// <summary>
		/// Uses Hundredths precision, the same starting precision DeserializeFromString uses when a
		/// string has no PR part.
		/// </summary>
		public SymbolData(string symbol) : this(new SymbolDataBuilder { Symbol = symbol, Conversions = new Conversions(new ConversionsBuilder { Precision = SymbolPrecision.Hundredths }) }) { }

		/// <summary>
		/// Copies each builder value once; the only public mutation left afterwards is through
		/// SelectedFields' list and the FieldAggregations map.
		/// </summary>
		public SymbolData(SymbolDataBuilder builder)
		{
			this._symbol = builder.Symbol;
			// A null Conversions becomes Conversions.Empty, so ToString and SerializeIntoString
			// can dereference _conversions without a null check.
			this._conversions = builder.Conversions ?? Conversions.Empty;
			this._leadLag = builder.LeadLag;
			this._rollover = builder.Rollover;
			this._isoParams = builder.IsoParams;
			this._daysIntoAccount = builder.DaysIntoAccount;
			this._weekStartDay = builder.WeekStartDay;
			this._skipWeekendsWhenAggregating = builder.SkipWeekendsWhenAggregating;
			this._aggregationMethods = builder.AggregationMethods;
			// FieldAggregations copies the builder's pairs into its own dictionary, or holds none
			// when the sequence is null or empty.
			this._fieldAggregations = new FieldAggregations(builder.FieldsAggregationMethods);
			this._optionVolatility = builder.OptionVolatility;
			this._underlier = builder.Underlier;
			this._session = builder.TradingSession;
			this._field = builder.Field;
			this._forDate = builder.ForDate;
			this._valueType = builder.ValueType;
			// The same list instance as the builder's, so later changes through either reference
			// show up in both.
			this._selectedFields = builder.SelectedFields;
			this._curveDate = builder.CurveDate;
			this._curveDateTo = builder.CurveDateTo;
			this.CurveVersion = builder.CurveVersion;
			this._settleForClose = builder.SettleForClose;
			this._calendar = builder.Calendar;
			this._curveBuilderViable = builder.CurveBuilderViable;
			this.RescaleAggregation = builder.RescaleAggregation;
			this.RescaleInterpolation = builder.RescaleInterpolation;
		}

		public List<string> SelectedFields => _selectedFields;

		public ForwardCurveValueType? ValueType => _valueType;

		public string Field => _field;

		public DateTime? ForDate => _forDate;

		public TradingSession? Session => _session;

		public string Symbol => _symbol;

		public Conversions Conversions => _conversions;

		public LeadLagOptions LeadLag => _leadLag;

		public RolloverOptions Rollover => _rollover;

		public ISOParams IsoParams => _isoParams;

		public int? DaysIntoAccount => _daysIntoAccount;

		public int? WeekStartDay => _weekStartDay;

		public bool SkipWeekendsWhenAggregating => _skipWeekendsWhenAggregating;

		public AggregationMethods AggregationMethods => _aggregationMethods;

		public double? OptionVolatility => _optionVolatility;

		public string Underlier => _underlier;

		public string CurveDate => _curveDate;

		public string CurveDateTo => _curveDateTo;

		/// <summary>
		/// Set only by the constructor; it has no backing field like the other options.
		/// </summary>
		public CurveVersionLabel CurveVersion { get; }

		public bool? SettleForClose => _settleForClose;

		public string Calendar => _calendar;

		public FieldAggregations FieldsAggregationMethods => _fieldAggregations;

		/// <summary>
		/// Not set from the builder; it can only be given through an object initializer, and it
		/// still takes part in equality and hashing.
		/// </summary>
		public EmptyTenorsFilter? IncludeEmptyTenors { get; init; }

		public RescaleInterpolation? RescaleInterpolation { get; init; }

		public RescaleAggregationType? RescaleAggregation { get; init; }

		/// <summary>
		/// Matches Equals, which is EqualsNoField plus a field comparison, so objects that are
		/// equal hash alike.
		/// </summary>
		public override int GetHashCode() => Combine(this.GetHashCodeNoField(), HashCodeUtils.GetHashCodeSafe(this._field));

		/// <summary>
		/// Hashes exactly the members that EqualsNoField compares, so two objects equal apart from
		/// the field get the same value; selected fields, field aggregations and CurveBuilderViable
		/// are in neither.
		/// </summary>
		public int GetHashCodeNoField() => Combine(HashCodeUtils.GetHashCodeSafe(this._symbol), HashCodeUtils.GetHashCodeSafe(this._conversions), HashCodeUtils.GetHashCodeSafe(this._leadLag), HashCodeUtils.GetHashCodeSafe(this._rollover), HashCodeUtils.GetHashCodeSafe(_isoParams), HashCodeUtils.GetHashCodeSafe(_daysIntoAccount), HashCodeUtils.GetHashCodeSafe(_weekStartDay),
			_skipWeekendsWhenAggregating.GetHashCode(), HashCodeUtils.GetHashCodeSafe(_aggregationMethods), HashCodeUtils.GetHashCodeSafe(_optionVolatility), HashCodeUtils.GetHashCodeSafe(_underlier), HashCodeUtils.GetHashCodeSafe(_session), HashCodeUtils.GetHashCodeSafe(_forDate), HashCodeUtils.GetHashCodeSafe(_valueType),
			HashCodeUtils.GetHashCodeSafe(_curveDate),
			HashCodeUtils.GetHashCodeSafe(_curveDateTo),
			CurveVersion.GetHashCode(),
			HashCodeUtils.GetHashCodeSafe(_settleForClose),
			HashCodeUtils.GetHashCodeSafe(_calendar),
			HashCodeUtils.GetHashCodeSafe(IncludeEmptyTenors),
			HashCodeUtils.GetHashCodeSafe(RescaleInterpolation),
			HashCodeUtils.GetHashCodeSafe(RescaleAggregation)
		);

		/// <summary>
		/// Returns false for null; strings are compared ordinally with ==, and lifted nullable ==
		/// treats two nulls as equal and null against a value as unequal.
		/// </summary>
		public bool EqualsNoField(SymbolData other) =>
			other != null && _symbol == other._symbol && Equals(_conversions, other._conversions) && Equals(_leadLag, other._leadLag) &&
			Equals(_rollover, other._rollover) && Equals(_isoParams, other._isoParams) && _daysIntoAccount == other._daysIntoAccount &&
			_weekStartDay == other._weekStartDay && _skipWeekendsWhenAggregating == other._skipWeekendsWhenAggregating &&
			Equals(_aggregationMethods, other._aggregationMethods) && _optionVolatility == other._optionVolatility && _underlier == other._underlier &&
			_session == other._session && _forDate == other._forDate && _valueType == other._valueType && _curveDate == other._curveDate &&
			_curveDateTo == other._curveDateTo && Equals(CurveVersion, other.CurveVersion) && _settleForClose == other._settleForClose &&
			_calendar == other._calendar && IncludeEmptyTenors == other.IncludeEmptyTenors && RescaleInterpolation == other.RescaleInterpolation &&
			RescaleAggregation == other.RescaleAggregation;

		/// <summary>
		/// Non-SymbolData objects, including null, are never equal; the field is compared last with
		/// ordinal string ==.
		/// </summary>
		public override bool Equals(object obj) => obj is SymbolData data && EqualsNoField(data) && this._field == data.Field;

		/// <summary>
		/// Produces a diagnostic text in which optional members appear only when set, while
		/// SkipWeekendsWhenAggregating and AggregationMethods are always listed; a null
		/// AggregationMethods appends nothing after its label.
		/// </summary>
		public override string ToString()
		{
			var sb = new StringBuilder("SymbolData");
			sb.Append("Symbol=").Append(this._symbol);
			// Safe to call Equals here because the constructor never leaves _conversions null.
			if (!this._conversions.Equals(Conversions.Empty))
			{
				sb.Append(", Conversions=").Append(this._conversions);
			}
			if (this._leadLag != null)
			{
				sb.Append(", LeadLag=").Append(this._leadLag);
			}
			if (this._rollover != null)
			{
				sb.Append(", Rollover=").Append(this._rollover);
			}
			if (_isoParams != null)
			{
				sb.Append(", IsoParams=").Append(_isoParams);
			}
			if (_daysIntoAccount.HasValue)
			{
				sb.Append(", DaysIntoAccount=").Append(_daysIntoAccount);
			}
			if (_weekStartDay.HasValue)
			{
				sb.Append(", WeekStartDay=").Append(_weekStartDay);
			}
			sb.Append(", SkipWeekendsWhenAggregating=").Append(_skipWeekendsWhenAggregating);
			sb.Append(", AggregationMethods=").Append(_aggregationMethods);

			if (_session != null)
			{
				sb.Append(", Session=").Append(_session);
			}

			if (_field != null)
			{
				sb.Append(", Field=").Append(_field);
			}

			if (_forDate != null)
			{
				sb.Append(", ForDate=").Append(_forDate);
			}

			if (_valueType != null)
			{
				sb.Append(", ValueType=").Append(_valueType);
			}
			if (_calendar != null)
			{
				sb.Append(", Calendar=").Append(_calendar);
			}

			if (RescaleAggregation != null)
			{
				sb.Append(", RescaleAggregation=").Append(RescaleAggregation.Value);
			}

			if (RescaleInterpolation != null)
			{
				sb.Append(", RescaleInterpolation=").Append(RescaleInterpolation.Value);
			}
			return sb.ToString();
		}

		/// <summary>
		/// Orders by symbol, conversions, lead/lag, rollover, ISO, days into account, week start,
		/// weekend skipping, session, field, date, value type and aggregation methods, stopping at
		/// the first difference; other members such as underlier or calendar are not compared, so 0
		/// can come back for objects Equals calls different.
		/// </summary>
		public int CompareTo(SymbolData other)
		{
			// A null argument sorts before this instance.
			if (other == null)
			{
				return 1;
			}
			var result = Comparer<string>.Default.Compare(this._symbol, other._symbol);
			if (result != 0)
			{
				return result;
			}

			result = Comparer<Conversions>.Default.Compare(this._conversions, other._conversions);
			if (result != 0)
			{
				return result;
			}
			result = Comparer<LeadLagOptions>.Default.Compare(this._leadLag, other._leadLag);
			if (result != 0)
			{
				return result;
			}

			result = Comparer<RolloverOptions>.Default.Compare(this._rollover, other._rollover);
			if (result != 0)
			{
				return result;
			}

			result = Comparer<ISOParams>.Default.Compare(this._isoParams, other._isoParams);
			if (result != 0)
			{
				return result;
			}

			// Comparer<T>.Default on a nullable places null before any value.
			result = Comparer<int?>.Default.Compare(this._daysIntoAccount, other._daysIntoAccount);
			if (result != 0)
			{
				return result;
			}

			result = Comparer<int?>.Default.Compare(this._weekStartDay, other._weekStartDay);
			if (result != 0)
			{
				return result;
			}

			result = Comparer<bool>.Default.Compare(this._skipWeekendsWhenAggregating, other._skipWeekendsWhenAggregating);
			if (result != 0)
			{
				return result;
			}

			result = Comparer<TradingSession?>.Default.Compare(this._session, other._session);
			if (result != 0)
			{
				return result;
			}

			result = Comparer<string>.Default.Compare(this._field, other._field);
			if (result != 0)
			{
				return result;
			}

			result = Comparer<DateTime?>.Default.Compare(this._forDate, other._forDate);
			if (result != 0)
			{
				return result;
			}

			result = Comparer<ForwardCurveValueType?>.Default.Compare(this._valueType, other._valueType);
			if (result != 0)
			{
				return result;
			}

			return Comparer<AggregationMethods>.Default.Compare(this._aggregationMethods, other._aggregationMethods);
		}

		/// <summary>
		/// Writes the symbol first, then one part per set option, each as separator, key, equality
		/// character, value; for example symbol ABC with unit MWh and factor 2.5, currency USD,
		/// Hundredths precision and two weeks lead/lag gives
		/// "ABC;U:MWh(2.5);C:USD;PR:Hundredths;LLW:2".
		/// </summary>
		public string SerializeIntoString(char separator = ';', char equality = ':')
		{
			var sb = new StringBuilder(this._symbol);
			// The conversion factor is written in parentheses after the unit, which is the shape
			// TryParseUnit splits at '('; AppendFormat and double.TryParse both use the current
			// culture.
			if (!string.IsNullOrEmpty(this._conversions.Unit))
			{
				if (this._conversions.UnitConversionFactor != null)
				{
					sb.AppendFormat("{0}U{1}{2}({3})", separator, equality, this._conversions.Unit, this._conversions.UnitConversionFactor.Value);
				}
				else
				{
					sb.AppendFormat("{0}U{1}{2}", separator, equality, this._conversions.Unit);
				}
			}
			if (!string.IsNullOrEmpty(this._conversions.Currency))
			{
				sb.AppendFormat("{0}C{1}{2}", separator, equality, this._conversions.Currency);
			}

			if (!string.IsNullOrEmpty(this._conversions.CurrencySource))
			{
				sb.AppendFormat("{0}SRC{1}{2}", separator, equality, this._conversions.CurrencySource);
			}
			// Precision is always written, even when it equals the Hundredths starting value the
			// reader assumes.
			sb.AppendFormat("{0}PR{1}{2}", separator, equality, this._conversions.Precision.ToString());
			if (this._leadLag != null)
			{
				// Every type other than QuotedDays and Weeks is written as LLD, which the reader
				// turns back into CalendarDays.
				string type = this._leadLag.Type == LeadLagType.QuotedDays
					? "LLQ"
					: (this._leadLag.Type == LeadLagType.Weeks ? "LLW" : "LLD");
				sb.AppendFormat("{0}{1}{2}{3}", separator, type, equality, this._leadLag.Periods);
			}

			if (this._rollover != null)
			{
				// A day count takes precedence; only without one is the rollover symbol written
				// under RS.
				if (this._rollover.Days.HasValue)
				{
					sb.AppendFormat("{0}RD{1}{2}", separator, equality, this._rollover.Days.Value);
				}
				else
				{
					sb.AppendFormat("{0}RS{1}{2}", separator, equality, this._rollover.RolloverSymbol);
				}
			}
			if (this._isoParams != null)
			{
				var baseString = separator + "ISO" + equality;
				// All, OffPeak and Peak become single letters and Range becomes "From-To"; any
				// other ISOType writes nothing, and the reader hands the value text to
				// ISOParams.Make.
				switch (this._isoParams.IsoType)
				{
					case ISOType.All:
						sb.Append(baseString + 'A');
						break;

					case ISOType.OffPeak:
						sb.Append(baseString + 'O');
						break;

					case ISOType.Peak:
						sb.Append(baseString + 'P');
						break;

					case ISOType.Range:
						sb.AppendFormat("{0}{1}-{2}", baseString, this._isoParams.From, this._isoParams.To);
						break;
				}
			}
			if (_aggregationMethods != null)
			{
				// Only Average for high/low and Last for close are written; the reader rebuilds a
				// missing high/low method as MinMax.
				if (_aggregationMethods.HighLowMethod == HighLowAggregationMethod.Average)
				{
					sb.AppendFormat("{0}HLC{1}{2}", separator, equality, _aggregationMethods.HighLowMethod.ToString());
				}
				if (_aggregationMethods.CloseMethod == CloseAggregationMethod.Last)
				{
					sb.AppendFormat("{0}CAM{1}{2}", separator, equality, _aggregationMethods.CloseMethod.ToString());
				}
			}
			if (_daysIntoAccount.HasValue)
			{
				sb.AppendFormat("{0}DIA{1}{2}", separator, equality, this._daysIntoAccount.Value);
			}
			if (_weekStartDay.HasValue)
			{
				// Written with the invariant culture, while the reader uses int.TryParse with the
				// current culture.
				sb.AppendFormat("{0}WS{1}{2}", separator, equality, this._weekStartDay.Value.ToString(CultureInfo.InvariantCulture));
			}
			// Written only when true; bool.TryParse on the reader side accepts the "True" that
			// ToString produces.
			if (_skipWeekendsWhenAggregating)
			{
				sb.AppendFormat("{0}SW{1}{2}", separator, equality, this._skipWeekendsWhenAggregating.ToString(CultureInfo.InvariantCulture));
			}
			if (this._session != null)
			{
				sb.AppendFormat("{0}SES{1}{2}", separator, equality, this._session.ToString());
			}

			if (this._field != null)
			{
				sb.AppendFormat("{0}FLD{1}{2}", separator, equality, this._field);
			}

			if (this._forDate != null)
			{
				// Written with the current culture's date format, which DateTime.TryParse in the
				// reader also uses.
				sb.AppendFormat("{0}FD{1}{2}", separator, equality, this._forDate.ToString());
			}

			if (this._valueType != null)
			{
				sb.AppendFormat("{0}VT{1}{2}", separator, equality, this._valueType.ToString());
			}
			if (_calendar != null)
			{
				sb.AppendFormat("{0}CAL{1}{2}", separator, equality, _calendar);
			}

			return sb.ToString();
		}

		/// <summary>
		/// Splits on the separator, takes the first part as the symbol and applies every later part
		/// as key:value; a part without ':', an unparsable value or an ISO value that Make rejects
		/// makes the whole result null, unknown keys are ignored, and a later duplicate overwrites
		/// an earlier one, so "LLQ:1;LLW:2" ends with two weeks. For example "ABC;C:USD;DIA:5"
		/// gives symbol ABC, currency USD, Hundredths precision and DaysIntoAccount 5.
		/// </summary>
		public static SymbolData DeserializeFromString(string content, char separator = ';')
		{
			var symbolDataParts = content.Split(separator);

			var builder = new SymbolDataBuilder();
			// Starting at Hundredths means a string without PR matches what the single-string
			// constructor would build.
			var conversionsBuilder = new ConversionsBuilder { Precision = SymbolPrecision.Hundredths };
			AggregationMethods aggregationMethods = null;
			foreach (var paramPair in symbolDataParts.Skip(1))
			{
				// Splitting into at most two pieces keeps a value that itself contains ':', such
				// as a time inside FD, intact.
				var keyValue = paramPair.Split(new[] { ':' }, 2);
				if (keyValue.Length != 2)
				{
					return null;
				}

				var key = keyValue[0];
				var value = keyValue[1];
				int intVal;
				switch (key)
				{
					case "U":
						// Passed by ref so the unit and factor land in the local builder even if
						// ConversionsBuilder is a value type.
						if (!TryParseUnit(value, ref conversionsBuilder))
						{
							return null;
						}
						break;
					case "C":
						conversionsBuilder.Currency = value;
						break;

					case "SRC":
						conversionsBuilder.CurrencySource = value;
						break;

					case "PR":
						// Enum.TryParse is case-sensitive here and also accepts numeric text.
						if (!Enum.TryParse<SymbolPrecision>(value, out var symbolPrecision))
						{
							return null;
						}
						conversionsBuilder.Precision = symbolPrecision;
						break;

					case "LLQ":
						if (!int.TryParse(value, out intVal))
						{
							return null;
						}
						builder.LeadLag = new LeadLagOptions(LeadLagType.QuotedDays, intVal);
						break;

					case "LLW":
						if (!int.TryParse(value, out intVal))
						{
							return null;
						}
						builder.LeadLag = new LeadLagOptions(LeadLagType.Weeks, intVal);
						break;

					case "LLD":
						if (!int.TryParse(value, out intVal))
						{
							return null;
						}
						builder.LeadLag = new LeadLagOptions(LeadLagType.CalendarDays, intVal);
						break;

					case "RD":
						if (!int.TryParse(value, out intVal))
						{
							return null;
						}
						builder.Rollover = new RolloverOptions(intVal);
						break;

					case "RS":
						builder.Rollover = new RolloverOptions(value);
						break;

					case "ISO":
						builder.IsoParams = ISOParams.Make(value);
						if (builder.IsoParams == null)
						{
							return null;
						}
						break;

					case "DIA":
						if (!int.TryParse(value, out intVal))
						{
							return null;
						}
						builder.DaysIntoAccount = intVal;
						break;

					case "WS":
						if (!int.TryParse(value, out intVal))
						{
							return null;
						}
						builder.WeekStartDay = intVal;
						break;

					case "SW":
						if (!bool.TryParse(value, out var skipWeekends))
						{
							return null;
						}
						builder.SkipWeekendsWhenAggregating = skipWeekends;
						break;

					case "HLC":
						if (!Enum.TryParse<HighLowAggregationMethod>(value, out var HighLowMethodValue))
						{
							return null;
						}
						// Created on the first HLC or CAM part with MinMax high/low, so a string
						// with only CAM keeps MinMax while the close method is set.
						if (aggregationMethods == null)
						{
							aggregationMethods = new AggregationMethods { HighLowMethod = HighLowAggregationMethod.MinMax };
						}
						aggregationMethods.HighLowMethod = HighLowMethodValue;
						break;

					case "CAM":
						if (!Enum.TryParse<CloseAggregationMethod>(value, out var CloseMethodValue))
						{
							return null;
						}
						if (aggregationMethods == null)
						{
							aggregationMethods = new AggregationMethods { HighLowMethod = HighLowAggregationMethod.MinMax };
						}
						aggregationMethods.CloseMethod = CloseMethodValue;
						break;

					case "SES":
						if (!Enum.TryParse<TradingSession>(value, out var session))
						{
							return null;
						}
						builder.TradingSession = session;
						break;

					case "FLD":
						builder.Field = value;
						break;

					case "FD":
						if (!DateTime.TryParse(value, out var forDate))
						{
							return null;
						}
						builder.ForDate = forDate;
						break;

					case "VT":
						if (!Enum.TryParse<ForwardCurveValueType>(value, out var forwardCurveValueType))
						{
							return null;
						}
						builder.ValueType = forwardCurveValueType;
						break;

					case "CAL":
						builder.Calendar = value;
						break;
				}
			}
			// Split always returns at least one element, so an empty content string yields an
			// empty symbol rather than an exception.
			builder.Symbol = symbolDataParts[0];
			builder.Conversions = new Conversions(conversionsBuilder);
			// Stays null when the string had neither HLC nor CAM.
			builder.AggregationMethods = aggregationMethods;

			return new SymbolData(builder);
		}

		/// <summary>
		/// Text without '(' is taken whole as the unit; otherwise the part before '(' is the unit
		/// and the text after it, with trailing ')' removed, must parse as a double, so "MWh(2.5)"
		/// gives MWh and 2.5 while "MWh(x)" fails and leaves the builder unchanged.
		/// </summary>
		private static bool TryParseUnit(string unitParam, ref ConversionsBuilder conversions)
		{
			var startIndex = unitParam.IndexOf('(');
			if (startIndex < 0)
			{
				conversions.Unit = unitParam;
				return true;
			}

			if (!double.TryParse(unitParam.Substring(startIndex + 1).TrimEnd(')'), out var unitConversionFactor))
			{
				return false;
			}
			conversions.Unit = unitParam.Substring(0, startIndex);
			conversions.UnitConversionFactor = unitConversionFactor;
			return true;
		}

		/// <summary>
		/// An empty or null symbol gives null; an inline formula becomes a FormulaEntity with no
		/// conversion parameters; anything else becomes a SingleSymbolEntity carrying the
		/// parameters collected at this moment.
		/// </summary>
		public SymbolEntity ToSymbolEntity()
		{
			if (string.IsNullOrEmpty(_symbol))
			{
				return null;
			}

			if (FormulaUtilities.IsInlineFormula(_symbol))
			{
				return new FormulaEntity(_symbol);
			}

			return new SingleSymbolEntity(_symbol, GetConversionParameters().ToArray());
		}

		/// <summary>
		/// Yields lazily in a fixed order of currency, unit, rollover, lead/lag and ISO, each only
		/// when its option exists and its TryGet call succeeds.
		/// </summary>
		private IEnumerable<Parameter> GetConversionParameters()
		{
			if (_conversions != null)
			{
				if (_conversions.TryGetTargetCurrency(out var target))
				{
					yield return target;
				}

				if (_conversions.TryGetTargetUnit(out var unit))
				{
					yield return unit;
				}
			}

			if (_rollover != null && _rollover.TryGetTargetRollover(out var rollover))
			{
				yield return rollover;
			}

			if (_leadLag != null && _leadLag.TryGetTargetLeadLag(out var leadLag))
			{
				yield return leadLag;
			}

			if (_isoParams != null && _isoParams.TryGetTargetIsoOptions(out var isoOptions))
			{
				yield return isoOptions;
			}
		}

		/// <summary>
		/// Wraps a dictionary that is null rather than empty, and treats
		/// FieldAggregationMethod.None as the absence of an entry, so reading a missing field and
		/// storing None are consistent.
		/// </summary>
		public sealed class FieldAggregations : IReadOnlyMap<string, FieldAggregationMethod>
		{
			/// <summary>
			/// Kept either null or non-empty: CreateDictionary returns null for no entries, and
			/// removals drop it once the last entry goes.
			/// </summary>
			private Dictionary<string, FieldAggregationMethod> _fieldsAggregationMethods;

			public FieldAggregations(IEnumerable<KeyValuePair<string, FieldAggregationMethod>> aggregations)
			{
				_fieldsAggregationMethods = CreateDictionary(aggregations);
			}

			/// <summary>
			/// Gets the number of entries in the map.
			/// </summary>
			public int Count => _fieldsAggregationMethods?.Count ?? 0;

			/// <summary>
			/// Returns field aggregation for fieldName.
			/// </summary>
			public FieldAggregationMethod this[string fieldName]
			{
				get
				{
					// A missing field, or no dictionary at all, reads as None.
					return _fieldsAggregationMethods != null && _fieldsAggregationMethods.TryGetValue(fieldName, out var method) ? method : FieldAggregationMethod.None;
				}
				set
				{
					// Storing None removes the entry instead of keeping it, and drops the
					// dictionary when it was the last one; any other value is added or
					// overwritten, creating the dictionary on first use.
					if (value == FieldAggregationMethod.None)
					{
						if (_fieldsAggregationMethods == null)
						{
							return;
						}

						_fieldsAggregationMethods.Remove(fieldName);

						if (_fieldsAggregationMethods.Count <= 0)
						{
							_fieldsAggregationMethods = null;
						}
					}
					else
					{
						(_fieldsAggregationMethods ?? (_fieldsAggregationMethods = new Dictionary<string, FieldAggregationMethod>()))[fieldName] = value;
					}
				}
			}

			/// <summary>
			/// Determines whether the map contains an entry with the specified key.
			/// </summary>
			/// <param name="fieldName">The key to locate.</param>
			/// <returns><c>true</c> if the map contains an entry with the specified key; otherwise <c>false</c>.</returns>
			public bool ContainsField(string fieldName)
			{
				// False whenever no dictionary exists, without looking up the key.
				return _fieldsAggregationMethods != null && _fieldsAggregationMethods.ContainsKey(fieldName);
			}

			/// <summary>
			/// Gets the value associated with the specified key.
			/// </summary>
			/// <returns><c>true</c> if the map contains an entry with the specified key; otherwise <c>false</c>.</returns>
			public bool TryGetMethod(string fieldName, out FieldAggregationMethod aggregationMethod)
			{
				// With no dictionary the out value is None and the result is false, the same as
				// for a missing key.
				if (_fieldsAggregationMethods != null)
				{
					return _fieldsAggregationMethods.TryGetValue(fieldName, out aggregationMethod);
				}

				aggregationMethod = FieldAggregationMethod.None;
				return false;
			}

			/// <summary>
			/// Returns whether an entry was removed, dropping the dictionary when it becomes empty
			/// so the null-when-empty rule holds.
			/// </summary>
			public bool Remove(string fieldName)
			{
				if (_fieldsAggregationMethods != null)
				{
					var removed = _fieldsAggregationMethods.Remove(fieldName);
					if (_fieldsAggregationMethods.Count <= 0)
					{
						_fieldsAggregationMethods = null;
					}
					return removed;
				}
				return false;
			}

			public void AddFrom(SymbolData other)
			{
				// Reads the other instance's private dictionary directly; a null other, a null map
				// or an empty one leaves this map untouched.
				var otherAggregations = other?._fieldAggregations?._fieldsAggregationMethods;
				if (otherAggregations != null && otherAggregations.Count > 0)
				{
					(_fieldsAggregationMethods ?? (_fieldsAggregationMethods = new Dictionary<string, FieldAggregationMethod>())).AddRange(otherAggregations);
				}
			}

			/// <summary>
			/// Moves the method stored under the alias to fieldName, overwriting any entry already
			/// there; for example {"px": M} with alias "px" and field "Price" becomes {"Price": M}.
			/// Returns false and changes nothing when the alias is absent.
			/// </summary>
			public bool ReplaceAlias(string alias, string fieldName)
			{
				if (_fieldsAggregationMethods != null && _fieldsAggregationMethods.TryGetValue(alias, out var aggregationMethod))
				{
					_fieldsAggregationMethods.Remove(alias);
					_fieldsAggregationMethods[fieldName] = aggregationMethod;
					return true;
				}
				return false;
			}

			public ReadOnlyMap<string, FieldAggregationMethod> ToReadOnlyMap()
			{
				// Returns the shared empty map when there is no dictionary, so callers never get
				// null.
				return _fieldsAggregationMethods?.ToReadOnlyMap() ?? EmptyReadOnlyMap<string, FieldAggregationMethod>.Instance;
			}

			/// <summary>
			/// The interface members forward to ContainsField and TryGetMethod so both paths share
			/// the same null handling.
			/// </summary>
			bool IReadOnlyMap<string, FieldAggregationMethod>.ContainsKey(string key) => ContainsField(key);

			bool IReadOnlyMap<string, FieldAggregationMethod>.TryGetValue(string key, out FieldAggregationMethod value)
				 => TryGetMethod(key, out value);

			/// <summary>
			/// Reads the first element before allocating, so a null or empty sequence returns null
			/// instead of an empty dictionary; otherwise every pair is added in enumeration order.
			/// </summary>
			internal static Dictionary<string, FieldAggregationMethod> CreateDictionary(IEnumerable<KeyValuePair<string, FieldAggregationMethod>> aggregations)
			{
				if (aggregations != null)
				{
					using (var enumerator = aggregations.GetEnumerator())
					{
						if (enumerator.MoveNext())
						{
							var result = new Dictionary<string, FieldAggregationMethod>();
							var addResult = result;
							var current = enumerator.Current;
							addResult.Add(ref current);
							while (enumerator.MoveNext())
							{
								current = enumerator.Current;
								addResult.Add(ref current);
							}
							return result;
						}
					}
				}
				return null;
			}
		}
	}
}
