#region Using directives

using System;
using System.Collections.Generic;
using System.Globalization;

using QuadeRex;
using QuadeRex.Diagnostics;

#endregion

namespace Ellevo.Data
{
    /// <summary>
    /// Specifies standard method to aggregate data of all Fields (e.g. Prices) over a Query interval into a single value.
    /// </summary>
    /// <remarks>
    /// The main purpose of this method is to provide a generic mechanism to aggregate data if multiple FieldReader's are being queried
    /// in a given interval. For example, when displaying such data in a ChartStudy in a zoomed-out manner, it may be desirable to
    /// aggregate the displayed data over a pre-selected zoom-level. This method provides more control over such an aggregation than
    /// a call to the corresponding FieldDataSourceExtensions.Aggregate() method.
    /// <para>
    /// Note that only data of field-types including quantity, valuation, date and time can be aggregated using
    /// this interface. Other data-types such as true-false or string cannot be aggregated since aggregation requires a specific
    /// algorithm that is implement in FieldAggregatorFactory.
    /// </para>
    /// </remarks>
    public enum FieldAggregationMethod
    {
        /// <summary>
        /// Not specified. Instructs the field aggregator to provide the default aggregation mechanism for a given Field.
        /// </summary>
        None = 0,

        /// <summary>
        /// Specifies aggregation that returns an arithmetic average.
        /// </summary>
        Average,

        /// <summary>
        /// Specifies aggregation that returns a Median-value, which is a special average.
        /// </summary>
        Median,

        /// <summary>
        /// Specifies aggregation that returns the minimum value found in the Query interval.
        /// </summary>
        Min,

        /// <summary>
        /// Specifies aggregation that returns the maximum value found in the Query interval.
        /// </summary>
        Max,

        /// <summary>
        /// Specifies aggregation that returns a percentile, which allows to specify a parameter.
        /// Default percentile is <see langword="55" />.
        /// </summary>
        Percentile,

        /// <summary>
        /// Specifies aggregation that returns a percentile, which allows to specify a parameter.
        /// Default percentile is <see langword="95" />.
        /// </summary>
        Percentile95,

        /// <summary>
        /// Specifies aggregation that returns a percentile, which allows to specify a parameter.
        /// Default percentile is <see langword="5" />.
        /// </summary>
        Percentile5,

        /// <summary>
        /// Specifies aggregation that returns the sum of all values found in the Query interval.
        /// </summary>
        Sum,

        /// <summary>
        /// Specifies aggregation that returns a representative of the values found in the Query interval.
        /// This is useful for fields that have data that is independent of the price, such as the market status.
        /// Using "Random" helps to accurately represent the overall distribution of field values within an aggregated bar,
        /// resulting in accurate representations.
        /// </summary>
        Random,

        /// <summary>
        /// Specifies aggregation that returns a field value that is closest to open-price in time.
        /// </summary>
        OpenValue,

        /// <summary>
        /// Specifies aggregation that returns a field value that is closest to close-price in time.
        /// This helps with field values that do not arrive with each price upate, such as for example
        /// the OpenInterest, where a closing value is desirable.
        /// </summary>
        CloseValue,

        /// <summary>
        /// Specifies aggregation that returns an increment between first and last value found in the Query interval.
        /// </summary>
        Increment,

        /// <summary>
        /// Specifies aggregation that returns a ratio.
        /// </summary>
        Ratio,

        /// <summary>
        /// Specifies aggregation that returns a change (first-last).
        /// </summary>
        Change,

        /// <summary>
        /// Specifies aggregation that considers all data-points in the Query interval as equally weighted (no weighting required => flat).
        /// </summary>
        WeightedFlat,

        /// <summary>
        /// Specifies aggregation that considers data-points in the Query interval as weighted over a given weighting column.
        /// </summary>
        Weighted,

        /// <summary>
        /// Specifies aggregation that considers data-points in the Query interval as weighted over the number of data
        /// points.
        /// One should consider specifying an interpolation mechanism if the number of data-points is significantly
        /// different from the number of possible bars (resolution).
        /// Examples are "Volatility", "MarketTime Percentage" and the like.
        /// </summary>
        /// <remarks>
        /// If this is specified, but there is no Weighting field specified, this will default to "WeightedFlat" (equal weighting, as it is
        /// obvious that if there are twice as many ticks, the weight is already incorporated in the number of ticks).
        /// </remarks>
        WeightedByCount,

        /// <summary>
        /// Specifies aggregation of data for each individual year/bar.
        /// This is used for seasonals to calculate the value for each year separately.
        /// </summary>
        YearlyByBar,

        /// <summary>
        /// Specifies aggregation of data for average of all years (year by year, bar by bar)
        /// This is used for seasonals to the calculate average value for each bar and then the average of all years
        /// </summary>
        YearlyBarByBar,

        /// <summary>
        /// Specifies aggregation that considers data-points in the Query interval as weighted over a given weighting column, gated by change field being one.
        /// </summary>
        WeightedGated,

        /// <summary>
        /// Specifies aggregation that returns the first value in the Query interval.
        /// </summary>
        First,

        /// <summary>
        /// Specifies aggregation that returns the last value in the Query interval.
        /// </summary>
        Last,

        /// <summary>
        /// Specifies aggregation that keeps the values of the source fields.
        /// </summary>
        SourceFields,

        /// <summary>
        /// Specifies aggregation that returns the value at the end of each day.
        /// </summary>
        Eod,

        /// <summary>
        /// Specifies aggregation that returns the value at the end of each month.
        /// </summary>
        Eom,

        /// <summary>
        /// No aggregation method could be determined.
        /// </summary>
        Undefined,

        // Other names callers use for the values above.
        Default = None,
        Avg = Average,
        AverageValue = Average,
        Accumulated = Sum,
        Cumulation = Sum,
        Total = Sum,
        High = Max,
        MaxValue = Max,
        Low = Min,
        MinValue = Min,
        Open = OpenValue,
        Close = CloseValue,
        Settle = CloseValue,
        VolumeWeightedAveragePrice = Weighted,
        // The close of a bar aggregated on its bid or ask price (AggregatedTimeSeries): the last value.
        Bid = Last,
        Ask = Last
    }

    /// <summary>
    /// Helper class for working with Field class.
    /// </summary>
    public static class Fields
    {
        /// <summary>
        /// Similar to GetSeasonalFieldByName but returns a bool if it successfully created a seasonal field.
        /// </summary>
        /// <param name="name">Name of the field.</param>
        /// <param name="field">Created field.</param>
        /// <returns>True if field is succesfully created, false otherwise.</returns>
        /// <seealso cref="GetSeasonalFieldByName"/>
        /// <seealso cref="GetSeasonalFieldByYear"/>
        public static bool TryGetSeasonalFieldByName(string name, out Field field)
        {
            field = GetSeasonalFieldByName(name);
            return field != null;
        }

        /// <summary>
        /// Given year, returns a Field.
        /// </summary>
        /// <param name="year">Year to retrieve a seasonal field for.</param>
        /// <returns>Field with given name.</returns>
        /// <seealso cref="IsSeasonalField"/>
        public static Field GetSeasonalFieldByYear(
            int year)
        {
            return new CustomField<double?>(
                year.ToString(),
                FieldDataType.Valuation);
        }

        /// <summary>
        /// Given name, try to parse and return seasonal Field.
        /// </summary>
        /// <param name="name">Name to parse into a seasonal Field.</param>
        /// <returns>Field with given name. <see langword="null" /> in case the name could not be parsed.</returns>
        /// <seealso cref="IsSeasonalFieldName"/>
        public static Field GetSeasonalFieldByName(
            string name)
        {
            if (int.TryParse(name, NumberStyles.Any, CultureInfo.InvariantCulture, out int year))
            {
                return GetSeasonalFieldByYear(year);
            }

            return null;
        }

        /// <summary>
        /// Determines if a given field is a seasonal according to its name.
        /// </summary>
        /// <param name="field"><see cref="Field" /> to be queried.</param>
        /// <returns><see langword="true" /> if the given <see cref="Field" /> is a seasonal, <see langword="false" /> otherwise.</returns>
        /// <seealso cref="IsSeasonalFieldName"/>
        public static bool IsSeasonalField(Field field)
        {
            return IsSeasonalFieldName(field.Name);
        }

        /// <summary>
        /// Determines if a given field name is a seasonal by checking if it is an integer.
        /// </summary>
        /// <param name="fieldName">Field name to be queried.</param>
        /// <returns><see langword="true" /> if the given <see cref="Field" /> is a seasonal, <see langword="false" /> otherwise.</returns>
        /// <seealso cref="IsSeasonalField"/>
        public static bool IsSeasonalFieldName(string fieldName)
        {
            return int.TryParse(fieldName, NumberStyles.Any, CultureInfo.InvariantCulture, out _);
        }

        /// <summary>
        /// Determines if a given field is a price field.
        /// </summary>
        /// <param name="field"><see cref="Field" /> to be queried.</param>
        /// <returns><see langword="true" /> if the given <see cref="Field" /> is a price-field, <see langword="false" /> otherwise.</returns>
        public static bool IsPriceField(Field field)
        {
            return
                field?.DataType == FieldDataType.Valuation &&
                field.Type == typeof(double?);
        }

        /// <summary>
        /// Default Field instance most commonly encapsulating trade prices.
        /// </summary>
        public static readonly Field Default =
            new MarkerField(
                "Default",
                typeof(double?),
                null,
                "D");

        #region Special Core Fields

        /// <summary>
        /// Special field providing the data-feed symbol of the underlying security.
        /// </summary>
        public static readonly Field<string> Symbol =
            new CustomField<string>(CanonicalNames.Symbol, FieldDataType.Metadata, "Security or Instrument symbol");

        /// <summary>
        /// Special field providing the description of the underlying security.
        /// </summary>
        public static readonly Field<string> Description =
            new CustomField<string>(CanonicalNames.Description, FieldDataType.Metadata, "Symbol description");

        /// <summary>
        /// Special field providing the security type of the underlying security (combines SecurityType and ProductType enumerations).
        /// </summary>
        public static readonly Field<string> SecurityType =
            new CustomField<string>(CanonicalNames.SecurityType, FieldDataType.Metadata, "Security or Instrument type", FieldRole.None, null, CanonicalNames.SecurityType);

        /// <summary>
        /// Special field providing the time zone of the data-source (exchange). This Field values should not be used directly
        /// since Visualization handles this field internally
        /// </summary>
        public static readonly Field<TimeZoneInfo> PublisherTimeZone =
            new CustomField<TimeZoneInfo>(
                CanonicalNames.PublisherTimeZone,
                FieldDataType.Metadata,
                "Data publisher's time zone", FieldRole.None, null, CanonicalNames.PublisherTimeZone);

        /// <summary>
        /// Special field class for SpecialFieldValue_Zero.
        /// </summary>
        public static readonly Field<double?> SpecialFieldValue_Zero =
            new CustomField<double?>("SpecialFieldValue_Zero", FieldDataType.Valuation);

        #endregion

        #region Standard Bar Fields

        /// <summary>
        /// Weight of a daily bar, used for weighted aggregation of daily historical data.
        /// </summary>
        public static readonly Field<double?> Weight =
            Make<double?>("Weight", "Weight", "Weight value used for weighted aggregation of daily historical data", FieldDataType.Quantity, role: FieldRole.Weight);

        /// <summary>
        /// Opening price of a bar.
        /// </summary>
        public static readonly Field<double?> Open =
            Make<double?>("Open", "Open", "Opening price in current session", FieldDataType.Valuation, FieldAggregationMethod.First, Weight, FieldRole.First);

        /// <summary>
        /// Highest price of a bar.
        /// </summary>
        public static readonly Field<double?> High =
            Make<double?>("High", "High", "Highest transaction value in current session", FieldDataType.Valuation, FieldAggregationMethod.Max, Weight, FieldRole.Max);

        /// <summary>
        /// Lowest price of a bar.
        /// </summary>
        public static readonly Field<double?> Low =
            Make<double?>("Low", "Low", "Lowest transaction value in current session", FieldDataType.Valuation, FieldAggregationMethod.Min, Weight, FieldRole.Min);

        /// <summary>
        /// Midpoint between the high and the low of a bar.
        /// </summary>
        public static readonly Field<double?> MidPoint =
            Make<double?>("MidPoint", "Mid Point", "Midpoint between high and low", FieldDataType.Valuation, FieldAggregationMethod.Average, Weight, FieldRole.MidPoint);

        /// <summary>
        /// Closing (settlement) price of a bar.
        /// </summary>
        public static readonly Field<double?> Close =
            Make<double?>("Close", "Close", "Settlement price (the official closing price of a commodity)", FieldDataType.Valuation, FieldAggregationMethod.Last, Weight, FieldRole.Last);

        /// <summary>
        /// Traded volume of a bar.
        /// </summary>
        public static readonly Field<long?> Volume =
            Make<long?>("Volume", "Volume", "Today's total trading volume for a particular instrument", FieldDataType.Quantity, FieldAggregationMethod.Sum, role: FieldRole.Volume);

        /// <summary>
        /// Open interest of a bar.
        /// </summary>
        public static readonly Field<long?> OpenInterest =
            Make<long?>("OpenInterest", "Open Interest", "Open interest", FieldDataType.Quantity, FieldAggregationMethod.Average, role: FieldRole.OpenInterest);

        /// <summary>
        /// Display date of a contract.
        /// </summary>
        public static readonly Field<DateTime?> DisplayDate =
            Make<DateTime?>("DisplayDate", "Display Date", "Display date for a contract", FieldDataType.Date);

        /// <summary>
        /// Expiration date of a future or option.
        /// </summary>
        public static readonly Field<DateTime?> ExpirationDate =
            Make<DateTime?>("ExpirationDate", "Expiration Date", "The date on which the future or option expires", FieldDataType.Date);

        #endregion

        /// <summary>
        /// Class for canonical names of fields.
        /// </summary>
        public static class CanonicalNames
        {
            /// <summary>
            /// Symbol field canonical name.
            /// </summary>
            public const string Symbol = "Symbol";

            /// <summary>
            /// Description field canonical name.
            /// </summary>
            public const string Description = "Description";

            /// <summary>
            /// Security type field canonical name.
            /// </summary>
            public const string SecurityType = "Security Type";

            /// <summary>
            /// Publisher timezone field canonical name.
            /// </summary>
            public const string PublisherTimeZone = "Publisher Time Zone";

            /// <summary>
            /// Percent change field canonical name.
            /// </summary>
            public const string PercentChange = "Percent Change";
        }

        /// <summary>
        /// Makes a new field from the given parameters.
        /// </summary>
        /// <typeparam name="T">Data type of the field.</typeparam>
        /// <param name="name">Name of the field.</param>
        /// <param name="shortDescription">Short description for UI contexts.</param>
        /// <param name="longDescription">Long description for tooltips and UI contexts.</param>
        /// <param name="dataType">Data type of the field.</param>
        /// <param name="aggr">Aggregation method of the field.</param>
        /// <param name="weightField">Weight field to be used when aggregating or <see langword="null" /> to specify no weight.</param>
        /// <param name="role">Role of the field.</param>
        /// <param name="roleGroup">Role group for the field. <para><see cref="FieldRole.None" /> role, must have this field empty.</para></param>
        /// <returns>Field constructed via the provided parameters.</returns>
        /// <remarks>
        /// This is an optimized helper method to construct fields, so you don't need to use CustomField or
        /// AggregableCustomField constructors. If aggregation is not specified, or the estimated results of aggregation
        /// can be considered the same, this method returns a CustomField constructed from given parameters. Otherwise,
        /// an AggregableCustomField is returned.
        /// </remarks>
        /// <seealso cref="CustomField{T}"/>
        /// <seealso cref="AggregableCustomField{T}"/>
        public static Field<T> Make<T>(
            string name,
            string shortDescription,
            string longDescription,
            FieldDataType dataType = FieldDataType.Valuation,
            FieldAggregationMethod aggr = FieldAggregationMethod.None,
            Field weightField = null,
            FieldRole role = FieldRole.None,
            string roleGroup = null)
        {
            if (aggr == FieldAggregationMethod.None)
            {
                return new CustomField<T>(name, dataType, longDescription, role, roleGroup, shortDescription);
            }

            return new AggregableCustomField<T>(name, dataType, longDescription, role, roleGroup, aggr, weightField, shortDescription);
        }

        /// <summary>
        /// Helper method to create a valuation field using the provided parameters.
        /// </summary>
        /// <param name="name">Name of the field.</param>
        /// <param name="shortDescription">Short description for UI contexts.</param>
        /// <param name="longDescription">Long description for tooltips and UI contexts.</param>
        /// <param name="dataType">Data type of the field.</param>
        /// <param name="aggr">Aggregation method of the field.</param>
        /// <param name="weightField">Weight field to be used when aggregating or <see langword="null" /> to specify no weight.</param>
        /// <returns>An instance of <see cref="Field{T}" />.</returns>
        /// <seealso cref="MakeQuantityField"/>
        public static Field MakeValuationField(
            string name,
            string shortDescription,
            string longDescription,
            FieldDataType dataType = FieldDataType.Valuation,
            FieldAggregationMethod aggr = FieldAggregationMethod.None,
            Field weightField = null,
            FieldRole role = FieldRole.None,
            string roleGroup = null)
        {
            return Make<double?>(name, shortDescription, longDescription, dataType, aggr, weightField, role, roleGroup);
        }

        /// <summary>
        /// Helper method to create a quantity field using the provided parameters.
        /// </summary>
        /// <param name="name">Name of the field.</param>
        /// <param name="shortDescription">Short description for UI contexts.</param>
        /// <param name="longDescription">Long description for tooltips and UI contexts.</param>
        /// <param name="dataType">Data type of the field.</param>
        /// <param name="aggr">Aggregation method of the field.</param>
        /// <param name="weightField">Weight field to be used when aggregating or <see langword="null" /> to specify no weight.</param>
        /// <returns>An instance of <see cref="Field{T}" />.</returns>
        /// <seealso cref="MakeValuationField"/>
        public static Field MakeQuantityField(
            string name,
            string shortDescription,
            string longDescription,
            FieldDataType dataType = FieldDataType.Quantity,
            FieldAggregationMethod aggr = FieldAggregationMethod.None,
            Field weightField = null,
            FieldRole role = FieldRole.None,
            string roleGroup = null)
        {
            return Make<long?>(name, shortDescription, longDescription, dataType, aggr, weightField, role, roleGroup);
        }

        /// <summary>
        /// Collect field roles from the given <see cref="Field" />s.
        /// </summary>
        /// <param name="fields">Fields to collect roles from.</param>
        /// <returns>Role groups and the corresponding roles.</returns>
        public static IEnumerable<(string roleGroup, IEnumerable<FieldRole> roles)> CollectRoles(
            IEnumerable<Field> fields)
        {
            Dictionary<string, List<FieldRole>> map = null;
            List<FieldRole> primary = null;
            foreach (var f in fields)
            {
                var role = f.Role;
                if (role == FieldRole.None)
                {
                    continue;
                }

                var key = f.RoleGroup ?? string.Empty;
                List<FieldRole> roles;
                if (key != null && key.Length > 0)
                {
                    if (map == null)
                    {
                        map = new Dictionary<string, List<FieldRole>>();
                    }

                    if (!map.TryGetValue(key, out roles))
                    {
                        roles = new List<FieldRole>();
                        map.Add(key, roles);
                    }
                }
                else
                {
                    roles = primary ?? (primary = new List<FieldRole>());
                }

                if (roles.Contains(role))
                {
                    TraceExt.TraceWarningWithDebugAssert($"Duplicate field role '{role}' for group '{key}'.");
                    continue;
                }

                roles.Add(role);
            }

            return Enumerate(primary, map);

            static IEnumerable<(string roleGroup, IEnumerable<FieldRole> roles)> Enumerate(
                List<FieldRole> primary, Dictionary<string, List<FieldRole>> map)
            {
                if (primary != null && primary.Count > 0)
                {
                    yield return (null, primary);
                }

                if (map != null)
                {
                    foreach (var kv in map)
                    {
                        var (roleGroup, roles) = kv;
                        if (roles.Count <= 0)
                        {
                            continue;
                        }

                        yield return (roleGroup, roles);
                    }
                }
            }
        }

        /// <summary>
        /// Collect field roles from the given <see cref="Field" />s. Only collects field roles in the primary-role-group.
        /// </summary>
        /// <param name="fields">Fields to collect roles from.</param>
        /// <returns>Collected roles in the primary role group.</returns>
        /// <seealso cref="CollectRoles"/>
        public static IEnumerable<FieldRole> CollectPrimaryRoleGroup(
            IEnumerable<Field> fields)
        {
            List<FieldRole> primary = null;
            foreach (var f in fields)
            {
                var role = f.Role;
                if (role == FieldRole.None)
                {
                    continue;
                }

                var key = f.RoleGroup ?? string.Empty;
                if (key != null && key.Length > 0)
                {
                    continue;
                }

                if (primary == null)
                {
                    primary = new List<FieldRole>();
                }

                if (primary.Contains(role))
                {
                    TraceExt.TraceWarningWithDebugAssert($"Duplicate field role '{role}' in primary role group.");
                    continue;
                }

                primary.Add(role);
            }

            return primary ?? QuadeRex.Collections.EmptyEnumerable<FieldRole>.Instance;
        }
    }
}
