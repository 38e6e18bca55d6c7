/*
 * Holds one symbol's market data as nullable properties and publishes per-field updates to
 * subscribers identified by RequestID. The static constructor reflects over the class once to
 * build shared lookup tables: name to accessor, alias or display name to property name, property
 * name to type and to cell format, plus the displayable and default field lists. Every lookup by
 * field name first goes through Aliases to reach a property name, then through Accessors to read
 * the value. AddSubscription records a RequestID under the resolved property name and pushes the
 * current value at once. OnPropertyChanged then pushes each later change of that property to every
 * recorded RequestID through the Changed event, and RemoveSubscription prunes the lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using QuadeRex.Functional;
using QuadeRex;
using Ellevo.Connectivity.IpcClient;
using Ellevo.Data;

namespace Storm
{
    public class Quote : SingleLiveObject, IQuoteSubscription
    {
        /// <summary>
        /// Aliases map from aliased names to their standard names. Types, Accessors, and Formats all use the standard names. Alias keys are
        /// case-insensitive
        /// </summary>
        public static readonly Dictionary<string, Func<Quote, object>> Accessors;
        /// <summary>
        /// Besides the entries produced by PropertyHelper, the static constructor adds each display
        /// name, such as "Net Change" or "Put/Call", mapped to its property name, so names shown to
        /// users can be fed back into lookups.
        /// </summary>
        public static readonly Dictionary<string, string> Aliases;
        /// <summary>
        /// Keyed by property name, holding the declared type, e.g. "TradeTime" maps to TimeOfDay?;
        /// GetFieldFormat falls back on it when no explicit format exists.
        /// </summary>
        public static readonly Dictionary<string, Type> Types;
        /// <summary>
        /// Only properties carrying exactly one CellFormatAttribute get an entry here; all others
        /// are formatted from their type in GetFieldFormat.
        /// </summary>
        public static readonly Dictionary<string, CellFormat> Formats;
        /// <summary>
        /// Display names of every public instance property declared on Quote itself without
        /// DontDisplay, in the order reflection returns them.
        /// </summary>
        public static readonly string[] AllFields;

        /// <summary>
        /// Starts as the display names of properties marked DefaultField, but the public setter
        /// lets callers replace the list at runtime.
        /// </summary>
        public static string[] DefaultFields { get; set; }

        static Quote()
        {
            // Item3 is enumerated below as pairs whose Value is a PropertyInfo, and its Name is
            // used as the key, so Types and Formats are keyed by property name, not alias.
            var metadata = PropertyHelper.GetAccesorsAliasesAndInfo<Quote>(StringComparer.OrdinalIgnoreCase);
            Accessors = metadata.Item1;
            Aliases = metadata.Item2;

            Types = new Dictionary<string, Type>();
            Formats = new Dictionary<string, CellFormat>();

            foreach (var prop in metadata.Item3)
            {
                Types[prop.Value.Name] = prop.Value.PropertyType;

                var customAttributes = prop.Value.GetCustomAttributes(typeof(CellFormatAttribute), false);
                // A property with no CellFormatAttribute, or with more than one, gets no Formats
                // entry.
                if (customAttributes != null && customAttributes.Length == 1)
                {
                    var cellFormatAttribute = (CellFormatAttribute)customAttributes[0];
                    Formats[prop.Value.Name] = cellFormatAttribute.Format;
                }
            }

            // populate the AllFields and DefaultFields
            var descriptionType = typeof(DescriptionAttribute);
            var defaultFieldType = typeof(DefaultFieldAttribute);
            var dontDisplayType = typeof(DontDisplayAttribute);

            var allFields = new List<string>();
            var defaultFields = new List<string>();

            // DeclaredOnly keeps properties inherited from SingleLiveObject out of the display
            // lists; read-only derived properties such as TradeTime and SecurityType are still
            // included.
            foreach (var prop in typeof(Quote).GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
            {
                if (prop.GetCustomAttributes(dontDisplayType, true).Length == 0)
                {
                    var descriptions = prop.GetCustomAttributes(descriptionType, true);
                    // A Description attribute overrides the generated name: PutCall becomes
                    // "Put/Call" rather than "Put Call", while NetChange becomes "Net Change".
                    var fieldName = descriptions.Length != 0 ? (descriptions[0] as DescriptionAttribute).Name : NormalizeFieldName(prop.Name);
                    allFields.Add(fieldName);
                    // The indexer overwrites any existing key, so a display name that matches an
                    // alias key ends up pointing to this property.
                    Aliases[fieldName] = prop.Name;

                    if (prop.GetCustomAttributes(defaultFieldType, true).Length != 0)
                        defaultFields.Add(fieldName);
                }
            }

            AllFields = allFields.ToArray();
            DefaultFields = defaultFields.ToArray();
        }

        #region Convenience Methods
        /// <summary>
        /// This method inserts spaces after each upper-case letter. For example, NetChange becomes Net Change. This makes
        /// the property easier to read
        /// </summary>
        private static string NormalizeFieldName(string fieldName)
        {
            // Inserts a space before each upper-case character that follows a letter.
            // "BidDateTimeUtc" becomes "Bid Date Time Utc", and "PrevPrice2" becomes "Prev
            // Price2", because a digit is not upper case.
            var sb = new StringBuilder();

            // Seeding with a space means the first character never gets a space before it.
            var previous = ' ';
            foreach (var c in fieldName)
            {
                if (char.IsUpper(c) && char.IsLetter(previous))
                    sb.Append(" ");

                sb.Append(c);
                previous = c;
            }

            return sb.ToString();
        }

        /// <summary>
        /// Keyed by property name after alias resolution, so subscriptions made through different
        /// aliases of one field share a list. OnPropertyChanged looks lists up by the raw property
        /// name and relies on this.
        /// </summary>
        private readonly Dictionary<string, List<RequestID>> _subscriptions = new Dictionary<string, List<RequestID>>();
        internal Dictionary<string, List<RequestID>> Subscriptions 
        { 
            get { return _subscriptions; } 
        }

        /// <summary>
        /// Resolves the name only through Aliases and returns null when the name or its property
        /// type is unknown.
        /// </summary>
        public static Type GetFieldType(string fieldName)
        {
            string normalizedFieldName = null;
            Aliases.TryGetValue(fieldName, out normalizedFieldName);
            Type type = null;
            if (normalizedFieldName != null)
                Types.TryGetValue(normalizedFieldName, out type);
            return type;
        }

        public static string GetRealName(string fieldName)
        {
            string normalizedFieldName = null;
            // Lower-cases the input and strips its spaces before the lookup, so "Net Change" is
            // looked up as "netchange". A name with no alias entry returns null, because
            // TryGetValue leaves the out value null.
            if (Aliases.TryGetValue(fieldName.ToLowerInvariant().Replace(" ", ""), out normalizedFieldName))
            {
                var property = typeof(Quote).GetProperty(normalizedFieldName);
                if (property != null)
                {
                    // DefaultIfEmpty(null) turns an empty attribute array into a single null,
                    // which the predicate rejects, so description is null both when there are no
                    // attributes and when none is a DescriptionAttribute.
                    var description = property.GetCustomAttributes(false).DefaultIfEmpty(null).FirstOrDefault(x => x is DescriptionAttribute);
                    normalizedFieldName = (description == null) ? NormalizeFieldName(normalizedFieldName) : (description as DescriptionAttribute).Name;
                }
                else
                    normalizedFieldName = NormalizeFieldName(normalizedFieldName);
            }

            return normalizedFieldName;
        }

        /// <summary>
        /// Returns Default for a null name instead of throwing.
        /// </summary>
        public static CellFormat GetFieldFormat(string fieldName)
        {
            string normalizedFieldName;
            if (fieldName != null && Aliases.TryGetValue(fieldName, out normalizedFieldName))
            {
                CellFormat format;
                // An explicit CellFormat wins over the type-based rule: ContractDate is a Date?
                // but formats as DayOfYear.
                if (Formats.TryGetValue(normalizedFieldName, out format))
                    return format;

                Type type;
                if (Types.TryGetValue(normalizedFieldName, out type))
                {
                    // The type rule gives DateTime? and Date? the Date format, e.g. TradeDate and
                    // ExpirationDate, and TimeOfDay? the Time format, e.g. TradeTime and
                    // SessionStart; every other type gets Default.
                    return (type == typeof(DateTime?) || type == typeof(Date?)) ? CellFormat.Date : (type == typeof(TimeOfDay?)) ? CellFormat.Time : CellFormat.Default;
                }
            }

            return CellFormat.Default;
        }

        // ReSharper disable once InconsistentNaming
        public String Symbol { get; set; }

        [Alias("ImpVol", "Imp Vol")]
        [DefaultField]
        [OptionAnalyticsField]
        [CellFormat(CellFormat.Percentage)]
        public double? ImpVol { get; set; }

        [Alias("TheoVal", "Theo Val")]
        [DefaultField]
        [OptionAnalyticsField]
        [CellFormat(CellFormat.Price)]
        public double? TheoVal { get; set; }

        [Alias("Delta", "delta")]
        [DefaultField]
        [OptionAnalyticsField]
        [CellFormat(CellFormat.Price)]
        public double? Delta { get; set; }

        [Alias("Gamma", "gamma")]
        [DefaultField]
        [OptionAnalyticsField]
        [CellFormat(CellFormat.Price)]
        public double? Gamma { get; set; }

        [Alias("Rho", "rho")]
        [DefaultField]
        [OptionAnalyticsField]
        [CellFormat(CellFormat.Price)]
        public double? Rho { get; set; }

        [Alias("Theta", "theta")]
        [DefaultField]
        [OptionAnalyticsField]
        [CellFormat(CellFormat.Price)]
        public double? Theta { get; set; }

        [Alias("Vega", "vega")]
        [DefaultField]
        [OptionAnalyticsField]
        [CellFormat(CellFormat.Price)]
        public double? Vega { get; set; }

        [Alias("ec", "exchangecode")]
        [DefaultField]
        public string ExchangeCode { get; set; }

        [Alias("p", "price", "lastprice")]
        [DefaultField]
        [CellFormat(CellFormat.Price)]
        public double? Last { get; set; }

        [Alias("change", "nc", "netchg")]
        [DefaultField]
        [CellFormat(CellFormat.Price)]
        public double? NetChange { get; set; }

        [Alias("cp", "changeperc", "percchg")]
        public double? PercentChange { get; set; }

        [Alias("h")]
        [DefaultField]
        [CellFormat(CellFormat.Price)]
        public double? High { get; set; }

        [Alias("l")]
        [DefaultField]
        [CellFormat(CellFormat.Price)]
        public double? Low { get; set; }

        [Alias("o")]
        [DefaultField]
        [CellFormat(CellFormat.Price)]
        public double? Open { get; set; }

        [Alias("pc", "prevclose", "previoussettle", "prevsettle")]
        [CellFormat(CellFormat.Price)]
        public double? Close { get; set; }

        [Alias("s")]
        [CellFormat(CellFormat.Price)]
        public double? Settle { get; set; }

        [Alias("b")]
        [CellFormat(CellFormat.Price)]
        public double? Bid { get; set; }

        [Alias("a")]
        [CellFormat(CellFormat.Price)]
        public double? Ask { get; set; }

        [Alias("ts", "tradevol", "tradevolume")]
        public long? TradeSize { get; set; }

        [Alias("oi", "opint")]
        public long? OpenInterest { get; set; }

        [Alias("time", "tt", "tradetimeutc")]
        [DefaultField]
        public TimeOfDay? TradeTime { get { return TradeDateTimeUtc.Apply(x => new TimeOfDay(x.Hour, x.Minute, x.Second, x.Millisecond)); } }

        [Alias("date", "td")]
        public Date? TradeDate { get { return TradeDateTimeUtc.Apply(x => x.ToLocalTime()).Apply(x => new Date(x)); } }

        private static Nullable<R> OnNullable<T, R>(T? x, Func<T, R> f) where T : struct where R : struct
        {
            // Produces null for a null input; otherwise it applies f to the unwrapped value and
            // wraps the result.
            return x == null ? (R?)null : f(x.Value);
        }

        public DateTime? TradeDateTimeUtc { get; set; }

        [Alias("desc", "d")]
        public string Description { get; set; }

        [Alias("tv", "totalvol", "tvol", "vol")]
        public long? Volume { get; set; }

        [Alias("pp", "previousprice")]
        [CellFormat(CellFormat.Price)]
        public double? PrevPrice { get; set; }

        [Alias("tick", "tc", "tickct")]
        public int? TickCount { get; set; }

        [Alias("cd", "cdate", "contract")]
        [CellFormat(CellFormat.DayOfYear)]
        public Date? ContractDate { get; set; }

        [Alias("expiration", "ed", "expdate")]
        public Date? ExpirationDate { get; set; }

        [Alias("mp", "mpoint")]
        [CellFormat(CellFormat.Price)]
        public double? MidPoint { get; set; }

        [Alias("pcd", "prevclosedate", "prevsettledate", "previoussettledate")]
        public Date? CloseDate { get; set; }

        public string Currency { get; set; }

        public string LotUnit { get; set; }

        [Alias("put/call", "call/put")]
        // ReSharper disable once InconsistentNaming
        [Description("Put/Call")]
        public string PutCall { get; set; }

        [Alias("strikeprice")]
        [CellFormat(CellFormat.Price)]
        public double? Strike { get; set; }

        [Alias("sdate")]
        public Date? SettleDate { get; set; }

        [Alias("underlier")]
        public string Underlier { get; set; }

        [Alias("biddatetimeutc")]
        public DateTime? BidDateTimeUtc { get; set; }

        [Alias("bidtimeutc", "bidtime")]
        public TimeOfDay? BidTime { get { return BidDateTimeUtc.Apply(x => new TimeOfDay(x.Hour, x.Minute, x.Second, x.Millisecond)); } }

        [Alias("biddate")]
        public Date? BidDate { get { return BidDateTimeUtc.Apply(x => x.ToLocalTime()).Apply(x => new Date(x)); } }

        [Alias("bidsize")]
        public long? BidSize { get; set; }

        [Alias("askdatetimeutc")]
        public DateTime? AskDateTimeUtc { get; set; }

        [Alias("asktimeutc", "asktime")]
        public TimeOfDay? AskTime { get { return AskDateTimeUtc.Apply(x => new TimeOfDay(x.Hour, x.Minute, x.Second, x.Millisecond)); } }

        [Alias("askdate")]
        public Date? AskDate { get { return AskDateTimeUtc.Apply(x => x.ToLocalTime()).Apply(x => new Date(x)); } }

        [Alias("asksize")]
        public long? AskSize { get; set; }

        [Alias("lasthigh", "previoushigh")]
        [CellFormat(CellFormat.Price)]
        public double? PrevHigh { get; set; }

        [Alias("lastlow", "previouslow")]
        [CellFormat(CellFormat.Price)]
        public double? PrevLow { get; set; }

        [Alias("lastopen", "previousopen")]
        [CellFormat(CellFormat.Price)]
        public double? PrevOpen { get; set; }

        [Alias("lastclose", "previousclose")]
        [CellFormat(CellFormat.Price)]
        public double? PrevClose { get; set; }

        [Alias("lastvol", "prevvolume", "previousvolume")]
        public long? PrevVol { get; set; }

        [Alias("mrv", "recentvalue", "lastvalue", "recent")]
        [CellFormat(CellFormat.Price)]
        public double? MostRecentValue { get; set; }

        [Alias("mrvdate", "recentvaluedate", "lastvaluedate", "recentdate")]
        public DateTime? MostRecentValueDate { get; set; }

        [Alias("category")]
        public string Category { get; set; }

        [Alias("ExchID", "exchid", "exchangeid")]
        public string ExchangeId { get; set; }

        [Alias("aggregate")]
        public double? Aggregate { get; set; }

        [Alias("blocktrade")]
        public double? BlockTrade { get; set; }

        [Alias("blocktradetime")]
        public DateTime? BlockTradeTime { get; set; }

        [Alias("chglast")]
        [CellFormat(CellFormat.Price)]
        public double? ChgLast { get; set; }

        [Alias("conversionfactor")]
        public double? ConversionFactor { get; set; }

        [Alias("currentsession")]
        public TradeSession? CurrentSession { get; set; }

        [Alias("endtimeutc", "endtime")]
        public TimeOfDay? EndTime { get; set; }

        [Alias("historicvolume")]
        public long? HistoricVolume { get; set; }

        [Alias("location")]
        public string Location { get; set; }

        [Alias("lotsize")]
        public int? LotSize { get; set; }

        [Alias("market")]
        public string Market { get; set; }

        [Alias("offpeakaggregate")]
        public double? OffPeakAggregate { get; set; }

        [Alias("optionroot")]
        public string OptionRoot { get; set; }

        [Alias("peakaggregate")]
        public double? PeakAggregate { get; set; }

        [Alias("prevprice2")]
        public double? PrevPrice2 { get; set; }

        [Alias("prevprice3")]
        public double? PrevPrice3 { get; set; }

        [Alias("prevprice4")]
        public double? PrevPrice4 { get; set; }

        [Alias("quoteupdatetype")]
        public int? QuoteUpdateType { get; set; }

        [Alias("region")]
        public string Region { get; set; }

        [Alias("session")]
        public TradeSession? Session { get; set; }

        [Alias("sessionstartutc", "sessionstart")]
        public TimeOfDay? SessionStart { get; set; }

        [Alias("sessionendutc", "sessionend")]
        public TimeOfDay? SessionEnd { get; set; }

        [Alias("starttimeutc", "starttime")]
        public TimeOfDay? StartTime { get; set; }

        [Alias("units")]
        public string Units { get; set; }
        /// <summary>
        /// Expands SecurityTypeAbbreviation into a readable name. Both "FO" and "O" give "Future
        /// Option", "ET" maps to itself, and any unlisted code is returned unchanged. It has no
        /// setter and is notified through SecurityTypeAbbreviation.
        /// </summary>
        [Alias("sectype")]
        public string SecurityType { get { return SecurityTypeAbbreviation.Apply(x => { switch(x) { case "A": return "Alias"; case "C": return "Continuous"; case "ET": return "ET"; case "F": return "Future"; case "FO": return "Future Option"; case "FX": return "Forex"; case "ID": return "Index"; case "IS": return "ISO"; case "O": return "Future Option"; case "S": return "Stock"; case "SF": return "Spot Forward"; case "SP": return "Spot"; case "ST": return "Spread"; case "SY": return "Synthetics"; default: return x; } }); } }

        //Get Local Time from Utc Time
        private TimeOfDay? GetLocalTime(TimeOfDay? utcTime)
        {
            if (utcTime == null)
                return null;
            // Takes the current UTC date at midnight as the day to attach the time to; the
            // resulting DateTime has Unspecified kind, which ToLocalTime treats as UTC.
            var _utcToday = new DateTime(DateTime.UtcNow.Year, DateTime.UtcNow.Month, DateTime.UtcNow.Day);
            var _utcDateTime = utcTime.Value.ToDateTime(ref _utcToday).ToLocalTime();
            // Only the local clock time is kept; the date that the conversion may shift is
            // dropped.
            return new TimeOfDay(_utcDateTime.Hour, _utcDateTime.Minute, _utcDateTime.Second, _utcDateTime.Millisecond);
        }
        #endregion   
     
        /// <summary>
        /// The raw code that SecurityType expands; setting it also raises a notification for
        /// SecurityType.
        /// </summary>
        public string SecurityTypeAbbreviation { get; set; }

        public event RequestUpdateHandler Changed;

        /// <summary>
        /// Copied from QuoteSymbolData by the first constructor; the other constructors leave it
        /// null.
        /// </summary>
        public Conversions Conversions { get; set; }

        #region Constructors
        public Quote(QuoteSymbolData symbolData)
        {
            this.Symbol = symbolData.Symbol;
            this.Conversions = symbolData.Conversions;
        }

        public Quote(string symbol)
        {
            this.Symbol = symbol;
        }

        public Quote()
        { }
        #endregion

        /// <summary>
        /// The cascade calls this override recursively, so subscribers of derived fields such as
        /// TradeDate are notified before those of the source property changed.
        /// </summary>
        protected override void OnPropertyChanged(string name)
        {
            // if either TradeDateTimeUtc, BidDateTimeUtc, or AskDateTimeUtc change, also raise PropertyChanged on the derived date and time
            if(name == "TradeDateTimeUtc")
            {
                OnPropertyChanged("TradeDate");
                OnPropertyChanged("TradeTime");
            }

            if (name == "BidDateTimeUtc")
            {
                OnPropertyChanged("BidDate");
                OnPropertyChanged("BidTime");
            }

            if (name == "AskDateTimeUtc")
            {
                OnPropertyChanged("AskDate");
                OnPropertyChanged("AskTime");
            }

            if (name == "SecurityTypeAbbreviation")
            {
                OnPropertyChanged("SecurityType");
            }

            // Runs before the subscriber fan-out, so PropertyChanged listeners see the change
            // ahead of Changed handlers.
            base.OnPropertyChanged(name);

            // return early if indicates an error
            if (string.IsNullOrEmpty(name))
                return;

            // notify subscribers that values have changed
            var handler = this.Changed;
            List<RequestID> subscribers;
            Func<Quote, object> accessor;
            // Nothing is sent unless a Changed handler exists, the property has subscribers, and
            // it has an accessor; a name with no subscription list is ignored.
            if (handler != null && _subscriptions.TryGetValue(name, out subscribers) && Accessors.TryGetValue(name, out accessor))
            {
                // The value is read once and shared by all subscribers; a null value is sent as
                // WaitingForData rather than as an empty UpdateValue.
                var val = accessor(this);
                var uv = (val != null) ? new UpdateValue(val) : UpdateValues.WaitingForData;

                foreach (var uid in subscribers)
                {
                    handler(uid, uv);
                }
            }
        }

        #region IQuoteSubscription methods
        /// <summary>
        /// The interface form discards AddSubscription's bool result, so an unknown field fails
        /// silently through it.
        /// </summary>
        void IQuoteSubscription.AddSubscription(RequestID id, string field) { AddSubscription(id, field); }
        #endregion

        /// <summary>
        /// Returns false for a field that resolves to no accessor, and in that case creates no
        /// subscription list.
        /// </summary>
        public bool AddSubscription(RequestID uniqueID, string field)
        {
            // convert Aliases
            var normalizedField = Aliases.TryGetValue(field, out var alias) ? alias : field;

            // get accessor for field and return false if it cannot be found. Returning false indicates that there is no field with the given
            // name
            Func<Quote, object> accessor;
            if (!Accessors.TryGetValue(normalizedField, out accessor))
                return false;

            // see if there is an existing subscription for the normalized field name. If not, create a new List<RequestID> and add it to the collection.
            List<RequestID> subscribers;
            if (!_subscriptions.TryGetValue(normalizedField, out subscribers))
            {
                subscribers = new List<RequestID>();
                _subscriptions[normalizedField] = subscribers;
            }

            // see if the given RequestID is already subscribed to the field (which could be possible if the field is aliased and 2 different subscriptions point
            // to the same field with different names or if the same field is given in the same request). If it isn't, add the RequestID as a subscriber
            if (!subscribers.Any(t => t.Equals(uniqueID)))
                subscribers.Add(uniqueID);

            // send an update of the field's value to the newest subscriber
            var handler = this.Changed;
            // Without a Changed handler the subscription is still recorded, but no initial value
            // is sent.
            if (handler != null)
            {
                var val = accessor(this);
                handler(uniqueID, (val != null) ? new UpdateValue(val) : UpdateValues.WaitingForData);
            }

            return true;
        }

        /// <summary>
        /// Resolves aliases the same way AddSubscription does, so a subscription can be removed
        /// under any alias that maps to its property. Removing an ID or field that is not present
        /// does nothing.
        /// </summary>
        public void RemoveSubscription(RequestID uniqueID, String field)
        {
            field = Aliases.TryGetValue(field, out var alias) ? alias : field;
            List<RequestID> subscribers;
            if (_subscriptions.TryGetValue(field, out subscribers))
            {
                subscribers.Remove(uniqueID);
                // Dropping empty lists keeps OnPropertyChanged from looking up fields that no one
                // watches.
                if (subscribers.Count == 0)
                    _subscriptions.Remove(field);
            }
        }

        /// <summary>
        /// Unknown fields give UpdateValues.Error, while known fields whose value is null give
        /// WaitingForData, so callers can tell a bad name from missing data.
        /// </summary>
        public UpdateValue GetFieldValue(String field)
        {
            Func<Quote, object> accessor;
            if (Accessors.TryGetValue(Aliases.TryGetValue(field, out var alias) ? alias : field, out accessor))
            {
                var val = accessor(this);
                return (val != null) ? new UpdateValue(val) : UpdateValues.WaitingForData;
            }
            else
                return UpdateValues.Error;
        }


        /// <summary>
        /// DontDisplay keeps this property out of AllFields and the display-name aliases built by
        /// the static constructor.
        /// </summary>
        [DontDisplay]
        public bool HasSubscribers { get { return _subscriptions.Values.Any(s => s.Count > 0); } }
    }
}
