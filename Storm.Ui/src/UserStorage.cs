/*
 * Keeps two per-user JSON stores, the user settings and the quote default fields, and loads each
 * one lazily the first time its public property is read. Loading builds default content, runs an
 * initializer on it, then reads the file over those defaults, so a missing or partly unreadable
 * file still gives usable settings. After loading, the settings store drops default conversion
 * entries that lack required parts. Saving wraps the content in a UserDataStore envelope stamped
 * with the write time and version numbers, and writes it with up to three attempts. The private
 * nested classes fix the JSON shape, and most window preference classes forward their shared
 * values to one MutualSettings object held by UserSettings.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using QuadeRex;
using QuadeRex.Diagnostics;
using Ellevo.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Storm.Layout;
using VersionConverter = Newtonsoft.Json.Converters.VersionConverter;

namespace Storm.Ui {
    /// <summary>
    /// Not thread safe: the lazy store fields are checked and assigned without locking, so
    /// concurrent first access could load a store twice.
    /// </summary>
    internal class UserStorage {

        #region Store version properties

        /// <summary>
        /// Written into the envelope's FileVersion on every save of the user settings; a new
        /// Version instance is returned on each read.
        /// </summary>
        public static Version UserSettingsStoreVersion { get { return new Version(1, 0, 0, 0); } }

        public static Version QuoteFieldsStoreVersion { get { return new Version(1, 0, 0, 0); } }

        #endregion

        #region Settings Store

        /// <summary>
        /// Null until SettingsStore is first read; SaveUserSettings reads this field directly.
        /// </summary>
        private UserDataStore<UserSettings> _settingsStore;

        #endregion

        #region Quote Fields Store

        /// <summary>
        /// Null until QuoteFieldsStore is first read; SaveQuoteDefaultFields reads this field
        /// directly.
        /// </summary>
        private UserDataStore<QuoteDefaultFieldsProvider> _quoteFieldsStore;

        #endregion

        /// <summary>
        /// Resolves to Storm/UserSettings.json below the user file location; it is recomputed on
        /// every read.
        /// </summary>
        private string UserSettingsPath { get { return GetStorePath(__userSettingsStoreName); } }

        private string QuoteFieldsPath { get { return GetStorePath(__quoteDefaultFieldsStoreName); } }

        /// <summary>
        /// Loads the settings store on first access and then returns the cached instance; later
        /// reads skip both the load and the cleanup below.
        /// </summary>
        private UserDataStore<UserSettings> SettingsStore {
            get {
                // Wrapped in Lazy so the default UserSettings is only built when LoadStore asks
                // for fallback.Value.
                var lazyInitializer = new Lazy<UserSettings>(() => new UserSettings());

                if (_settingsStore == null) {

                    // InitializeSettings runs on the defaults before the file is read, so the
                    // shared-preference wiring is already in place when stored values are applied.
                    _settingsStore = LoadStore(UserSettingsPath, lazyInitializer, InitializeSettings);
                    // the settings in the conversion stuff may be invalid as the units may be invalid (see MV-91499), so we remove the issues here.
                    var conversionSettings = _settingsStore.Content.ConversionSettings;

                    // Each entry must have both a Currency and a Source; an entry missing either
                    // is removed. For example, three stored entries where one has a null Source
                    // leave two.
                    var currencyDefaults = conversionSettings.CurrencyConversionSettings.DefaultConversions;
                    // The keys are copied with ToArray because removing from a Dictionary while
                    // enumerating its live Keys collection throws InvalidOperationException.
                    foreach (var key in currencyDefaults.Keys.ToArray ()) {
                        if (!currencyDefaults.TryGetValue (key, out var conv) || conv.Currency == null || conv.Source == null) {
                            currencyDefaults.Remove (key);
                        }
                    }

                    // Unit defaults are kept only when UnitCode is set; the same
                    // snapshot-then-remove pattern applies.
                    var unitDefaults = conversionSettings.UnitConversionSettings.DefaultConversions;
                    foreach (var key in unitDefaults.Keys.ToArray ()) {
                        if (!unitDefaults.TryGetValue (key, out var conv) || conv.UnitCode == null) {
                            unitDefaults.Remove (key);
                        }
                    }
                    
                    // The counts are taken after cleanup, so they report the entries that
                    // survived, not the ones in the file.
                    __trace.TraceInformation ($"initialized {__userSettingsStoreName} store. \n\t- {currencyDefaults.Count} default currency conversions found\n\t- {unitDefaults.Count} default unit conversions found.");
                }

                return _settingsStore;
            }
        }

        /// <summary>
        /// Same lazy load-once pattern as SettingsStore; the initializer it passes does nothing, so
        /// the defaults are just a fresh provider with an empty dictionary.
        /// </summary>
        private UserDataStore<QuoteDefaultFieldsProvider> QuoteFieldsStore {
            get {
                var lazyInitializer = new Lazy<QuoteDefaultFieldsProvider>(() => new QuoteDefaultFieldsProvider());

                if (_quoteFieldsStore == null) {

                    _quoteFieldsStore = LoadStore(QuoteFieldsPath, lazyInitializer, InitializeQuoteFields);
                }
                return _quoteFieldsStore;
            }
        }

        /// <summary>
        /// The first read of this property triggers the load from disk; later reads return the same
        /// content object.
        /// </summary>
        public IUserSettings Settings { get { return SettingsStore.Content; } }

        /// <summary>
        /// The first read triggers loading the quote default fields file.
        /// </summary>
        public IQuoteDefaultFieldsProvider QuoteFieldsProvider { get { return QuoteFieldsStore.Content; } }

        /// <summary>
        /// Load and save both use this configuration, so enums, versions and tracked collections
        /// are read in the same form they were written.
        /// </summary>
        private static JsonSerializer MakeSerializer () {

            var serializer = new JsonSerializer ();
            // Enums are written as their names rather than numbers, and StringEnumConverter also
            // accepts names when reading.
            serializer.Converters.Add (new StringEnumConverter ());
            serializer.Converters.Add (new VersionConverter ());
            serializer.Converters.Add (new TrackedCollectionJsonConverter<FieldSetDefaultFields> ());
            serializer.Formatting = Formatting.Indented;
            return serializer;
        }

        /// <summary>
        /// Only the file name varies, and the ".json" extension is added here; for example
        /// "QuoteDefaultFields" becomes Storm/QuoteDefaultFields.json.
        /// </summary>
        private static string GetStorePath (string storeFileName) {
            // the file will always be written to a location within the users documents
            return MvEnvironment.GetUserFilePath (Path.Combine ("Storm", storeFileName + ".json"), tryCreateFoldersOnPath: true);
        }

        /// <summary>
        /// Always returns a store: the defaults when the file is missing or cannot be read,
        /// otherwise the defaults overlaid with whatever the file contains. A null or empty path
        /// throws before anything is built.
        /// </summary>
        private static UserDataStore<T> LoadStore<T> (string path, Lazy<T> fallback, Action<T> initializer = null) {

            path.ThrowIfNullOrEmpty (nameof (path));
            // the defaults first; the stored settings are then read over them
            var store = new UserDataStore<T> {
                Content = fallback.Value
            };
            // The initializer is optional; when present it sees only default content, because the
            // file has not been read yet.
            initializer?.Invoke (store.Content);

            var name = Path.GetFileNameWithoutExtension (path);
            __trace.TraceInformation ("Attempting to load the " + name + " store...");

            // The serializer is built per call, so the error handler attached below is scoped to
            // this load only.
            try {
                var serializer = MakeSerializer ();
                // Without this handler, the first bad member would abort the whole Populate and
                // send control to the generic catch.
                serializer.Error += OnDeserializingError;

                using (var textReader = new StreamReader (path)) {
                    using (var jsonReader = new JsonTextReader (textReader)) {
                        // Populate writes into the existing store object instead of creating a new
                        // one, which keeps the Content built above. If an exception escapes
                        // part-way, values already read stay in the content.
                        serializer.Populate (jsonReader, store);
                        __trace.TraceInformation ("Successfully loaded " + name + " store.");
                    }
                }
            } catch (FileNotFoundException) {
                // file not found so use defaults
                __trace.TraceInformation ("Store " + name + " not found.");
            } catch (Exception e){
                // probably corrupt file, again use defaults
                TraceSources.TraceError (__trace, $"Failed to deserialize store {name} due to: \n{e}");
            }
            // The returned store carries whatever Populate managed to read, including FileVersion
            // and StormVersion when the file had them.
            return store;
        }

        /// <summary>
        /// Marking the error handled makes Json.NET skip the failing member and keep reading the
        /// rest of the document; the member name and message fall back to "unknown" when absent.
        /// </summary>
        private static void OnDeserializingError (object sender, Newtonsoft.Json.Serialization.ErrorEventArgs args) {
            // Must be set for every error, or the exception propagates out of Populate.
            args.ErrorContext.Handled = true;
            TraceSources.TraceWarning (__trace, $"Deserialization issue with {args.ErrorContext.Member ?? "unknown"} member\nError: {args.ErrorContext.Error?.Message ?? "unknown"}");
        }

        /// <summary>
        /// Runs on freshly built default settings, before any file content is applied. The casts
        /// assume each Preferences object is the concrete type created by the settings'
        /// parameterless constructors.
        /// </summary>
        private static void InitializeSettings (UserSettings content) {

            // if the corresponding user settings were not found (login or settings file)
            // we have to initialize those with instances of this inner settings class
            // otherwise the usual WindowPreferences instances will be overridden by this instance
            // which we don't want

            ((QuoteWindowPreferences)content.QuoteWindowSettings.Preferences).SharedPreferences = content.SharedSettings;
            ((HistoryWindowPreferences) content.HistorySettings.Preferences).SharedPreferences = content.SharedSettings;
            ((TableWindowPreferences) content.TableSettings.Preferences).SharedPreferences = content.SharedSettings;
            ((OptionChainPreferences)content.OptionChainSettings.Preferences).SharedPreferences = content.SharedSettings;
            ((CurveWindowPreferences)content.CurveWindowSettings.Preferences).SharedPreferences = content.SharedSettings;
            ((CurveSeriesPreferences)content.CurveSeriesSettings.Preferences).SharedPreferences = content.SharedSettings;

            // these are the current defaults for the corresponding settings...
            var tsOptions = new PlainInsertTimeSeriesOptions ();
            // Only the options types are constructed here; their constructors supply the defaults
            // that are copied into the settings below.
            var quoteOptions = new InsertQuoteOptions ();
            var curveSeriesPrefs = new Storm.Ui.CurveSeriesPreferences ();

            // we need to initial with the latest defaults so that properties that are not stored in the user settings (and thus are not deserialized)
            // do not contain the wrong default (from the core module). So we copy the ones that are covered by the user settings onto a fresh object.

            content.SharedSettings.CopyMutualFrom (tsOptions);

            // Copied before the file is read, so a stored value replaces these defaults, and a
            // property missing from the file keeps them.
            content.QuoteSettings.Preferences.CopyFrom (quoteOptions);
            content.HistorySettings.Preferences.CopyFrom (tsOptions);
            content.CurveSettings.Preferences.CopyFrom (quoteOptions);

            var curveSeries = content.CurveSeriesSettings;
            // Only these two curve-series values are taken from a fresh CurveSeriesPreferences;
            // the others keep the values of the instance already in the settings.
            curveSeries.Preferences.CurveDatesInSeparateRow = curveSeriesPrefs.CurveDatesInSeparateRow;
            curveSeries.Preferences.HeaderOutputParts = curveSeriesPrefs.HeaderOutputParts;
        }

        private static void InitializeQuoteFields (QuoteDefaultFieldsProvider defaultFields) {
        }

        /// <summary>
        /// The store must already have been loaded through Settings, because the backing field is
        /// used as it is.
        /// </summary>
        public void SaveUserSettings () {
            Save (_settingsStore, UserSettingsPath, UserSettingsStoreVersion);
        }

        /// <summary>
        /// Same precondition as SaveUserSettings: QuoteFieldsProvider must have been read first.
        /// </summary>
        public void SaveQuoteDefaultFields () {
            Save (_quoteFieldsStore, QuoteFieldsPath, QuoteFieldsStoreVersion);
        }

        /// <summary>
        /// Mutates the in-memory store, so the stamped values stay on the object after the save.
        /// </summary>
        private static void PrepareForSave<T> (UserDataStore<T> store, Version fileVersion) {
            store.LastWriteTimeUtc = DateTime.UtcNow;
            store.FileVersion = fileVersion;
            // The version of the assembly that contains this code, not of the process entry
            // assembly.
            store.StormVersion = Assembly.GetExecutingAssembly ().GetName ().Version;
        }

        /// <summary>
        /// Makes up to three attempts and returns on the first success. Failures are never thrown
        /// to the caller; only the last exception is logged.
        /// </summary>
        private static void Save<T> (UserDataStore<T> store, string path, Version version) {
            var name = Path.GetFileNameWithoutExtension (path);
            __trace.TraceInformation ("Saving " + name + "...");
            Exception lastError = null;
            PrepareForSave (store, version);
            var serializer = MakeSerializer ();
            var watch = Stopwatch.StartNew ();
            // The stopwatch keeps running across attempts, so the logged time covers every try,
            // not just the successful one.
            for (var i = 0; i < 3; ++i) {
                try {
                    // FileMode.Create truncates an existing file, so each attempt rewrites the
                    // whole store from the start.
                    using (var file = new FileStream (path, FileMode.Create, FileAccess.Write)) {
                        // The writer is set to one tab per level, so the saved file is indented
                        // with tabs.
                        using (var textWriter = new JsonTextWriter (new StreamWriter (file)) {
                            Indentation = 1,
                            IndentChar = '\t'
                        }) {

                            serializer.Serialize (textWriter, store);
                            watch.Stop ();

                            // i counts from zero, so a success on the second attempt logs "after 2
                            // attempts".
                            if (i > 0) {
                                __trace.TraceInformation ($"Successfully saved {name} after {i + 1} attempts [{watch.Elapsed.TotalSeconds:0.##} s]");
                            } else {
                                __trace.TraceInformation ($"Successfully saved {name} [{watch.Elapsed.TotalSeconds:0.##} s]");
                            }

                            return;
                        }
                    }
                } catch (Exception e) {
                    // Only the most recent failure is kept; earlier exceptions are overwritten.
                    lastError = e;
                }
            }
            // Reached only when all three attempts failed; the file may be left truncated or
            // partly written.
            watch.Stop ();
            TraceSources.TraceError (__trace, $"Failed to save store {name} [{watch.Elapsed.TotalSeconds:0.##}].\nLast error:\n{lastError}");
        }

        /// <summary>
        /// Holds the values shared by the window preference classes; UserSettings writes one
        /// instance under "Shared", and InitializeSettings points the windows at it.
        /// </summary>
        private class MutualSettings : MutualPreferences {

            [JsonIgnore] // we store @FirstTime somewhere else for backwards compatibility homebrewed for now
            public bool FirstTime { get; set; }

            /// <summary>
            /// The JSON key differs from the property name; renaming the key would stop existing
            /// files from loading this value.
            /// </summary>
            [JsonProperty ("Layout")]
            public QuotesDirection QuotesDirection { get; set; }

            [JsonProperty ("HeaderStyle")]
            public ColumnDisplay ColumnDisplay { get; set; }

            [JsonProperty ("TimeZone")]
            public TimeZoneDisplay TimeZoneDisplay { get; set; }

            [JsonProperty ("KeepExistingFormatting")]
            public bool KeepExistingFormatting { get; set; }

            [JsonProperty ("ShowEmptyLineBelowHeader")]
            public bool ShowEmptyLineBelowHeader { get; set; }

            [JsonProperty ("Precision")]
            public SymbolPrecision Precision { get; set; }

        }

        /// <summary>
        /// Every shared property is JsonIgnore and forwards to SharedPreferences, so these values
        /// are written once under "Shared" instead of in each window's block.
        /// </summary>
        private abstract class WindowPreferences : MutualPreferences, IPropertyChangedNotifier {

            [JsonIgnore]
            public SymbolPrecision Precision { get { return SharedPreferences.Precision; } set { SharedPreferences.Precision = value; } }

            [JsonIgnore]
            public bool FirstTime { get { return SharedPreferences.FirstTime; } set { SharedPreferences.FirstTime = value; } }

            [JsonIgnore]
            public QuotesDirection QuotesDirection { get { return SharedPreferences.QuotesDirection; } set { SharedPreferences.QuotesDirection = value; } }

            [JsonIgnore]
            public ColumnDisplay ColumnDisplay { get { return SharedPreferences.ColumnDisplay; } set { SharedPreferences.ColumnDisplay = value; } }

            [JsonIgnore]
            public TimeZoneDisplay TimeZoneDisplay { get { return SharedPreferences.TimeZoneDisplay; } set { SharedPreferences.TimeZoneDisplay = value; } }

            [JsonIgnore]
            public bool KeepExistingFormatting { get { return SharedPreferences.KeepExistingFormatting; } set { SharedPreferences.KeepExistingFormatting = value; } }

            [JsonIgnore]
            public bool ShowEmptyLineBelowHeader { get { return SharedPreferences.ShowEmptyLineBelowHeader; } set { SharedPreferences.ShowEmptyLineBelowHeader = value; } }


            public event PropertyChangedEventHandler PropertyChanged;
            public void NotifyPropertyChanged (string propertyName = null) {
                PropertyChanged?.Invoke (this, new PropertyChangedEventArgs (propertyName));
            }

            /// <summary>
            /// Each instance starts with its own MutualSettings; InitializeSettings replaces it
            /// with the user's shared one, and until then changes do not reach the shared settings.
            /// </summary>
            internal MutualSettings SharedPreferences { get; set; } = new MutualSettings ();

        }

        /// <summary>
        /// Preferences has no setter, so loading fills the instance created in the constructor
        /// rather than replacing it.
        /// </summary>
        private class QuoteSettings : IQuoteSettings {

            public QuoteSettings () : this (new QuoteWindowPreferences ()) { }

            /// <summary>
            /// Unlike most of the other settings classes, this constructor does not reject a null
            /// preferences argument.
            /// </summary>
            public QuoteSettings (QuoteWindowPreferences preferences) {
                Preferences = preferences;
            }

            [JsonProperty ("Preferences")]
            public IInsertQuoteOptions Preferences { get; }
        }

        private class QuoteWindowPreferences : WindowPreferences, IInsertQuoteOptions {

            [JsonProperty("ContractPriceSelection")]
            public PriceSelection ContractPriceSelection { get; set; }

            [JsonProperty("UnderlyingPriceSelection")]
            public PriceSelection UnderlyingPriceSelection { get; set; }

            [JsonProperty("OptionCalculationModeCode")]
            public string OptionCalculationModelCode { get; set; }

            [JsonProperty("InterestRate")]
            public double? InterestRate { get; set; }

            [JsonProperty("OptionAnalyticsPrecision")]
            public SymbolPrecision OptionsAnalyticsPrecision { get; set; }
        }

        /// <summary>
        /// Both parts are get-only and are populated in place; null constructor arguments throw.
        /// </summary>
        private class HistoricSettings : IHistoricSettings {

            public HistoricSettings () : this (new HistoryWindowPreferences (), new HistoricDateOptions ()) { }

            public HistoricSettings (HistoryWindowPreferences preferences, HistoricDateOptions dateOptions) {

                preferences.ThrowIfNull (nameof (preferences));
                dateOptions.ThrowIfNull (nameof (dateOptions));

                Preferences = preferences;
                DateOptions = dateOptions;
            }

            [JsonProperty ("Preferences")]
            public IPreferences Preferences { get; }

            [JsonProperty ("DateOptions")]
            public IHistoryDateOptions DateOptions { get; }

        }

        /// <summary>
        /// Copying in either direction moves only DailyLastMode.
        /// </summary>
        private class HistoricDateOptions : IHistoryDateOptions {

            [JsonProperty("DailyLastMode")]
            public DailyLastMode DailyLastMode { get; set; }

            public void CopyFrom (IDateOptions dateOptions) {
                DailyLastMode = dateOptions.DailyLastMode;
            }

            public void CopyTo (DateOptions dateOptions) {
                dateOptions.DailyLastMode = DailyLastMode;
            }
        }

        /// <summary>
        /// Derives from HistoryPreferences rather than WindowPreferences, so the shared values are
        /// forwarded by hand in the overrides below.
        /// </summary>
        private class HistoryWindowPreferences : HistoryPreferences, IEquatable<HistoryWindowPreferences>, IPropertyChangedNotifier {

            #region JSON ignored properties

            /// <summary>
            /// Has no default value, unlike WindowPreferences; reading Precision, QuotesDirection
            /// or the other forwarded members before InitializeSettings assigns this throws
            /// NullReferenceException.
            /// </summary>
            [JsonIgnore]
            internal MutualSettings SharedPreferences { get; set; }

            #endregion

            #region JSON settings

            [JsonProperty("TimeSeriesOrder")]
            public override TimeSeriesOrder Order { get; set; }

            [JsonProperty("BlanksStrategy")]
            public override BlanksStrategy BlanksStrategy { get; set; }

            [JsonProperty("IncludeAverage")]
            public override bool IncludeAverage { get; set; }

            [JsonProperty("IncludeStdandardDeviation")]
            public override bool IncludeStandardDeviation { get; set; }

            [JsonProperty("IncludeMin")]
            public override bool IncludeMinimum { get; set; }

            [JsonProperty("IncludeMax")]
            public override bool IncludeMaximum { get; set; }

            [JsonProperty("UnitCurrencyAlwaysVisible")]
            public override bool UnitCurrencyAlwaysVisible { get; set; }

            [JsonProperty("ShowDates")]
            public override bool ShowDates { get; set; }

            [JsonProperty("ShowSymbolNameInHeader")]
            public override bool ShowSymbolNameInHeader { get; set; }

            [JsonProperty("ShowDescriptionsInHeader")]
            public override bool ShowDescriptionsInHeader { get; set; }

            [JsonProperty("StaticData")]
            public override StaticDataBehavior StaticData { get; set; }

            [JsonProperty("MarkStaticData")]
            public override bool MarkStaticData { get; set; }

            [JsonProperty("SkipWeekends")]
            public override bool SkipWeekendsWhenAggregating { get; set; }

            [JsonProperty("SettleForClose")]
            public override bool SettleForClose { get; set; }

            #region MutualPreferences JSON ignored

            [JsonIgnore]
            public override SymbolPrecision Precision {
                get {
                    return SharedPreferences.Precision;
                }

                set {
                    SharedPreferences.Precision = value;
                }
            }

            /// <summary>
            /// Unlike WindowPreferences, FirstTime is kept on this instance and is not forwarded to
            /// the shared settings.
            /// </summary>
            [JsonIgnore] // not saved (is applied on login)
            public override bool FirstTime { get; set; }

            [JsonIgnore] // the quotes that are seen in meta sheet go somewhere else...
            public override QuotesDirection QuotesDirection {

                get {
                    return SharedPreferences.QuotesDirection;
                }

                set {
                    SharedPreferences.QuotesDirection = value;
                }
            }

            [JsonIgnore] // copied from shared
            public override ColumnDisplay ColumnDisplay {
                get {
                    return SharedPreferences.ColumnDisplay;
                }

                set {
                    SharedPreferences.ColumnDisplay = value;
                }
            }

            [JsonIgnore]
            public override TimeZoneDisplay TimeZoneDisplay {
                get {
                    return SharedPreferences.TimeZoneDisplay;
                }

                set {
                    SharedPreferences.TimeZoneDisplay = value;
                }
            }

            [JsonIgnore]
            public override bool KeepExistingFormatting { get { return SharedPreferences.KeepExistingFormatting; } set { SharedPreferences.KeepExistingFormatting = value; } }

            [JsonIgnore]
            public override bool ShowEmptyLineBelowHeader { get { return SharedPreferences.ShowEmptyLineBelowHeader; } set { SharedPreferences.ShowEmptyLineBelowHeader = value; } }

            #endregion

            #endregion

            /// <summary>
            /// Two nulls are equal; a null and a non-null are not; otherwise value equality through
            /// Equals.
            /// </summary>
            public static bool operator == (HistoryWindowPreferences left, HistoryWindowPreferences right) =>
                left is null
                ? right is null
                : left.Equals (right);

            public static bool operator != (HistoryWindowPreferences left, HistoryWindowPreferences right) =>
                !(left == right);

            public event PropertyChangedEventHandler PropertyChanged;

            /// <summary>
            /// Any IPreferences with matching values counts as equal, whatever its concrete type; a
            /// non-IPreferences argument gives false.
            /// </summary>
            public override bool Equals (object obj) {
                return EqualsPreferences(obj as IPreferences);
            }

            public bool Equals (HistoryPreferences other) {
                return EqualsPreferences (other);
            }

            public bool Equals (HistoryWindowPreferences other) {
                return EqualsPreferences (other);
            }

            /// <summary>
            /// CloseAggregationMethod is compared in EqualsPreferences but not hashed; equal
            /// objects still hash alike, because every hashed member is also compared.
            /// </summary>
            public override int GetHashCode () {
                return HashCodeUtils.Combine (
                    Order.GetHashCode (),
                    BlanksStrategy.GetHashCode (),
                    IncludeAverage.GetHashCode (),
                    IncludeStandardDeviation.GetHashCode (),
                    IncludeMinimum.GetHashCode (),
                    IncludeMaximum.GetHashCode (),
                    UnitCurrencyAlwaysVisible.GetHashCode (),
                    ShowDates.GetHashCode (),
                    ShowSymbolNameInHeader.GetHashCode (),
                    ShowDescriptionsInHeader.GetHashCode (),
                    StaticData.GetHashCode (),
                    MarkStaticData.GetHashCode (),
                    SkipWeekendsWhenAggregating.GetHashCode (),
                    SettleForClose.GetHashCode (),
                    FirstTime.GetHashCode (),
                    QuotesDirection.GetHashCode (),
                    ColumnDisplay.GetHashCode (),
                    TimeZoneDisplay.GetHashCode (),
                    KeepExistingFormatting.GetHashCode (),
                    ShowEmptyLineBelowHeader.GetHashCode (),
                    Precision.GetHashCode ()
                );
            }

            public void NotifyPropertyChanged (string propertyName = null) {
                PropertyChanged?.Invoke (this, new PropertyChangedEventArgs (propertyName));
            }

            /// <summary>
            /// The forwarded members are read through SharedPreferences, so two instances that
            /// point at the same MutualSettings always agree on those.
            /// </summary>
            private bool EqualsPreferences (IPreferences other) =>
                other != null
                && Order == other.Order
                && BlanksStrategy == other.BlanksStrategy
                && IncludeAverage == other.IncludeAverage
                && IncludeStandardDeviation == other.IncludeStandardDeviation
                && IncludeMinimum == other.IncludeMinimum
                && IncludeMaximum == other.IncludeMaximum
                && UnitCurrencyAlwaysVisible == other.UnitCurrencyAlwaysVisible
                && ShowDates == other.ShowDates
                && ShowSymbolNameInHeader == other.ShowSymbolNameInHeader
                && ShowDescriptionsInHeader == other.ShowDescriptionsInHeader
                && StaticData == other.StaticData
                && MarkStaticData == other.MarkStaticData
                && SkipWeekendsWhenAggregating == other.SkipWeekendsWhenAggregating
                && CloseAggregationMethod == other.CloseAggregationMethod
                && SettleForClose == other.SettleForClose
                && FirstTime == other.FirstTime
                && QuotesDirection == other.QuotesDirection
                && ColumnDisplay == other.ColumnDisplay
                && TimeZoneDisplay == other.TimeZoneDisplay
                && KeepExistingFormatting == other.KeepExistingFormatting
                && ShowEmptyLineBelowHeader == other.ShowEmptyLineBelowHeader
                && Precision == other.Precision;

        }

        /// <summary>
        /// A null preferences argument throws; the get-only Preferences is populated in place on
        /// load.
        /// </summary>
        private class TableSettings : ITableSettings {

            public TableSettings () : this (new TableWindowPreferences()) { }

            public TableSettings (TableWindowPreferences preferences) {
                preferences.ThrowIfNull (nameof (preferences));
                Preferences = preferences;
            }

            [JsonProperty ("Preferences")]
            public ITablePreferences Preferences { get; }


        }

        private class ForwardCurveSettings : IForwardCurveSettings {

            public ForwardCurveSettings () : this (new CurveWindowPreferences ()) { }

            public ForwardCurveSettings (CurveWindowPreferences preferences) {
                preferences.ThrowIfNull (nameof (preferences));
                Preferences = preferences;
            }

            [JsonProperty ("Preferences")]
            public IInsertQuoteOptions Preferences { get; }
        }

        /// <summary>
        /// Adds three table-specific values to the forwarded shared ones; only these three are
        /// written in the table's "Preferences" block.
        /// </summary>
        private class TableWindowPreferences : WindowPreferences, ITablePreferences {

            #region JSON settings

            [JsonProperty ("BlanksStrategy")]
            public BlanksStrategy BlanksStrategy { get; set; }

            [JsonProperty ("IncludeInRefresh")]
            public bool IncludeInRefresh { get; set; }

            [JsonProperty ("SkipWeekends")]
            public bool SkipWeekends { get; set; }

            #endregion
        }

        private class CurveWindowPreferences : WindowPreferences, IInsertQuoteOptions {

            #region JSON settings

            [JsonProperty ("ContractPriceSelection")]
            public PriceSelection ContractPriceSelection { get; set; }

            [JsonProperty ("UnderlyingPriceSelection")]
            public PriceSelection UnderlyingPriceSelection { get; set; }

            [JsonProperty ("OptionCalculationModeCode")]
            public string OptionCalculationModelCode { get; set; }

            [JsonProperty ("InterestRate")]
            public double? InterestRate { get; set; }

            [JsonProperty ("OptionAnalyticsPrecision")]
            public SymbolPrecision OptionsAnalyticsPrecision { get; set; }

            #endregion

        }

        /// <summary>
        /// Preferences has no JsonProperty, but Json.NET still writes public properties by default,
        /// so it appears under its own name.
        /// </summary>
        private sealed class CurveSeriesSettings : ICurveSeriesSettings {

            public CurveSeriesSettings() : this(new CurveSeriesPreferences()) {
            }

            public CurveSeriesSettings (CurveSeriesPreferences preferences) {
                Preferences = preferences;
            }

            /// <summary>
            /// InitializeSettings casts this to CurveSeriesPreferences, which holds as long as the
            /// parameterless constructor is used.
            /// </summary>
            public ICurveSeriesPreferences Preferences { get; }
        }

        /// <summary>
        /// The JSON keys "TimeSeriesOrder" and "SkipWeekends" match keys used by other window
        /// blocks, but each block is stored under its own parent key.
        /// </summary>
        private class CurveSeriesPreferences : WindowPreferences, ICurveSeriesPreferences {

            [JsonProperty ("TimeSeriesOrder")]
            public TimeSeriesOrder TimeLineOrder { get; set; }

            [JsonProperty ("SkipWeekends")]
            public bool SkipWeekends { get; set; }

            [JsonProperty ("DatesInSeparateRow")]
            public bool CurveDatesInSeparateRow { get; set; }

            [JsonProperty ("BlanksStrategy")]
            public BlanksStrategy BlanksStrategy { get; set; }

            [JsonProperty ("HeaderParts")]
            public CurveSeriesHeaderOutputParts HeaderOutputParts { get; set; }

            [JsonProperty ("StaticData")]
            public StaticDataBehavior StaticData { get; set; }

            [JsonProperty ("MarkStaticData")]
            public bool MarkStaticData { get; set; }
        }

        /// <summary>
        /// A null preferences argument throws, as in the other settings wrappers.
        /// </summary>
        private class OptionChainSettings : IOptionChainSettings {

            // no specific preferences yet, but implemented for the sake of consistency and that might change anytime ;)

            public OptionChainSettings () : this (new OptionChainPreferences ()) { }

            public OptionChainSettings (IOptionChainPreferences preferences) {
                preferences.ThrowIfNull (nameof (preferences));
                Preferences = preferences;
            }

            [JsonProperty ("Preferences")]
            public IOptionChainPreferences Preferences { get; }
        }

        private class OptionChainPreferences : WindowPreferences, IOptionChainPreferences {

        }

        /// <summary>
        /// The property Preferenes is exposed under the JSON key "Preferences"; the key is what the
        /// file depends on.
        /// </summary>
        private class CalendarsSettings : ICalendarsSettings {

            public CalendarsSettings () : this (new CalendarsTableOptions ()) { }

            public CalendarsSettings (CalendarsTableOptions preferences) {
                preferences.ThrowIfNull (nameof (preferences));
                Preferenes = preferences;
            }

            [JsonProperty ("Preferences")]
            public ICalendarsTableOptions Preferenes { get; }
        }

        /// <summary>
        /// Dates are nullable and start as null, so the file omits nothing but stores null until a
        /// date is chosen.
        /// </summary>
        private class CalendarsTableOptions : ICalendarsTableOptions {
            // although there are lots, we just identify which settings to save here...

            [JsonProperty ("SelectedType")]
            public CalendarType SelectedType { get; set; }

            [JsonProperty ("ShowDescriptions")]
            public bool ShowDescriptions { get; set; }

            [JsonProperty ("ShowRelative")]
            public bool ShowRelative { get; set; }

            [JsonProperty ("StartDateCell")]
            public string StartDateCell { get; set; }

            [JsonProperty ("StartDate")]
            public DateTime? StartDate { get; set; }

            [JsonProperty ("EndDateCell")]
            public string EndDateCell { get; set; }

            [JsonProperty ("EndDate")]
            public DateTime? EndDate { get; set; }

            [JsonProperty("FieldsHeaderPlace")]
            public FieldsHeaderPlace FieldsHeaderPlace { get; set; }
        }

        private class SymbolPropertiesSettings : ISymbolPropertiesSettings {

            public SymbolPropertiesSettings () : this (new SymbolPropertiesPreferences ()) { }

            public SymbolPropertiesSettings (SymbolPropertiesPreferences preferences) {
                preferences.ThrowIfNull (nameof (preferences));
                Preferences = preferences;
            }

            [JsonProperty ("Preferences")]
            public ISymbolPropertiesPreferences Preferences { get; }
        }

        private class SymbolPropertiesPreferences : ISymbolPropertiesPreferences, IPropertyChangedNotifier {

            [JsonProperty("QuotesDirection")]
            public QuotesDirection QuotesDirection { get; set; }

            public event PropertyChangedEventHandler PropertyChanged;
            public void NotifyPropertyChanged (string propertyName = null) {
                PropertyChanged?.Invoke (this, new PropertyChangedEventArgs (propertyName));
            }
        }

        /// <summary>
        /// Keys map to UnitInfo entries; SettingsStore drops entries without a UnitCode after each
        /// load.
        /// </summary>
        private class UnitConversionSettings {

            [JsonProperty("ApplyAutomatically")]
            public bool ApplyConversionsAutomatically { get; set; }

            [JsonProperty ("Default")]
            public Dictionary<string, UnitInfo> DefaultConversions { get; init; } = new Dictionary<string, UnitInfo> ();
        }

        private class CurrencyConversionSettings {

            [JsonProperty ("ApplyAutomatically")]
            public bool ApplyConversionsAutomatically { get; set; }

            [JsonProperty ("Default")]
            public Dictionary<string, CurrencyInfo> DefaultConversions { get; } = new Dictionary<string, CurrencyInfo> ();
        }

        /// <summary>
        /// Both parts are get-only and created with the object, so loading fills them in place and
        /// they are never null.
        /// </summary>
        private class ConversionSettings {

            [JsonProperty("Units")]
            public UnitConversionSettings UnitConversionSettings { get; } = new UnitConversionSettings ();

            [JsonProperty ("Currencies")]
            public CurrencyConversionSettings CurrencyConversionSettings { get; } = new CurrencyConversionSettings ();
        }

        /// <summary>
        /// The interface-facing properties are JsonIgnore and forward to the JSON-backed properties
        /// further down, so each value appears once in the file.
        /// </summary>
        private class UserSettings : IUserSettings, IConversionSettings {

            #region JSON stuff

            /// <summary>
            /// Returns the live dictionary, so callers adding or removing entries change what the
            /// next save writes.
            /// </summary>
            [JsonIgnore]
            public IDictionary<string, CurrencyInfo> DefaultCurrencyConversions => ConversionSettings.CurrencyConversionSettings.DefaultConversions;

            [JsonIgnore]
            public IDictionary<string, UnitInfo> DefaultUnitConversions => ConversionSettings.UnitConversionSettings.DefaultConversions;

            #endregion

            /// <summary>
            /// The single MutualSettings instance that InitializeSettings hands to the window
            /// preferences.
            /// </summary>
            [JsonProperty("Shared")]
            public MutualSettings SharedSettings { get; init; } = new MutualSettings ();

            #region conversion properties

            [JsonIgnore]
            public bool ApplyCurrencyConversionAutomatically {

                get {
                    return ConversionSettings.CurrencyConversionSettings.ApplyConversionsAutomatically;
                }

                set {
                    ConversionSettings.CurrencyConversionSettings.ApplyConversionsAutomatically = value;
                }
            }

            [JsonIgnore]
            public bool ApplyUnitConversionAutomatically {

                get {
                    return ConversionSettings.UnitConversionSettings.ApplyConversionsAutomatically;
                }

                set {
                    ConversionSettings.UnitConversionSettings.ApplyConversionsAutomatically = value;
                }
            }

            #endregion

            #region window properties

            [JsonIgnore]
            public IQuoteSettings QuoteSettings { get { return QuoteWindowSettings; } }

            [JsonIgnore]
            public IHistoricSettings HistorySettings { get { return HistoryWindowSettings; } }

            [JsonIgnore]
            public ITableSettings TableSettings { get { return TableWindowSettings; } }

            [JsonIgnore]
            public IForwardCurveSettings CurveSettings { get { return CurveWindowSettings; } }

            [JsonIgnore]
            public ICurveSeriesSettings CurveSeriesSettings { get { return CurveSeriesWindowSettings; } }

            [JsonIgnore]
            public ICalendarsSettings CalendarsStorage { get { return CalendarsWindowSettings; } }

            [JsonIgnore]
            public IOptionChainSettings OptionChainSettings { get { return OptionChainWindowSettings; } }

            [JsonIgnore]
            public ISymbolPropertiesSettings SymbolPropertiesSettings { get { return SymbolPropertiesWindowSettings; } }

            #endregion

            #region JSON settings

            /// <summary>
            /// The top-level JSON keys (Quote, History, Table, and so on) are fixed by these
            /// attributes; renaming one orphans existing data under the old key.
            /// </summary>
            [JsonProperty ("Quote")]
            public QuoteSettings QuoteWindowSettings { get; init; } = new QuoteSettings ();

            [JsonProperty ("History")]
            public HistoricSettings HistoryWindowSettings { get; init; } = new HistoricSettings ();

            [JsonProperty ("Table")]
            public TableSettings TableWindowSettings { get; init; } = new TableSettings ();

            [JsonProperty ("Curve")]
            public ForwardCurveSettings CurveWindowSettings { get; init; } = new ForwardCurveSettings ();

            [JsonProperty ("CurveSeries")]
            public CurveSeriesSettings CurveSeriesWindowSettings { get; init; } = new CurveSeriesSettings();

            [JsonProperty ("Calendars")]
            public CalendarsSettings CalendarsWindowSettings { get; init; } = new CalendarsSettings ();

            [JsonProperty ("OptionChain")]
            public OptionChainSettings OptionChainWindowSettings { get; init; } = new OptionChainSettings ();

            [JsonProperty ("SymbolProperties")]
            public SymbolPropertiesSettings SymbolPropertiesWindowSettings { get; init; } = new SymbolPropertiesSettings ();

            /// <summary>
            /// Conversions are nested as Units and Currencies below this key, each with
            /// ApplyAutomatically and Default.
            /// </summary>
            [JsonProperty("Conversions")]
            public ConversionSettings ConversionSettings { get; init; } = new ConversionSettings ();

            #endregion

        }

        /// <summary>
        /// DefaultFields and Fields expose the same dictionary instance; only Fields is written,
        /// under the key "DefaultFields".
        /// </summary>
        private class QuoteDefaultFieldsProvider : IQuoteDefaultFieldsProvider {

            #region JSON ignored

            [JsonIgnore]
            public IDictionary<string, FieldSetDefaultFields> DefaultFields { get { return Fields; } }

            /// <summary>
            /// TrackedCollectionJsonConverter in MakeSerializer handles the FieldSetDefaultFields
            /// values.
            /// </summary>
            [JsonProperty ("DefaultFields")]
            public TrackedDictionary<string, FieldSetDefaultFields> Fields { get; set; } = new TrackedDictionary<string, FieldSetDefaultFields> (150 * 1024 * 1024);

            #endregion
        }

        /// <summary>
        /// The envelope around each stored file: the version stamps and write time sit beside
        /// Content, and PrepareForSave refreshes them before each write.
        /// </summary>
        private class UserDataStore<T> {

            public UserDataStore () { }

            public UserDataStore (Version fileVersion, Version stormVersion, T settings, DateTime lastWriteTimeUtc) {
                FileVersion = fileVersion;
                StormVersion = stormVersion;
                Content = settings;
                LastWriteTimeUtc = lastWriteTimeUtc;
            }

            public Version FileVersion { get; set; }

            public Version StormVersion { get; set; }

            public DateTime LastWriteTimeUtc { get; set; }

            /// <summary>
            /// Init-only, so after construction only deserialization can replace the content;
            /// LoadStore sets it from the fallback.
            /// </summary>
            public T Content { get; init; }
        }

        /// <summary>
        /// Used both as the file base name and in trace messages.
        /// </summary>
        private const string __userSettingsStoreName = "UserSettings";
        private const string __quoteDefaultFieldsStoreName = "QuoteDefaultFields";

        /// <summary>
        /// Every load, save and deserialization message of this class goes to this one source.
        /// </summary>
        private static readonly TraceSource __trace = TraceSources.New ("UserStore");

        private static readonly TimeSpan __retryWaitPeriod = TimeSpan.FromMilliseconds (500);
        private static readonly TimeSpan __retryWaitPeriodInc = TimeSpan.FromMilliseconds (500);

        /// <summary>
        /// Key names as they appear in the stored JSON; for example, IncludeStandardDeviation holds
        /// the same key as the JsonProperty on HistoryWindowPreferences.IncludeStandardDeviation.
        /// </summary>
        private static class PropNames {
            public const string QuotesDirection = "QuotesDirection";
            public const string TimeSeriesOrder = "TimeSeriesOrder";
            public const string SkipWeekends = "SkipWeekends";
            public const string DatesInSeparateRow = "DatesInSeparateRow";
            public const string BlanksStrategy = "BlanksStrategy";
            public const string IncludeAverage = "IncludeAverage";
            public const string IncludeMin = "IncludeMin";
            public const string IncludeMax = "IncludeMax";
            public const string IncludeStandardDeviation = "IncludeStdandardDeviation";
            public const string ColumnDisplay = "ColumnDisplay";
            public const string ShowDates = "ShowDates";
            public const string TimeZone = "TimeZone";
            public const string TableLayout = "Layout";
            public const string HeaderParts = "HeaderParts";
            public const string HeaderStyle = "HeaderStyle";
            public const string KeepExistingFormatting = "KeepExistingFormatting";
            public const string ShowEmptyLineBelowHeader = "ShowEmptyLineBelowHeader";
            public const string ShowDescriptionsInHeader = "ShowDescriptionsInHeader";
            public const string ShowSymbolNameInHeader = "ShowSymbolNameInHeader";
            public const string UnitCurrencyAlwaysVisible = "UnitCurrencyAlwaysVisible";
            public const string InterestRate = "InterestRate";
            public const string OptionAnalyticsPrecision = "OptionAnalyticsPrecision";
            public const string UnderlyingPriceSelection = "UnderlyingPriceSelection";
            public const string OptionCalculationModeCode = "OptionCalculationModeCode";
            public const string ContractPriceSelection = "ContractPriceSelection";
            public const string Precision = "Precision";
            public const string MarkStaticData = "MarkStaticData";
            public const string StaticData = "StaticData";
            public const string SettleForClose = "SettleForClose";
            public const string Preferences = "Preferences";
        }
    }
}
