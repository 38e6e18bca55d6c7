/*
 * Wraps one live market quote as a dynamic, data-bindable row object for a WPF grid. Setting
 * InputSymbol resolves the symbol through the connection's search facet, either at once or later
 * through a pending resolver. Refresh then opens a quote subscription together with price format,
 * symbol chain and option analytics subscriptions; this object disposes each one when it replaces
 * it. Columns are read by encoded bind path through a cached FieldMap of per-field formatters, and
 * view spec columns add tick direction, format, time zone and value mappings on top. Every change
 * reaches bindings through PropertyChanged, which goes silent once disposal begins.
 */
using QuadeRex;
using QuadeRex.Reflection;
using QuadeRex.Collections;
using Ellevo.Data;
using Ellevo.Data.TorriRix;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Dynamic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Data;
using static Ellevo.Data.QuoteViewDerivations;
using QuadeRex.Text;
using QuadeRex.Diagnostics;

namespace Ellevo.Windows.Controls.Data
{
	/// <summary>
	/// DynamicObject lets bindings ask for quote fields by name even though they are not declared
	/// properties. Equality is by reference, and the hash code is a per-instance id, so the two
	/// stay consistent.
	/// </summary>
	public class BindableQuote : DynamicObject, IDisposable, ICloneable, INotifyPropertyChanged, WithSynchronizationStatus
	{
		/// <summary>
		/// Raised once, after Dispose has torn everything down; Dispose does not clear it, so
		/// handlers still receive it.
		/// </summary>
		public event Action<BindableQuote> Disposed;
		public bool IsDisposing => _disposeState == DS_Disposing;
		public bool IsDisposed => _disposeState >= DS_Disposed;
		protected bool IsAlive => _disposeState == DS_Alive;

		/// <summary>
		/// Moves only forward, from Alive to Disposing to Disposed. IsAlive gates every
		/// notification and every Update* resubscription, so setters that run during teardown
		/// neither raise events nor open new subscriptions.
		/// </summary>
		int _disposeState = DS_Alive;
		const int DS_Alive = 0;
		const int DS_Disposing = 1;
		const int DS_Disposed = 2;

		/// <summary>
		/// Runs the teardown, then suppresses finalization.
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Acts only on the first call with disposing set; later calls find the state past Alive
		/// and do nothing.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (disposing && _disposeState == DS_Alive)
			{
				// The state is switched before the setters below run. Their NotifyPropertyChanged
				// calls and the IsAlive checks in UpdateAnalyticsSub and similar methods then see
				// a dead object, so nulling the quote cannot start a new analytics subscription.
				_disposeState = DS_Disposing;
				try
				{
					_settings.PropertyChanged -= OnSharedSettingsPropertyChanged;
					ClearResolutionResult();
					LiveChainSymbols = null;
					PriceFormat = null;
					Analytics = null;
					// The Quote setter unhooks and disposes the current quote and also resets the
					// view spec and the field map.
					Quote = null;
					// Clearing these delegates releases every subscriber, including this
					// instance's own OnViewSpecLoaded handler.
					SymbolChainChanged = null;
					PropertyChanged = null;
					SymbolChanged = null;
					ViewSpecLoaded = null;
				}
				finally
				{
					// Finally set the disposed state
					_disposeState = DS_Disposed;
				}
				// Runs only if the try block completed; an exception thrown there still leaves the
				// state at Disposed but skips the Disposed event.
				OnDisposed();
			}
		}

		protected virtual void OnDisposed() => Disposed?.Invoke(this);

		/// <summary>
		/// Builds the entity used as the subscription key. For a parametrized symbol it keeps only
		/// parameters whose IsSignificant() is true and that are not QuoteChainItemInfo. For
		/// example, three parameters, one of them chain info, yield a replacement entity with two.
		/// When nothing is dropped, the original instance is returned.
		/// </summary>
		private static SymbolEntity GetSubscriptionEntity(SymbolEntity entity)
		{
			var parametrizedSymbolEntity = entity as ParametrizedSymbolEntity;
			if (parametrizedSymbolEntity.IsNonEmpty())
			{
				var filteredParameters = new List<Parameter>(parametrizedSymbolEntity.Count);
				foreach (var parameter in parametrizedSymbolEntity)
				{
					if (parameter.IsSignificant() &&
					    !(parameter is QuoteChainItemInfo))
					{
						filteredParameters.Add(parameter);
					}
				}

				// A smaller count means something was filtered out, and only then is a new entity
				// built.
				if (filteredParameters.Count < parametrizedSymbolEntity.Count)
				{
					return parametrizedSymbolEntity.ReplaceParameters(filteredParameters);
				}
			}

			return entity;
		}

		#region Const Declarations

		/// <summary>
		/// Appended to a column's bind path to ask for its tick direction instead of its value; for
		/// example, "Last_TickDirection" is answered from the direction tables by TryGetMember.
		/// </summary>
		public const string TickDirectionSuffix = "_TickDirection";
		/// <summary>
		/// Returned by ToString and, by default, by GetShortText when there is neither a quote
		/// symbol nor an input symbol.
		/// </summary>
		public const string EmptyQuoteString = "<empty>";

		/// <summary>
		/// Each converter takes a BindableQuote or a raw value, tests the quote's InputSymbol or
		/// the value against the entity type, and returns a bool.
		/// </summary>
		public static readonly IValueConverter IsGroupConverter = new IsEntityTypeConverter<GroupEntity>();
		public static readonly IValueConverter IsFormulaConverter = new IsEntityTypeConverter<FormulaEntity>();
		public static readonly IValueConverter IsSymbolConverter = new IsEntityTypeConverter<SingleSymbolEntity>();

		public static readonly IValueConverter IsChainUnderlierConverter =
			new IsEntityTypeConverter<ChainUnderlierEntity>();

		public static readonly IValueConverter IsSubscribableConverter = new IsEntityTypeConverter<Subscribable>();

		public static readonly IValueConverter IsParametrizedSymbolConverter =
			new IsEntityTypeConverter<ParametrizedSymbolEntity>();

		/// <summary>
		/// The inverted form yields true for anything that is not a ParametrizedSymbolEntity,
		/// including a null symbol.
		/// </summary>
		public static readonly IValueConverter IsNotParametrizedSymbolConverter =
			new IsEntityTypeConverter<ParametrizedSymbolEntity>(true);

		#endregion

		#region Fields And Backing Store

		/// <summary>
		/// Shared by every instance built with the parameterless constructor. No handler is
		/// attached to it, so changes to it are never seen by those instances.
		/// </summary>
		private static readonly BindableQuoteSharedSettings DummySharedSettings = new BindableQuoteSharedSettings()
		{
			HeatMapMode = HeatMapMode.None, TimeDisplay = TimeDisplay.Local
			// All the settings will be false or zero or default.
		};

		private MarketConnection _connection;
		private SymbolEntity _symbol;
		/// <summary>
		/// True once the symbol is known good or needs no resolution (null or group). While false,
		/// ResolvedInputSymbol reads as null.
		/// </summary>
		private bool _isResolved;
		/// <summary>
		/// Set from the resolver's verdict, either synchronously in TryResolveSymbol or through
		/// OnSymbolResolutionCompleted.
		/// </summary>
		private bool _isValid;
		/// <summary>
		/// Non-null only while an asynchronous resolution is pending;
		/// OnSymbolResolutionPropertyChanged is attached to it for that time.
		/// </summary>
		private SymbolResolutionResult _resolutionResult;
		private bool _isLoadedFromWorkspace;
		private string _errorMessage;
		private SynchronizationStatus _status;
		protected Quote _quote;
		protected QuoteViewSpec _quoteViewSpec;
		private OptionAnalytics _analytics;
		protected LivePriceFormat _priceFormat;
		/// <summary>
		/// Holds a chain subscription only until it becomes stable. At that point its list moves
		/// into _chainSymbolsList and the subscription is disposed and nulled.
		/// </summary>
		private LiveSymbolChainSymbols _chainSymbolsSub;
		private IReadOnlyListEx<SymbolEntity> _chainSymbolsList;
		private QuoteChainPosition _chainPosition;
		private readonly IBindableQuoteSharedSettings _settings;
		/// <summary>
		/// Taken from an interlocked increment of the static counter, so each instance gets a
		/// distinct value even when built on several threads. It serves as both Id and hash code.
		/// </summary>
		private readonly int _uniqueId;
		private static int _uniqueIdCounter;

		private static readonly Dictionary<string, string> __numericPropertyNamesMap = new Dictionary<string, string>();

		/// <summary>
		/// Static cache shared by all instances, keyed by the ordered field list. It is accessed
		/// only under the lock in GetPerFieldList, and nothing in this class removes entries.
		/// </summary>
		private static readonly Dictionary<FieldList, FieldMap> _fieldListCache = new Dictionary<FieldList, FieldMap>();

		/// <summary>
		/// Filled once by the static constructor and read by TryGetFieldInfo and
		/// UpdateLocalNumericPropertiesList.
		/// </summary>
		private static readonly Dictionary<string, BindableQuoteFieldInfo> __localProperties;

		/// <summary>
		/// Registers every public instance property declared directly on BindableQuote that carries
		/// FieldDataTypeAttribute. The family comes from BindableQuoteFieldFamilyAttribute, or is
		/// General when that attribute is absent. For example, ImpVol is registered as (ImpVol,
		/// String, OptionAnalytics) and TheoVal as (TheoVal, Double, OptionAnalytics). Properties
		/// added by subclasses are not scanned.
		/// </summary>
		static BindableQuote()
		{
			// Get all the properties decorated as BindableQuote fields
			var dynLocalProperties = typeof(BindableQuote).GetProperties(BindingFlags.Public |
				BindingFlags.Instance | BindingFlags.DeclaredOnly);

			__localProperties = new Dictionary<string, BindableQuoteFieldInfo>();
			foreach (var prop in dynLocalProperties)
			{
				if (prop.GetCustomAttributes(typeof(FieldDataTypeAttribute), false).FirstOrDefault() is
				    FieldDataTypeAttribute dataTypeAttrib)
				{
					if (prop.GetCustomAttributes(typeof(BindableQuoteFieldFamilyAttribute),
						false).FirstOrDefault() is BindableQuoteFieldFamilyAttribute fieldFamilyAttrib)
					{
						__localProperties[prop.Name] =
							new BindableQuoteFieldInfo(prop.Name, dataTypeAttrib.DataType, fieldFamilyAttrib.FieldFamily);
					}
					else
					{
						__localProperties[prop.Name] = new BindableQuoteFieldInfo(prop.Name, dataTypeAttrib.DataType,
							BindableQuoteFieldFamily.General);
					}
				}
			}
		}

		/// <summary>
		/// Replaced as a whole whenever the quote or its field set changes, and reset to Empty when
		/// there is no quote.
		/// </summary>
		protected BindableQuote.FieldMap _fieldMap = FieldMap.Empty;

		#region Derived Properties Logic

		/// <summary>
		/// Maps a source field to the fields it is compared with in order to derive tick
		/// directions. It is rebuilt on every view spec load.
		/// </summary>
		private readonly Dictionary<Field, HashSet<Field>> _tickerCalculations =
			new Dictionary<Field, HashSet<Field>>();

		/// <summary>
		/// Maps each (field, compareField) pair to the column names that receive the computed
		/// direction. The first name stands for the pair in UpdateTickDirection and
		/// TryGetFirstNetChangeIndicator.
		/// </summary>
		private readonly Dictionary<(Field Field, Field CompareField), IList<string>> _tickerCalculationMappings =
			new Dictionary<(Field Field, Field CompareField), IList<string>>();

		/// <summary>
		/// Holds the current direction per column name. Only names already present here can be
		/// updated by SetTickDirection.
		/// </summary>
		private readonly Dictionary<string, TickDirection> _tickDirections = new Dictionary<string, TickDirection>();

		#endregion

		/// <summary>
		/// Maps a column bind path to a format string from the view spec's CustomFormatting. That
		/// string takes priority over the shared settings' price format override.
		/// </summary>
		private readonly Dictionary<string, string> _responseFormats = new Dictionary<string, string>();
		/// <summary>
		/// Columns listed here and in the next map are returned adjusted for the TimeDisplay
		/// setting and the publisher time zone, instead of going through a formatter.
		/// </summary>
		private readonly Dictionary<string, Field<DateTime?>> _dateMappings = new Dictionary<string, Field<DateTime?>>();

		private readonly Dictionary<string, Field<TimeOfDay?>> _timeOfDayMappings =
			new Dictionary<string, Field<TimeOfDay?>>();

		/// <summary>
		/// Per column, maps a formatted string result to the replacement text to display.
		/// </summary>
		private readonly Dictionary<string, IDictionary<string, string>> _valueMappings =
			new Dictionary<string, IDictionary<string, string>>();

		#endregion

		#region Constructors

		public BindableQuote()
		{
			_uniqueId = Interlocked.Increment(ref _uniqueIdCounter);
			_settings = DummySharedSettings;
			// Attached in every constructor, before any outside code can subscribe. Delegates run
			// in subscription order, so the mapping tables are rebuilt before external
			// ViewSpecLoaded handlers run.
			ViewSpecLoaded += OnViewSpecLoaded;
		}

		/// <summary>
		/// Settings must be non-null, because their PropertyChanged is subscribed at once; Dispose
		/// removes this handler again.
		/// </summary>
		public BindableQuote(IBindableQuoteSharedSettings settings)
		{
			_uniqueId = Interlocked.Increment(ref _uniqueIdCounter);
			_settings = settings;
			_settings.PropertyChanged += OnSharedSettingsPropertyChanged;
			ViewSpecLoaded += OnViewSpecLoaded;
		}

		public BindableQuote(MarketConnection marketConnection, IBindableQuoteSharedSettings settings) : this(settings) =>
			_connection = marketConnection;

		public BindableQuote(MarketConnection marketConnection, IBindableQuoteSharedSettings settings,
			bool isLoadedFromWorkspace) : this(marketConnection, settings) => _isLoadedFromWorkspace = isLoadedFromWorkspace;

		/// <summary>
		/// A read-once flag: it returns true on the first call after construction with the flag
		/// set, and false on every call after that.
		/// </summary>
		public bool IsLoadedFromWorkspace()
		{
			if (_isLoadedFromWorkspace)
			{
				_isLoadedFromWorkspace = false; //should only be true once on initial load
				return true;
			}

			return false;
		}

		#endregion

		#region Properties

		public object Tag { get; set; }

		/// <summary>
		/// Any different connection reference triggers Refresh, which rebuilds all subscriptions
		/// for the current symbol without running resolution again.
		/// </summary>
		public MarketConnection Connection
		{
			get => _connection;
			set
			{
				if (!ReferenceEquals(value, _connection))
				{
					_connection = value;
					Refresh();
				}
			}
		}

		/// <summary>
		/// The setter follows one of three paths. An equal symbol does nothing. Two parametrized
		/// symbols with equal significant parameters swap the stored object and notify, without
		/// resubscribing or raising SymbolChanged. Any other symbol is resolved again from scratch.
		/// </summary>
		public SymbolEntity InputSymbol
		{
			get => _symbol;
			set
			{
				if (SymbolEntity.Equals(_symbol, value)) return;

				if (_symbol is ParametrizedSymbolEntity oldParams && value is ParametrizedSymbolEntity newParams &&
				    ParameterHelpers.EqualsSignificantParameters(oldParams, newParams))
				{
					_symbol = value;
					NotifyAllPropertiesChanged();
					return;
				}

				// The flag is cleared first, so only TryResolveSymbol can set it back. oldSymbol
				// is captured before that call, because the call may replace _symbol with the
				// resolved form.
				_isResolved = false;
				var oldSymbol = _symbol;
				_symbol = value;
				// Synchronous completion refreshes subscriptions at once. A pending resolution
				// clears every subscription, the quote included, until
				// OnSymbolResolutionPropertyChanged finishes the work.
				if (TryResolveSymbol(_symbol))
					Refresh();
				else
					Clear();

				OnSymbolChanged(oldSymbol, value, _isResolved);
				// Chain info is compared between the old and new entities. OnChainItemInfoChanged
				// also sets _chainPosition from the new value.
				OnChainItemInfoChanged(TryGetChainInfo(oldSymbol), TryGetChainInfo(_symbol));
				NotifyAllPropertiesChanged();
			}
		}

		/// <summary>
		/// Reads null until resolution has succeeded. Assigning to it bypasses the search facet: a
		/// non-null value is adopted as resolved and refreshed.
		/// </summary>
		public SymbolEntity ResolvedInputSymbol
		{
			get => !_isResolved ? null : _symbol;
			set
			{
				var isResolvedNow = value is not null;
				// For the same symbol, only the resolved flag can change, and only the two
				// flag-related properties are notified.
				if (SymbolEntity.Equals(_symbol, value))
				{
					if (isResolvedNow != _isResolved)
					{
						_isResolved = isResolvedNow;
						NotifyPropertyChanged(IsResolvedArgs);
						NotifyPropertyChanged(ResolvedInputSymbolArgs);
					}

					return;
				}

				_isResolved = isResolvedNow;
				var oldSymbol = _symbol;
				// A null value that differs from the current symbol leaves _symbol in place. Only
				// the flag becomes false and the events report null as the new symbol.
				if (isResolvedNow)
				{
					_symbol = value;
					Refresh();
				}

				OnSymbolChanged(oldSymbol, value, _isResolved);
				OnSymbolResolutionCompleted(oldSymbol, value, _isResolved);
				OnChainItemInfoChanged(TryGetChainInfo(oldSymbol), TryGetChainInfo(_symbol));
				NotifyAllPropertiesChanged();
			}
		}

		public bool IsResolved => _isResolved;

		public bool IsValid => _isValid;

		public static readonly PropertyChangedEventArgs StatusArgs = new PropertyChangedEventArgs("Status");

		/// <summary>
		/// Set only through UpdateStatusProperties. A change also raises SymbolName.
		/// </summary>
		public SynchronizationStatus Status
		{
			get => _status;
			private set
			{
				if (value != _status)
				{
					_status = value;
					NotifyPropertyChanged(StatusArgs);
					NotifyPropertyChanged(SymbolNamePropertyArgs);
				}
			}
		}

		/// <summary>
		/// Static argument instances are reused for every notification, so raising them allocates
		/// nothing.
		/// </summary>
		public static readonly PropertyChangedEventArgs InputSymbolArgs = new PropertyChangedEventArgs("InputSymbol");
		public static readonly PropertyChangedEventArgs IsResolvedArgs = new PropertyChangedEventArgs("IsResolved");

		public static readonly PropertyChangedEventArgs ResolvedInputSymbolArgs =
			new PropertyChangedEventArgs("ResolvedInputSymbol");

		public static readonly PropertyChangedEventArgs ChainSymbolsArgs = new PropertyChangedEventArgs("ChainSymbols");
		public static readonly PropertyChangedEventArgs IsChainItemArgs = new PropertyChangedEventArgs("IsChainItem");

		public static readonly PropertyChangedEventArgs PriceFormatterArgs =
			new PropertyChangedEventArgs("PriceFormatter");

		protected internal static readonly PropertyChangedEventArgs ConversionsArgs =
			new PropertyChangedEventArgs("Conversions");

		protected internal static readonly PropertyChangedEventArgs ErrorMessageArgs =
			new PropertyChangedEventArgs("ErrorMessage");

		public static readonly PropertyChangedEventArgs SymbolNamePropertyArgs =
			new PropertyChangedEventArgs("SymbolName");

		protected internal static readonly PropertyChangedEventArgs ChainPositionArgs =
			new PropertyChangedEventArgs(nameof(ChainPosition));

		/// <summary>
		/// Follows the TickDirectionSuffix naming, so it targets the tick direction member of the
		/// "NCI" column.
		/// </summary>
		public static readonly PropertyChangedEventArgs NetChangeIndicatorPropertyArgs =
			new PropertyChangedEventArgs("NCI_TickDirection");

		protected internal static readonly PropertyChangedEventArgs UserCommentArgs =
			new PropertyChangedEventArgs("UserComment");

		[FieldDataType(FieldDataType.String)]
		public bool IsChainItem => ChainItemInfo is not null;

		/// <summary>
		/// Turns a field name into a bind path. Each '.' and '/' becomes '_', since WPF binding
		/// paths treat those characters as separators. A value type, when given, is appended as
		/// "_Type_". For example, "Bid.Size" with FieldValueType.String gives "Bid_Size_String_",
		/// and "Last" with no type comes back as the same string instance without allocating.
		/// </summary>
		public static string EncodeBindPath(
			string path,
			FieldValueType? fieldValueType)
		{
			StringBuilder sb = null;
			foreach (var c in _specialChars)
			{
				if (path.IndexOf(c) > -1)
				{
					// The builder is created only when a replacement is needed, so names without
					// special characters allocate nothing.
					if (sb == null) sb = new StringBuilder(path);
					sb.Replace(c, '_');
				}
			}

			if (fieldValueType != null)
			{
				if (sb == null)
					return $"{path}_{fieldValueType.Value}_";

				sb.Append($"_{fieldValueType.Value}_");
			}

			return sb?.ToString() ?? path;
		}

		private static readonly char[] _specialChars = { '.', '/' };

		/// <summary>
		/// Only a SingleSymbolEntity receives the info, and it is changed in place. Other entity
		/// kinds are left alone and the method returns false.
		/// </summary>
		private static bool SetSymbolChainParameter(SymbolEntity symbol, QuoteChainItemInfo info)
		{
			if (symbol is SingleSymbolEntity ss)
			{
				ss.Set(info);
				return true;
			}

			return false;
		}

		private static bool RemoveChainInfoParameter(SymbolEntity symbol) =>
			symbol is ParametrizedSymbolEntity params_ && params_.Remove<QuoteChainItemInfo>();

		public QuoteChainItemInfo ChainItemInfo => TryGetChainInfo(_symbol);

		/// <summary>
		/// Removes the chain info parameter from the current symbol in place, without building a
		/// new entity. SymbolChanged is therefore not raised; only the chain info event and the two
		/// chain properties are.
		/// </summary>
		public void ClearChainInfo()
		{
			var info = TryGetChainInfo(_symbol);

			if (info is not null)
			{
				RemoveChainInfoParameter(_symbol);
				// Set directly as well, because OnChainItemInfoChanged updates the position only
				// while the object is alive.
				_chainPosition = QuoteChainPosition.None;
				OnChainItemInfoChanged(info, null);
				NotifyPropertyChanged(IsChainItemArgs);
				NotifyPropertyChanged(ChainPositionArgs);
			}
		}

		/// <summary>
		/// The encoded key under which the description formatter sits in the field map.
		/// TryGetDynamicMemberValue also accepts it as a member name.
		/// </summary>
		private static readonly string _descriptionFieldNameWithType = EncodeBindPath(Fields.Description.Name, FieldValueType.String);

		/// <summary>
		/// The shared ShowSymbolDescription setting switches this between the description text and
		/// the plain symbol text.
		/// </summary>
		public string SymbolName => _settings.ShowSymbolDescription ? GetDescription() : SymbolNameDirect;

		/// <summary>
		/// Prefers the quote's Symbol field, then the input symbol's text, then an empty string.
		/// </summary>
		protected string SymbolNameDirect => _quote is not null ? _quote.Get(Fields.Symbol) :
			_symbol is not null ? _symbol.ToString() :
			string.Empty;

		private static readonly string _underlierFieldNameWithType = EncodeBindPath(Ellevo.Data.TorriRix.SpecialFields.Legacy.Underlier.Name, FieldValueType.String);
		private static readonly string _percentChangeFieldNameWithType = EncodeBindPath("Percent Change", FieldValueType.FixedPointNumber);

		/// <summary>
		/// Compares ordinally, so null and an empty string count as different and trigger a
		/// notification.
		/// </summary>
		public string ErrorMessage
		{
			get => _errorMessage;
			private set
			{
				if (!string.Equals(value, _errorMessage))
				{
					_errorMessage = value;
					NotifyPropertyChanged(ErrorMessageArgs);
				}
			}
		}

		public string Conversions => GetConversions(_symbol as ParametrizedSymbolEntity);

		/// <summary>
		/// Reads and writes the UserComment parameter of a parametrized symbol. For any other
		/// symbol kind the setter does nothing.
		/// </summary>
		public string UserComment
		{
			get => GetUserComment(_symbol as ParametrizedSymbolEntity);
			set
			{
				if (_symbol is ParametrizedSymbolEntity paramsEntity)
				{
					var userComment = GetUserComment(paramsEntity);
					if (!String.Equals(value, userComment))
					{
						// An empty or null value removes the parameter; any other value replaces
						// it. The entity is changed in place.
						if (String.IsNullOrEmpty(value))
							paramsEntity.Remove<UserComment>();
						else
							paramsEntity.Set(new UserComment(value));
						// SymbolChanged is raised with the same entity as both old and new symbol,
						// so listeners learn that its parameters changed.
						OnSymbolChanged(_symbol, _symbol, _isResolved);
						NotifyPropertyChanged(UserCommentArgs);
					}
				}
			}
		}

		public bool IsOption => Quote is {} quote && SecurityTypes.IsOption(quote);
		public string SecurityType => _quote?.Get(Fields.SecurityType);

		public TimeZoneInfo PublisherTimeZone => _quote?.Get(Fields.PublisherTimeZone);

		/// <summary>
		/// Looks up the "Percent Change" column encoded as FixedPointNumber. It converts only a
		/// FixedPoint field to double, and returns null when there is no quote, no such field,
		/// another field type or no value.
		/// </summary>
		public double? PercentChangeValue
		{
			get
			{
				if (_quote is not null)
				{
					var pcField = _fieldMap[_percentChangeFieldNameWithType]?.Field;
					if (pcField is not null)
					{
						if (pcField is Field<FixedPoint?> floatingPoint)
						{
							var pc = _quote?.Get(floatingPoint);
							return pc.HasValue ? (double?) (double) pc.Value : null;
						}
					}
				}

				return null;
			}
		}

		/// <summary>
		/// Compares by reference. It notifies the binding first and then raises SymbolChainChanged
		/// with the old and new lists.
		/// </summary>
		public IReadOnlyListEx<SymbolEntity> ChainSymbols
		{
			get => _chainSymbolsList;
			private set
			{
				if (!ReferenceEquals(value, _chainSymbolsList))
				{
					var oldChain = _chainSymbolsList;
					_chainSymbolsList = value;
					NotifyPropertyChanged(ChainSymbolsArgs);
					OnChainSymbolsChanged(oldChain, _chainSymbolsList);
				}
			}
		}

		public QuoteChainPosition ChainPosition
		{
			get => _chainPosition;
			set
			{
				if (value != _chainPosition)
				{
					_chainPosition = value;
					NotifyPropertyChanged(ChainPositionArgs);
				}
			}
		}

		/// <summary>
		/// Unknown property names read as None.
		/// </summary>
		public TickDirection GetTickDirection(string propertyName)
		{
			if (!_tickDirections.TryGetValue(propertyName, out var tickDirection))
			{
				return TickDirection.None;
			}

			return tickDirection;
		}

		/// <summary>
		/// Only updates names already registered by AddTickMapping, and ignores None, so a cell
		/// keeps its last Up or Down while values are zero or unavailable. For example, "NCI" going
		/// from Up to Down raises "NCI", while Down to None changes nothing.
		/// </summary>
		public void SetTickDirection(string propertyName, TickDirection newTickDirection)
		{
			if ((newTickDirection != TickDirection.None)
			    && _tickDirections.TryGetValue(propertyName, out var tickDirection)
			    && (newTickDirection != tickDirection))
			{
				_tickDirections[propertyName] = newTickDirection;
				NotifyPropertyChanged(new PropertyChangedEventArgs(propertyName));
			}
		}

		/// <summary>
		/// Scans only the pairs compared against zero. As soon as a pair's column list contains
		/// "NCI", it returns that pair's direction, read through the first column name. Otherwise
		/// it returns the direction of the last zero pair visited in dictionary order, or None when
		/// there is none.
		/// </summary>
		public TickDirection TryGetFirstNetChangeIndicator()
		{
			TickDirection? tickDir = null;
			foreach (var (field, fields) in _tickerCalculations)
			{
				foreach (var compareField in fields)
				{
					if (compareField == Fields.SpecialFieldValue_Zero &&
					    _tickerCalculationMappings.TryGetValue((field, compareField),
						    out var propertyNames) && propertyNames.Count > 0)
					{
						tickDir = GetTickDirection(propertyNames[0]);
						if (propertyNames.Contains("NCI"))
						{
							return tickDir.Value;
						}
					}
				}
			}

			return tickDir ?? TickDirection.None;
		}

		/// <summary>
		/// Returns null for bind paths the current field map does not know; the dummy formatter
		/// marks such a miss.
		/// </summary>
		public Field TryGetField(string fieldName)
		{
			var formatter = _fieldMap[fieldName];
			return formatter != FieldFormatter.DummyFormatter ? formatter.Field : null;
		}

		/// <summary>
		/// Returns default(T) when there is no quote.
		/// </summary>
		public T Get<T>(Field<T> field) => _quote is null ? default(T) : _quote.Get(field);

		[FieldDataType(FieldDataType.String)]
		[BindableQuoteFieldFamily(BindableQuoteFieldFamily.OptionAnalytics)]
		public string ImpVol => _analytics is null
			? null
			: GetFormattedTheoValue(_analytics.ImpVol, "0.00", 100.0);

		[FieldDataType(FieldDataType.String)]
		[BindableQuoteFieldFamily(BindableQuoteFieldFamily.OptionAnalytics)]
		public string Delta => _analytics is null
			? null
			: GetFormattedTheoValue(_analytics.Delta, "0.0", 100.0);

		[FieldDataType(FieldDataType.String)]
		[BindableQuoteFieldFamily(BindableQuoteFieldFamily.OptionAnalytics)]
		public string Gamma => _analytics is null
			? null
			: GetFormattedTheoValue(_analytics.Gamma, "0.00", 100.0);

		[FieldDataType(FieldDataType.String)]
		[BindableQuoteFieldFamily(BindableQuoteFieldFamily.OptionAnalytics)]
		public string Rho => _analytics is null
			? null
			: GetFormattedTheoValue(_analytics.Rho, "0.00", 100.0);

		[FieldDataType(FieldDataType.String)]
		[BindableQuoteFieldFamily(BindableQuoteFieldFamily.OptionAnalytics)]
		public string Theta => _analytics is null
			? null
			: GetFormattedTheoValue(_analytics.Theta, "0.00", 100.0);

		[FieldDataType(FieldDataType.String)]
		[BindableQuoteFieldFamily(BindableQuoteFieldFamily.OptionAnalytics)]
		public string Vega => _analytics is null
			? null
			: GetFormattedTheoValue(_analytics.Vega, "0.00", 100.0);

		[FieldDataType(FieldDataType.Double)]
		[BindableQuoteFieldFamily(BindableQuoteFieldFamily.OptionAnalytics)]
		public string TheoVal
		{
			get
			{
				if (_analytics is not null)
				{
					var optionPriceFormatOverride =
						_settings.GetEffectivePriceFormatOverride(_symbol) ?? "0.0000";
					return _priceFormat.FormatEx(_analytics.TheoVal,
						_settings.PriceFormatType, optionPriceFormatOverride);
				}

				return null;
			}
		}

		public CellChangeColoringMode CellChangeColoringMode => _settings.CellChangeColoringMode;

		public bool CellChangeColoringModeActive => CellChangeColoringMode != CellChangeColoringMode.None;

		#endregion

		#region Private Methods

		/// <summary>
		/// For example, "Last" becomes "Last_TickDirection".
		/// </summary>
		public static string MakeTickDirectionPropertyName(string propertyName)
		{
			return propertyName + TickDirectionSuffix;
		}

		#endregion

		#region Subscription Data And Life Cycle

		/// <summary>
		/// Owns the quote: the previous one is detached and disposed before the new one is stored.
		/// The field map must be rebuilt before UpdateLocalNumericPropertiesList, which reads it.
		/// Analytics are updated after the swap because TryGetAnalytics reads the new quote.
		/// </summary>
		private Quote Quote
		{
			get => _quote;
			set
			{
				if (_quote is not null)
				{
					_quote.Changed -= OnQuoteFieldChanged;
					_quote.PropertyChanged -= OnQuotePropertyChanged;
					_quote.FieldsChanged -= OnQuoteFieldsChanged;
					_quote.Dispose();
				}

				_quote = value;
				if (_quote is not null)
				{
					_quote.Changed += OnQuoteFieldChanged;
					_quote.PropertyChanged += OnQuotePropertyChanged;
					_quote.FieldsChanged += OnQuoteFieldsChanged;

					_fieldMap = GetPerFieldList(_quote.Fields);
				}
				else
				{
					// Clearing the view spec here raises no ViewSpecLoaded, so the mapping tables
					// from the last spec stay in place.
					QuoteViewSpec = null;
					_fieldMap = FieldMap.Empty;
				}

				UpdateLocalNumericPropertiesList();
				UpdateAnalyticsSub(true);
				UpdateStatusProperties();
				NotifyAllPropertiesChanged();
				UpdateDerivedProperties(true);
			}
		}

		/// <summary>
		/// Raises ViewSpecLoaded only for a non-null spec. The first handler is this instance's
		/// OnViewSpecLoaded, which rebuilds the mapping tables.
		/// </summary>
		public QuoteViewSpec QuoteViewSpec
		{
			get => _quoteViewSpec;
			private set
			{
				_quoteViewSpec = value;
				if(value is not null)
					ViewSpecLoaded?.Invoke(this, _quoteViewSpec);
			}
		}
		
		/// <summary>
		/// Disposes the previous analytics it owns. It then pushes an all-properties change through
		/// OnAnalyticsPropertyChanged, which expands into the analytics result property names.
		/// </summary>
		private OptionAnalytics Analytics
		{
			get => _analytics;
			set
			{
				if (!ReferenceEquals(value, _analytics))
				{
					if (_analytics is not null)
					{
						_analytics.PropertyChanged -= OnAnalyticsPropertyChanged;
						_analytics.Dispose();
					}
					_analytics = value;
					if (_analytics is not null)
					{
						_analytics.PropertyChanged += OnAnalyticsPropertyChanged;
					}

					OnAnalyticsPropertyChanged(_analytics, NotifyPropertyChangedHelpers.AllPropertiesChangedArgs);
				}
			}
		}

		/// <summary>
		/// Changes are detected with PriceFormatUtils.Equals, not by reference. A handler is
		/// attached only to a format that is not yet stable; OnFormattingStateChanged removes it
		/// once the format settles.
		/// </summary>
		private LivePriceFormat PriceFormat
		{
			get => _priceFormat;
			set
			{
				if (!PriceFormatUtils.Equals(value, _priceFormat))
				{
					if (_priceFormat is not null)
					{
						_priceFormat.PropertyChanged -= OnFormattingStateChanged;
						_priceFormat.Dispose();
					}
				
					_priceFormat = value;
					if (_priceFormat is not null && !_priceFormat.IsStable())
					{
						_priceFormat.PropertyChanged += OnFormattingStateChanged;
					}
					
					// With a stable quote, every cell must re-render in the new format. Otherwise
					// only PriceFormatter is announced.
					if (_quote.IsStable())
					{
						NotifyAllPropertiesChanged();
					}
					else
					{
						NotifyPropertyChanged(PriceFormatterArgs);
					}
				}
			}
		}

		/// <summary>
		/// Falls back to the default formatting when no live format is held.
		/// </summary>
		public IPriceFormattable PriceFormatter => _priceFormat ?? PriceFormatUtils.DefaultFormatting;

		/// <summary>
		/// When the new subscription is already stable, its list is taken and it is disposed at
		/// once. Otherwise the list arrives later through OnChainSymbolsPropertyChanged. Either way
		/// the getter reads null again once the list is taken.
		/// </summary>
		private LiveSymbolChainSymbols LiveChainSymbols
		{
			get => _chainSymbolsSub;
			set
			{
				if (!ReferenceEquals(value, _chainSymbolsSub))
				{
					// The old subscription is disposed before the new one is stored.
					ClearChainSymbolsSubscription();
					_chainSymbolsSub = value;
					if (_chainSymbolsSub is null)
					{
						ChainSymbols = null;
					}
					else if (_chainSymbolsSub.IsStable())
					{
						ChainSymbols = GetChainSymbolsAndClearSubscription();
					}
					else
					{
						_chainSymbolsSub.PropertyChanged += OnChainSymbolsPropertyChanged;
					}

					UpdateStatusProperties();
				}
			}
		}

		/// <summary>
		/// Returns the dummy formatter when the quote has no description field, and that yields an
		/// empty string.
		/// </summary>
		private FieldFormatter DescriptionFormatter => _fieldMap[_descriptionFieldNameWithType];

		#endregion

		#region BindableQuote.FieldFormatter and its derivatives

		/// <summary>
		/// A per-field strategy chosen once by Make. It turns a quote's value into display text
		/// from a price format, format type, override and date override, and GetRaw returns the
		/// value unformatted. The private constructor leaves derivation to the nested classes.
		/// </summary>
		protected abstract class FieldFormatter
		{
			public readonly Field Field;

			private FieldFormatter(Field field)
			{
				Field = field;
			}

			/// <summary>
			/// Passes no price format; the formatters that need one substitute the default
			/// formatting.
			/// </summary>
			public string this[Quote quote] => GetFormatted(quote, null, 0, null, null);

			public string this[Quote quote, IPriceFormattable priceFormat,
				PriceFormatType priceFormatType, string overrideFormat = null, string dateFormatOverride = null] =>
				GetFormatted(quote, priceFormat, priceFormatType, overrideFormat, dateFormatOverride);

			protected abstract string GetFormatted(Quote quote, IPriceFormattable priceFormat,
				PriceFormatType priceFormatType, string overrideFormat, string dateOverride);

			public abstract object GetRaw(Quote quote);

			/// <summary>
			/// Order of the checks matters. FixedPoint fields use price formatting. Double fields
			/// of data type Double use price-style formatting, while other double fields take a
			/// .NET format string. ContractDate fields are tested before the generic DateTime case
			/// so they get "MMM yy". Then come Date, DateTime and finally plain ToString.
			/// </summary>
			public static FieldFormatter Make(Field field)
			{
				if (field is Field<FixedPoint?> pf) return new PriceFormatter(pf);

				if (field is Field<double?> df)
				{
					return field.DataType == FieldDataType.Double
						? new DoublePriceFormatter(df)
						: new NumericFormatter(df);
				}

				if (field.DataType == FieldDataType.ContractDate)
				{
					var contractDateField = field as Field<DateTime?>;

					if (contractDateField != null)
					{
						return new ContractDateFormatter(contractDateField);
					}
				}

				if (field is Field<Date?> f2) return new DateFormatter(f2);
				if (field is Field<DateTime?> f3) return new DateTimeFormatter(f3);
				return new DefaultFormatter(field);
			}

			/// <summary>
			/// A sentinel returned for unknown names; callers compare against it by reference to
			/// detect a miss.
			/// </summary>
			public static readonly FieldFormatter DummyFormatter = new DummyFieldFormatter();

			/// <summary>
			/// Builds typed delegates through MakeGenericMethod on field.Type, so Quote.Get is
			/// called with the field's real type parameter. The reflection cost is paid once per
			/// formatter. A null value formats as null.
			/// </summary>
			private sealed class DefaultFormatter : FieldFormatter
			{
				private readonly Func<Quote, string> _formatter;
				private readonly Func<Quote, object> _getter;

				public DefaultFormatter(Field field) : base(field)
				{
					_formatter = MakeFormatter(field);
					_getter = MakeGetter(field);
				}

				protected override string GetFormatted(Quote quote, IPriceFormattable priceFormat,
					PriceFormatType priceFormatType, string overrideFormat, string dateOverride)
				{
					return _formatter(quote);
				}

				public override object GetRaw(Quote quote) => _getter(quote);

				private static Func<Quote, string> MakeFormatter(Field field) =>
					(Func<Quote, string>) FormatterMethodTemplate.MakeGenericMethod(field.Type).Invoke(null, new object[] {field});

				private static Func<Quote, object> MakeGetter(Field field) =>
					(Func<Quote, object>)GetterMethodTemplate.MakeGenericMethod(field.Type).Invoke(null, new object[] {field});

				private static Func<Quote, string> FormatterMethod<T>(Field<T> field)
				{
					return quote =>
					{
						var value = quote.Get(field);
						return value is not null ? value.ToString() : null;
					};
				}

				private static Func<Quote, object> GetterMethod<T>(Field<T> field)
				{
					return quote => quote.Get(field);
				}

				/// <summary>
				/// Built from the double instantiation and then turned back into the open generic
				/// definition, so it can be closed over any field type.
				/// </summary>
				private static readonly MethodInfo FormatterMethodTemplate =
					((Func<Field<double>, Func<Quote, string>>) FormatterMethod<double>).Method.GetGenericMethodDefinition();

				private static readonly MethodInfo GetterMethodTemplate =
					((Func<Field<double>, Func<Quote, object>>) GetterMethod<double>).Method.GetGenericMethodDefinition();
			}

			/// <summary>
			/// Ignores the price format and uses the override as a .NET numeric format string. A
			/// null override gives the general format, and a missing value gives null.
			/// </summary>
			private sealed class NumericFormatter : FieldFormatter
			{
				private readonly Func<Quote, string, string> _formatter;

				public NumericFormatter(Field<double?> field) : base(field) =>
					_formatter = MakeFormatter(field);

				protected override string GetFormatted(Quote quote,
					IPriceFormattable priceFormat, PriceFormatType priceFormatType, string overrideFormat, string dateOverride)
				{
					return _formatter(quote, overrideFormat);
				}

				public override object GetRaw(Quote quote) => quote.Get(Field as Field<double?>);

				/// <summary>
				/// A non-generic template; Invoke simply calls FormatterMethod once, when the
				/// formatter is constructed.
				/// </summary>
				private static readonly MethodInfo FormatterMethodTemplate =
					((Func<Field<double?>, Func<Quote, string, string>>) FormatterMethod).Method;

				private static Func<Quote, string, string> MakeFormatter(Field<double?> field) =>
					(Func<Quote, string, string>) FormatterMethodTemplate.Invoke(null, new object[] {field});

				private static Func<Quote, string, string> FormatterMethod(Field<double?> field)
				{
					return (quote, formatOverride) =>
					{
						var value = quote.Get(field);
						return value.HasValue ? value.Value.ToString(formatOverride) : null;
					};
				}
			}

			/// <summary>
			/// A missing value yields null. Otherwise the FixedPoint value is cast to double and
			/// formatted through the price format.
			/// </summary>
			private sealed class PriceFormatter : FieldFormatter
			{
				private readonly Func<Quote, IPriceFormattable, PriceFormatType, string, string> _formatter;

				public PriceFormatter(Field<FixedPoint?> field) : base(field) =>
					_formatter = MakeFormatter(field);

				protected override string GetFormatted(Quote quote, IPriceFormattable priceFormat,
					PriceFormatType formatType, string overrideFormat, string dateOverride)
					=> _formatter(quote, priceFormat ?? PriceFormatUtils.DefaultFormatting, formatType, overrideFormat);

				public override object GetRaw(Quote quote) => quote.Get(Field as Field<FixedPoint?>);

				private static readonly MethodInfo FormatterMethodTemplate =
					((Func<Field<FixedPoint?>, Func<Quote, IPriceFormattable, PriceFormatType, string, string>>) FormatterMethod)
					.Method;

				private static Func<Quote, IPriceFormattable, PriceFormatType,
					string, string> MakeFormatter(Field<FixedPoint?> field) =>
					(Func<Quote, IPriceFormattable, PriceFormatType, string, string>) FormatterMethodTemplate.Invoke(null,
						new object[] {field});

				private static Func<Quote, IPriceFormattable, PriceFormatType, string, string>
					FormatterMethod(Field<FixedPoint?> field)
				{
					return (quote, format, formatType, overrideFormat) =>
					{
						var value = quote.Get(field);
						if (!value.HasValue)
							return null;
						return format.FormatEx((double)value.Value, formatType, overrideFormat);
					};
				}
			}

			/// <summary>
			/// Ignores the price arguments. Without a date override it uses DateTime.ToString() in
			/// the current culture; otherwise it uses the override as the format string.
			/// </summary>
			private sealed class DateTimeFormatter : FieldFormatter
			{
				private readonly Func<Quote, IPriceFormattable, PriceFormatType, string, string, string> _formatter;

				public DateTimeFormatter(Field<DateTime?> field) : base(field)
					=> _formatter = MakeFormatter(field);

				private static Func<Quote, IPriceFormattable, PriceFormatType,
						string, string, string>
					MakeFormatter(Field<DateTime?> field) =>
					(Func<Quote, IPriceFormattable, PriceFormatType, string, string, string>) FormatterMethodTemplate.Invoke(null,
						new object[] {field});

				public override object GetRaw(Quote quote) => quote.Get(Field as Field<DateTime?>);

				protected override string GetFormatted(Quote quote, IPriceFormattable priceFormat,
					PriceFormatType priceFormatType, string overrideFormat, string dateOverride)
					=> _formatter(quote, priceFormat ?? PriceFormatUtils.DefaultFormatting, priceFormatType,
						overrideFormat, dateOverride);

				private static readonly MethodInfo FormatterMethodTemplate =
					((Func<Field<DateTime?>,
						Func<Quote, IPriceFormattable, PriceFormatType, string, string, string>>) FormatterMethod).Method;

				private static Func<Quote, IPriceFormattable, PriceFormatType, string, string, string>
					FormatterMethod(Field<DateTime?> field)
				{
					return (quote, format, formatType, overrideFormat, dateOverride) =>
					{
						var value = quote.Get(field);
						if (!value.HasValue)
							return null;
						if (string.IsNullOrEmpty(dateOverride))
							return value.Value.ToString();
						return value.Value.ToString(dateOverride);
					};
				}
			}

			/// <summary>
			/// Same rules as DateTimeFormatter, applied to Date values.
			/// </summary>
			private sealed class DateFormatter : FieldFormatter
			{
				private readonly Func<Quote, IPriceFormattable, PriceFormatType, string, string, string> _formatter;

				public DateFormatter(Field<Date?> field) : base(field)
					=> _formatter = MakeFormatter(field);

				private static Func<Quote, IPriceFormattable, PriceFormatType,
						string, string, string>
					MakeFormatter(Field<Date?> field) =>
					(Func<Quote, IPriceFormattable, PriceFormatType, string, string, string>)
					FormatterMethodTemplate.Invoke(null,
						new object[] {field});

					public override object GetRaw(Quote quote) => quote.Get(Field as Field<Date?>);

				protected override string GetFormatted(Quote quote, IPriceFormattable priceFormat,
					PriceFormatType priceFormatType, string overrideFormat, string dateOverride)
					=> _formatter(quote, priceFormat ?? PriceFormatUtils.DefaultFormatting, priceFormatType,
						overrideFormat, dateOverride);

				private static readonly MethodInfo FormatterMethodTemplate =
					((Func<Field<Date?>,
						Func<Quote, IPriceFormattable, PriceFormatType, string, string, string>>) FormatterMethod).Method;

				private static Func<Quote, IPriceFormattable, PriceFormatType, string, string, string>
					FormatterMethod(Field<Date?> field)
				{
					return (quote, format, formatType, overrideFormat, dateOverride) =>
					{
						var value = quote.Get(field);
						if (!value.HasValue)
							return null;
						if (string.IsNullOrEmpty(dateOverride))
							return value.Value.ToString();
						return value.Value.ToString(dateOverride);
					};
				}
			}

			/// <summary>
			/// Passes the nullable value straight to FormatEx, so the price format decides what a
			/// missing value looks like.
			/// </summary>
			private sealed class DoublePriceFormatter : FieldFormatter
			{
				private readonly Func<Quote, IPriceFormattable, PriceFormatType, string, string> _formatter;

				public DoublePriceFormatter(Field<double?> field) : base(field) =>
					_formatter = MakeFormatter(field);

				protected override string GetFormatted(Quote quote, IPriceFormattable priceFormat,
					PriceFormatType formatType, string overrideFormat, string dateOverride)
					=> _formatter(quote, priceFormat ?? PriceFormatUtils.DefaultFormatting, formatType,
						overrideFormat);

				public override object GetRaw(Quote quote) => quote.Get(Field as Field<double?>);

				private static readonly MethodInfo FormatterMethodTemplate =
					((Func<Field<double?>, Func<Quote, IPriceFormattable, PriceFormatType, string, string>>) FormatterMethod)
					.Method;

				private static Func<Quote, IPriceFormattable, PriceFormatType,
					string, string> MakeFormatter(Field<double?> field) =>
					(Func<Quote, IPriceFormattable, PriceFormatType, string, string>) FormatterMethodTemplate.Invoke(null,
						new object[] {field});

				private static Func<Quote, IPriceFormattable, PriceFormatType, string, string>
					FormatterMethod(Field<double?> field)
				{
					return (quote, format, formatType, overrideFormat) =>
					{
						var value = quote.Get(field);
						return format.FormatEx(value, formatType, overrideFormat);
					};
				}
			}

			/// <summary>
			/// Shows only the abbreviated month and a two-digit year, ignoring the day and the
			/// time.
			/// </summary>
			private sealed class ContractDateFormatter : FieldFormatter
			{
				private readonly Func<Quote, string> _formatter;

				public ContractDateFormatter(Field<DateTime?> field) : base(field) =>
					_formatter = MakeFormatter(field);

				protected override string GetFormatted(Quote quote, IPriceFormattable priceFormat,
					PriceFormatType priceFormatType, string overrideFormat, string dateOverride)
					=> _formatter(quote);

				public override object GetRaw(Quote quote) => quote.Get(Field as Field<DateTime?>);

				private static readonly MethodInfo
					FormatterMethodTemplate = ((Func<Field<DateTime?>, Func<Quote, string>>) FormatterMethod)
					.Method;

				private static Func<Quote, string> MakeFormatter(Field<DateTime?> field) =>
					(Func<Quote, string>) FormatterMethodTemplate.Invoke(null,
						new object[] {field});

				private static Func<Quote, string> FormatterMethod(Field<DateTime?> field)
					=> q => { return q.Get(field)?.ToString("MMM yy"); };
			}

			/// <summary>
			/// Built on an empty-named custom field. It returns an empty string for both the
			/// formatted and the raw value.
			/// </summary>
			private sealed class DummyFieldFormatter : FieldFormatter
			{
				public DummyFieldFormatter() : base(new CustomField<string>(string.Empty)) { }

				protected override string GetFormatted(Quote quote, IPriceFormattable priceFormat,
					PriceFormatType priceFormatType, string overrideFormat, string dateOverride)
					=> string.Empty;

				public override object GetRaw(Quote quote) => string.Empty;
			}
		}

		#endregion

		/// <summary>
		/// Holds two views of one field set: formatters keyed by encoded bind path, and change
		/// arguments keyed by Field. The struct stores only dictionary references, so copies share
		/// the same dictionaries.
		/// </summary>
		protected struct FieldMap
		{
			private readonly Dictionary<string, FieldFormatter> _fieldReaders;
			private readonly Dictionary<Field, PropertyChangedEventArgs> _fieldToPropertyArgs;

			private FieldMap(Dictionary<string, FieldFormatter> readers,
				Dictionary<Field, PropertyChangedEventArgs> fieldToPropertyArgs)
			{
				_fieldToPropertyArgs = fieldToPropertyArgs;
				_fieldReaders = readers;
			}

			public static FieldMap MakeNew(IEnumerable<Field> fields)
			{
				var fieldMap = new FieldMap(new Dictionary<string, FieldFormatter>(),
					new Dictionary<Field, PropertyChangedEventArgs>());
				fieldMap.Add(fields);

				return fieldMap;
			}

			/// <summary>
			/// Never returns null; a miss yields the dummy formatter.
			/// </summary>
			public FieldFormatter this[string field] =>
				_fieldReaders.TryGetValue(field, out var formatter) ? formatter : FieldFormatter.DummyFormatter;

			/// <summary>
			/// A miss yields null, which NotifyPropertyChanged ignores, so changes to unmapped
			/// fields raise nothing.
			/// </summary>
			public PropertyChangedEventArgs this[Field field]
			{
				get => _fieldToPropertyArgs.TryGetValue(field, out var args) ? args : null;
				set => _fieldToPropertyArgs[field] = value;
			}

			public IEnumerable<Field> AllFields => _fieldToPropertyArgs.Keys;
			public IEnumerable<string> AllFieldNames => _fieldReaders.Keys;

			public IEnumerable<PropertyChangedEventArgs> AllChangeArgs =>
				_fieldToPropertyArgs.Values;

			/// <summary>
			/// By default a field matches when its data type shares any flag bit with dataType;
			/// with exactFlags the types must be equal.
			/// </summary>
			public IEnumerable<PropertyChangedEventArgs> ChangeArgsByFieldType(FieldDataType dataType,
				bool exactFlags = false)
			{
				foreach (var kv in _fieldToPropertyArgs)
				{
					bool equals = exactFlags
						? kv.Key.DataType == dataType
						: (kv.Key.DataType & dataType) != 0;

					if (equals)
						yield return kv.Value;
				}
			}

			public static readonly FieldMap Empty = new FieldMap(
				new Dictionary<string, FieldFormatter>(0),
				new Dictionary<Field, PropertyChangedEventArgs>(0));

			public void Add(Field field)
			{
				// In some cases we might have more than two fields with the same name (e.g. ColumnBindPath is different: price.NCI vs price..NCI)
				// For this reason encoded name is used here which includes Type int that makes it unique as price..NCI_65_Double_ and price.NCI_65_Double
				string encodedName;
				// Fields that carry a value type get it appended to their encoded name, which
				// keeps same-named fields of different types apart.
				if(field is WithValueType wvt)
					encodedName = EncodeBindPath(field.Name, wvt.FieldValueType);
				else
					encodedName = EncodeBindPath(field.Name, null);
				// The first registration wins in each dictionary; a later duplicate is traced as
				// an error and skipped. The two dictionaries are checked separately.
				if (!_fieldToPropertyArgs.ContainsKey(field))
					_fieldToPropertyArgs.Add(field, new PropertyChangedEventArgs(encodedName));
				else
					TraceExt.TraceError("[Field Set Issue]: Duplicate field found - " + field.Name + " has already been added.");

				if (!_fieldReaders.ContainsKey(encodedName))
				{
					_fieldReaders.Add(encodedName, FieldFormatter.Make(field));
				}
				else
				{
					TraceExt.TraceError("[Field Set Issue]: Duplicate field name found - " + field.Name +
					                    " has already been added. Encoded name - " + encodedName);
				}
			}

			/// <summary>
			/// A null sequence leaves the map empty.
			/// </summary>
			public void Add(IEnumerable<Field> fields)
			{
				if (fields != null)
					foreach (var field in fields)
						Add(field);
			}
		}

		/// <summary>
		/// Returns a reader that renders the named property as a string, or null when the property
		/// is unsupported. A null or empty name throws.
		/// </summary>
		public QuadeRex.Reflection.ReflectionUtilities.PropertyReaderFunc<BindableQuote, string>
			TryGetPropertyReaderFunc(string propertyName, System.Windows.Data.IValueConverter converter, object converterParameter)
		{
			if (string.IsNullOrEmpty(propertyName))
			{
				throw new ArgumentException("Invalid property name.", nameof(propertyName));
			}

			return FieldReaderGenerator.TryGetReaderFunc(this, propertyName, converter, converterParameter);
		}

		/// <summary>
		/// Caches readers by property name only when no converter is given. Readers with a
		/// converter capture it and its parameter, so they are built afresh on every call.
		/// </summary>
		private static class FieldReaderGenerator
		{
			private static readonly ConcurrentDictionary<string, QuadeRex.Reflection.ReflectionUtilities.PropertyReaderFunc<BindableQuote, string>> __fieldReaders;

			static FieldReaderGenerator()
			{
				__fieldReaders = new ();
			}

			private static string TickDirToStr(TickDirection dir)
			{
				// Up and down arrow glyphs; None or any other direction renders as an empty
				// string.
				if (dir == TickDirection.Up) return "▲";
				if (dir == TickDirection.Down) return "▼";

				return string.Empty;
			}
			/// <summary>
			/// Declared properties are handled for the types string, DateTime? and TickDirection;
			/// any other property type yields null. Undeclared names are checked against the passed
			/// quote's dynamic members and then against tick direction members.
			/// </summary>
			private static QuadeRex.Reflection.ReflectionUtilities.PropertyReaderFunc<BindableQuote, string>
				MakePropertyReaderMethod(BindableQuote quote, string propertyName, IValueConverter converter, object converterParameter)
			{
				var quoteType = typeof(BindableQuote);
				var pi = quoteType.GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance);

				if (pi != null)
				{
					if (pi.PropertyType == typeof (string))
					{
						return ReflectionUtilities.PropertyReader<BindableQuote, string>.Make(pi, false);
					}

					if (pi.PropertyType == typeof (DateTime?))
					{
						var getterTyped = ReflectionUtilities.PropertyReader<BindableQuote, DateTime?>.Make(pi, false);
						if (converter != null)
						{
							return (BindableQuote q) =>
							{
								var v = getterTyped(q);
								var o = converter.Convert(v, typeof (string), converterParameter, null);

								return o as string ?? string.Empty;
							};
						}
						// A DateTime? without a value renders as an empty string through
						// Nullable.ToString.
						return (BindableQuote q) => getterTyped(q).ToString();
					}

					if (pi.PropertyType == typeof(TickDirection))
					{
						var getterTyped = ReflectionUtilities.PropertyReader<BindableQuote, TickDirection>.Make(pi, false);
						return (BindableQuote q) => TickDirToStr(getterTyped(q));
					}
				}
				else
				{
					// The choice is made from the quote passed in, but the returned reader reads
					// whichever quote it is given later.
					if (quote.GetDynamicMemberNames().Contains(propertyName))
					{
						return (BindableQuote q) =>
						{
							var getterUntyped = q.TryGetDynamicMemberValue(propertyName);
							if (getterUntyped is DateTime dtn)
							{
								if (converter != null)
								{
									var o = converter.Convert(dtn, typeof (string), converterParameter, null);
									return o as string ?? string.Empty;
								}
								return dtn.ToString();
							}
							return getterUntyped?.ToString();
						};
					}

					if (quote.HasTickDirectionField(propertyName))
					{
						return (BindableQuote q) =>
						{
							if (q.TryGetMember(propertyName, out var getterUntyped) && getterUntyped is TickDirection tickDir)
							{
								return TickDirToStr(tickDir);
							}

							return null;
						};
					}
				}

				return null;
			}

			public static QuadeRex.Reflection.ReflectionUtilities.PropertyReaderFunc<BindableQuote, string> TryGetReaderFunc(BindableQuote quote, string propertyName, IValueConverter converter, object converterParameter)
			{
				if (converter != null)
					return MakePropertyReaderMethod(quote, propertyName, converter, converterParameter);
				// A null reader cached earlier is rebuilt on the next request; a non-null cached
				// reader is returned unchanged.
				return __fieldReaders.AddOrUpdate(
					propertyName,
					s => MakePropertyReaderMethod(quote, propertyName, converter, converterParameter),
					(s, v) => v ?? MakePropertyReaderMethod(quote, propertyName, converter, converterParameter)
				);
			}
		}

		protected void NotifyPropertyChangedIf(bool condition, PropertyChangedEventArgs args)
		{
			if (condition)
				NotifyPropertyChanged(args);
		}

		/// <summary>
		/// Null arguments and any call after disposal has begun are ignored.
		/// </summary>
		protected void NotifyPropertyChanged(PropertyChangedEventArgs args)
		{
			if (args != null && IsAlive)
				PropertyChanged?.Invoke(this, args);
		}

		/// <summary>
		/// Reads the delegate once and then raises every argument in turn, enumerating the sequence
		/// lazily.
		/// </summary>
		protected void NotifyPropertiesChanged(IEnumerable<PropertyChangedEventArgs> args)
		{
			if (args != null && IsAlive)
			{
				var propertyChanged = PropertyChanged;
				if (propertyChanged != null)
				{
					foreach (var arg in args)
					{
						propertyChanged(this, arg);
					}
				}
			}
		}

		protected void NotifyAllPropertiesChanged()
		{
			NotifyPropertyChanged(NotifyPropertyChangedHelpers.AllPropertiesChangedArgs);
		}

		/// <summary>
		/// Raises every alias listed for the field name. It returns true only when the object is
		/// alive, has subscribers and finds a non-null alias entry.
		/// </summary>
		private bool TryRaisePropertyChangeAliases(string instigatingFieldName,
			in ReadOnlyMap<string, PropertyChangedEventArgs[]> aliasesDictionary)
		{
			if (IsAlive)
			{
				var propertyChanged = PropertyChanged;
				if (propertyChanged != null
				    && aliasesDictionary.TryGetValue(instigatingFieldName, out var fieldAliases)
				    && fieldAliases != null)
				{
					for (var index = 0; index < fieldAliases.Length; index++)
					{
						propertyChanged(this, fieldAliases[index]);
					}

					return true;
				}
			}

			return false;
		}

		#region Events

		public event SymbolChangedEvent SymbolChanged;
		public event SymbolResolutionCompletedEvent SymbolResolutionCompleted;
		public event ChainItemInfoChangedEvent ChainItemInfoChanged;
		public event SymbolChainChangedEvent SymbolChainChanged;
		public event PropertyChangedEventHandler PropertyChanged;
		public event ViewSpecLoadedEventHandler ViewSpecLoaded;
		
		#endregion

		#region Private event handlers

		/// <summary>
		/// Handles progress from a pending resolver. A sender that is no longer the current
		/// resolver is unhooked and ignored. A final verdict detaches the resolver, updates the
		/// symbol and flags, and refreshes. An undecided state only updates Status and
		/// ErrorMessage, which read from the resolver while there is no quote.
		/// </summary>
		private void OnSymbolResolutionPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			var resolver = _resolutionResult; // Capture to protect from changes from client code in event handlers.
			if (!ReferenceEquals(sender, resolver))
			{
				(sender as INotifyPropertyChanged).SafeRemoveHandler(OnSymbolResolutionPropertyChanged);
				return;
			}
			
			if (resolver.IsValidSymbol != null)
			{
				// Detached before any event is raised, so later status reads no longer see this
				// resolver.
				ClearResolutionResult();
				if (resolver.IsValidSymbol.Value)
				{
					_isResolved = true;
					var originalSymbol = _symbol;
					// A valid result may replace the symbol with its resolved name; InputSymbol is
					// then announced.
					var resolvedSymbol = InterpretSymbolResolutionResult(originalSymbol, resolver);
					if (!SymbolEntity.Equals(originalSymbol, resolvedSymbol))
					{
						_symbol = resolvedSymbol;
						NotifyPropertyChanged(InputSymbolArgs);
					}

					OnSymbolResolutionCompleted(originalSymbol, _symbol, true);
					NotifyPropertyChanged(IsResolvedArgs);
					NotifyPropertyChanged(ResolvedInputSymbolArgs);
				}
				else
				{
					_isResolved = false;
					OnSymbolResolutionCompleted(_symbol, null, false);
				}
				// Runs for an invalid result too, so subscriptions are still opened for the symbol
				// as typed.
				Refresh();
			}
			else
			{
				UpdateStatusProperties();
			}
		}

		/// <summary>
		/// Returns whether a resolver was held.
		/// </summary>
		private bool ClearResolutionResult()
		{
			if (_resolutionResult is not null)
			{
				_resolutionResult.PropertyChanged -= OnSymbolResolutionPropertyChanged;
				_resolutionResult = null;
				return true;
			}
			return false;
		}

		/// <summary>
		/// Returns true when resolution finished synchronously: a null or group symbol, no search
		/// facet, or a resolver that has already decided. Returns false when a resolver is still
		/// pending and has been subscribed to. With no facet, _isResolved stays false, but the
		/// caller still refreshes.
		/// </summary>
		private bool TryResolveSymbol(SymbolEntity symbol)
		{
			ClearResolutionResult();
			if (symbol is null or GroupEntity)
			{
				_isResolved = true;
				return true;
			}
			if (_connection.AsFacetSafe<SymbolSearchFacet>() is not { } facet)
			{
				// Unable to resolve. 
				return true;
			}
			var resolver = facet.Resolve(symbol.Expression);

			// An already decided resolver is applied at once, without subscribing.
			if (resolver.IsValidSymbol != null)
			{
				// Already resolved.
				_symbol = InterpretSymbolResolutionResult(symbol, resolver);
				_isResolved = true;
				_isValid = resolver.IsValidSymbol.Value;
				return true;
			}

			// In the process of resolution. Subscribe to the results data.
			_resolutionResult = resolver;
			_resolutionResult.PropertyChanged += OnSymbolResolutionPropertyChanged;
			return false;
		}

		/// <summary>
		/// Rebuilds the same kind of entity under the resolved name and carries over its enumerated
		/// contents. For example, a search "abc" resolved as "ABC" yields a new
		/// SingleSymbolEntity("ABC", ...). An invalid result, an empty name, an unchanged rendering
		/// or any other entity kind returns the search symbol itself.
		/// </summary>
		private SymbolEntity InterpretSymbolResolutionResult(SymbolEntity searchSymbol, SymbolResolutionResult resolutionResult)
		{
			if (resolutionResult.IsValidSymbol ?? false)
			{
				// Resolved. The "Symbol" property was set on the resolver.
				var resolvedName = resolutionResult.Symbol;
				if (string.IsNullOrEmpty(resolvedName))
				{
					// No resolved name was set. Keep the search symbol.
					return searchSymbol;
				}

				if (string.Equals(resolvedName, searchSymbol.TryRender()))
				{
					// Unchanged.
					return searchSymbol;
				}

				if (searchSymbol is SingleSymbolEntity)
				{
					// Single symbol. Replace the symbol.
					return new SingleSymbolEntity(resolvedName, ((SingleSymbolEntity)searchSymbol).ToArray());
				}

				if (searchSymbol is FormulaEntity)
				{
					// Formula. Replace the symbol.
					return new FormulaEntity(resolvedName, ((FormulaEntity)searchSymbol).ToArray());
				}

				if (searchSymbol is ChainUnderlierEntity u)
				{
					// Chain underlier. Replace the symbol.
					return new ChainUnderlierEntity(resolvedName, u.UnderlierType, u.ToArray());
				}
			}

			return searchSymbol;
		}

		/// <summary>
		/// Each setter disposes the subscription it replaces. With clearQuote false, the current
		/// quote stays so Refresh can swap it directly.
		/// </summary>
		private void Clear(bool clearQuote = true)
		{
			LiveChainSymbols = null;
			PriceFormat = null;
			Analytics = null;
			if (clearQuote)
				Quote = null;
		}

		/// <summary>
		/// Tears down the auxiliary subscriptions, then sets the quote: none for a group, a new
		/// subscription when a quote facet exists, and none otherwise. After that it forces the
		/// price format, chain and analytics subscriptions.
		/// </summary>
		private void Refresh()
		{
			Clear(false);
			if (_symbol is GroupEntity)
			{
				Quote = null;
				return;
			}
			else if (_symbol is not null && _connection.AsFacetSafe<DynamicQuoteFacet>() is {} facet)
			{
				var subscriptionEntry = GetSubscriptionEntity(_symbol);
				Quote = facet.GetQuote(subscriptionEntry);
				if(Quote is WithQuoteViewSpec withQVS)
				{
					// The view spec arrives through a callback. Assigning it raises
					// ViewSpecLoaded, and the resolver is disposed after use.
					var viewSpecResolver = withQVS.GetViewSpec();
					viewSpecResolver.OnResolved(quoteViewSpec =>
					{
						QuoteViewSpec = viewSpecResolver.Result;
						viewSpecResolver.Dispose();
					});
				}
			}
			else
			{
				Quote = null;
			}

			UpdatePriceFormat(true);
			UpdateSymbolChainSub(true);
			UpdateAnalyticsSub(true);
		}
		
		/// <summary>
		/// Without a quote, status comes from a pending resolver, or is Error, which covers group
		/// rows and empty rows. A quote error on a chain underlier defers to the chain
		/// subscription; when no chain subscription is held, Synchronizing is reported.
		/// </summary>
		private SynchronizationStatus GetStatus()
		{
			if (_quote == null)
			{
				return _resolutionResult == null
					? SynchronizationStatus.Error
					: _resolutionResult.Status;
			}

			var status = _quote.Status;
			if (status == SynchronizationStatus.Error)
			{
				if (_symbol is ChainUnderlierEntity)
					status = _chainSymbolsSub == null
						? SynchronizationStatus.Synchronizing
						: _chainSymbolsSub.Status;
			}

			return status;
		}

		/// <summary>
		/// Precedence: quote error, then chain error with a prefix, then the result of a settled
		/// resolver (none, "Invalid symbol name." or "Symbol not found."), then resolver error,
		/// then null.
		/// </summary>
		private string GetErrorMessage()
		{
			if (_quote.IsError()) return _quote.ErrorMessage;

			if (_chainSymbolsSub.IsError()) return "Symbol chain error: " + _chainSymbolsSub.ErrorMessage;

			if (_resolutionResult.IsStable())
			{
				if (_resolutionResult.IsValidSymbol.GetValueOrDefault())
				{
					if (!string.IsNullOrEmpty(_resolutionResult.Symbol))
					{
						return null;
					}

					return "Invalid symbol name.";
				}

				return "Symbol not found.";
			}

			if (_resolutionResult.IsError()) return _resolutionResult.ErrorMessage;

			return null;
		}

		private void UpdateStatusProperties()
		{
			ErrorMessage = GetErrorMessage();
			// ErrorMessage is set first, so handlers reacting to Status already see the matching
			// message.
			Status = GetStatus();
		}

		/// <summary>
		/// Without force, SymbolName is announced only in description mode.
		/// </summary>
		private void UpdateSymbolName(bool force = false)
		{
			if (force || _settings.ShowSymbolDescription)
				NotifyPropertyChanged(SymbolNamePropertyArgs);
		}

		/// <summary>
		/// Computes a direction only when the quote is stable and both fields are Double-typed. It
		/// compares the current value with the compare field's value, or with zero for sign
		/// columns, within 1e-9. For example, 101.5 against 101.2 gives Up, and -0.3 against zero
		/// gives Down. A zero or missing value gives None, which SetTickDirection ignores. Returns
		/// the stored direction of the pair's first column.
		/// </summary>
		private TickDirection UpdateTickDirection(Field field, Field compareField)
		{
			TickDirection? calculatedDir;
			String propName = null;
			if (_quote.IsStable() && field.DataType == FieldDataType.Double &&
				compareField.DataType == FieldDataType.Double)
			{
				var currentValue = TryGetCurrentValue(field);
				if (currentValue != null && currentValue.Value != 0.0)
				{
					if (compareField == Fields.SpecialFieldValue_Zero)
					{
						calculatedDir = IntToTickDirection(EpsilonCompare.Compare(currentValue, 0.0, 1e-9).GetValueOrDefault());
					}
					else
					{
						calculatedDir = IntToTickDirection(EpsilonCompare.Compare(currentValue, TryGetCurrentValue(compareField), 1e-9).GetValueOrDefault());
					}
				}
				else
				{
					calculatedDir = TickDirection.None;
				}
			}
			else
			{
					calculatedDir = TickDirection.None;
			}

			// Every column mapped to the pair receives the same computed direction.
			if (calculatedDir != null && _tickerCalculationMappings.TryGetValue((field, compareField), out var propertyNames))
			{
				if (propertyNames.Count > 0) propName = propertyNames[0];
				foreach (var propertyName in propertyNames)
				{
					SetTickDirection(propertyName, calculatedDir.Value);
				}
			}

			return propName == null ? TickDirection.None : GetTickDirection(propName);
		}

		/// <summary>
		/// Recomputes the derived SymbolName and every tick pair.
		/// </summary>
		private void UpdateDerivedProperties(bool force = false)
		{
			UpdateSymbolName(force);
			foreach (var (field, fields) in _tickerCalculations)
			{
				foreach (var compareField in fields)
				{
					UpdateTickDirection(field, compareField);
				}
			}
		}

		/// <summary>
		/// Only formula and single-symbol entities with a price format facet and a non-empty
		/// rendering get a live format.
		/// </summary>
		private LivePriceFormat TryGetPriceFormat()
		{
			if (_symbol is FormulaEntity or SingleSymbolEntity &&
			    _connection.AsFacetSafe<PriceFormatFacet>() is { } facet)
			{
				var symbolText = _symbol.TryRender();
				if (!string.IsNullOrEmpty(symbolText))
				{
					return facet.GetFormat(symbolText);
				}
			}

			return null;
		}

		/// <summary>
		/// Without force, it only fills a missing format. It never subscribes after disposal has
		/// begun.
		/// </summary>
		private bool UpdatePriceFormat(bool force = false)
		{
			if ((PriceFormat is null || force) && IsAlive)
				PriceFormat = TryGetPriceFormat();

			return PriceFormat is not null;
		}
		
		/// <summary>
		/// Collects the Double and Long typed properties from the static registry and from the
		/// current quote's fields into one set.
		/// </summary>
		private void UpdateLocalNumericPropertiesList()
		{
			var localProps = __localProperties.Values.Where(p =>
			{
				return p.DataType == FieldDataType.Double || p.DataType == FieldDataType.Long;
			});

			var dynProps = _fieldMap.AllFields.Where(f =>
			{
				return f.DataType == FieldDataType.Double || f.DataType == FieldDataType.Long;
			}).Select(f => new BindableQuoteFieldInfo(f.Name, f.DataType, BindableQuoteFieldFamily.General));

			_localNumericProperties = new HashSet<BindableQuoteFieldInfo>(localProps.Concat(dynProps));
		}

		private HashSet<BindableQuoteFieldInfo> _localNumericProperties;
		private Dictionary<string, (double Val, TickDirection TickDirection)?> _numericValuesMovements;

		/// <summary>
		/// Created on first access through this property. UpdateNumericValueMovement reads the
		/// field directly, so nothing is tracked before then.
		/// </summary>
		private Dictionary<string, (double Val, TickDirection TickDirection)?> NumericValuesMovements =>
			_numericValuesMovements ?? (_numericValuesMovements = new Dictionary<string, (double Val, TickDirection TickDirection)?>());

		/// <summary>
		/// Analytics are requested only when enabled, for an option quote that is not a chain
		/// underlier, has an underlier symbol and yields valid parameters from settings. The
		/// subscription key is the filtered subscription entity.
		/// </summary>
		private OptionAnalytics TryGetAnalytics()
		{
			if (_settings.AnalyticsEnabled)
			{
				if (_symbol is ChainUnderlierEntity)
				{
					// Don't analyze chain underlier symbols.
					return null;
				}

				if (IsOption)
				{
					var underlierSymbol = TryGetDynamicMemberValue(_underlierFieldNameWithType) as string;
					if (string.IsNullOrEmpty(underlierSymbol))
					{
						// No underlier.
						return null;
					}

					var analyticsParams = BindableQuoteSharedSettingsHelpers.TryCreateAnalyticsParameters(_settings, underlierSymbol);
					if (analyticsParams == null)
					{
						return null;
					}

					if (_connection.AsFacet<OptionAnalyticsFacet>() is { } facet)
					{
						var subscriptionEntry = GetSubscriptionEntity(_symbol);
						return facet.GetOptionAnalytics((string)subscriptionEntry, analyticsParams);
					}
				}
			}

			return null;
		}

		/// <summary>
		/// Without force, it creates analytics only when none are held. It is called on every quote
		/// property change, so analytics appear once the quote reveals an option.
		/// </summary>
		private bool UpdateAnalyticsSub(bool force = false)
		{
			if ((Analytics is null || force) && IsAlive)
				Analytics = TryGetAnalytics();

			return Analytics is not null;
		}

		/// <summary>
		/// Only chain underliers get a chain. DataHub symbols ask for the chain at the current
		/// local time; other symbols ask with their parameters stripped.
		/// </summary>
		private Ellevo.Data.LiveSymbolChainSymbols TryGetChainSymbols()
		{
			if (_symbol is ChainUnderlierEntity chainEntity)
			{
				if (DataHubUtil.IsDataHubSymbol(_symbol.Expression))
				{
					if (_connection.AsFacet<DataHubChainFacet>() is { } facet)
					{
						return facet.GetChain(chainEntity, DateTime.Now);
					}
				}
				else
				{
					if (_connection.AsFacetSafe<SymbolChainFacet>() is { } facet)
					{
						var strippedSymbol = chainEntity.StripParameters();
						return facet.GetChainSymbols(strippedSymbol);
					}
				}
			}

			return null;
		}

		private bool UpdateSymbolChainSub(bool force = false)
		{
			if ((LiveChainSymbols is null || force) && IsAlive)
				LiveChainSymbols = TryGetChainSymbols();

			return LiveChainSymbols != null;
		}

		#endregion

		#region Protected

		protected IBindableQuoteSharedSettings SharedSettings => _settings;

		#endregion

		#region Overrides & Interface Methods

		object ICloneable.Clone() => Clone();

		/// <summary>
		/// The clone shares the connection and settings and receives the same InputSymbol
		/// reference, which starts its own resolution and subscriptions. Tag and the workspace flag
		/// are not carried over.
		/// </summary>
		protected virtual BindableQuote Clone()
		{
			return new BindableQuote(_connection, _settings)
			{
				InputSymbol = InputSymbol,
			};
		}

		public override int GetHashCode() => _uniqueId;

		/// <summary>
		/// A group renders as Group header "name". Anything else renders as short text plus status,
		/// or as "&lt;empty&gt;" when there is neither a quote symbol nor an input symbol.
		/// </summary>
		public override string ToString()
		{
			switch ((object)_symbol)
			{
				case GroupEntity _:
					return "Group header \"" + _symbol.Expression + "\"";
				default:
					var result = GetShortText(null);

					return result == null ? EmptyQuoteString : result + " (" + Status + ")";
			}
		}

		public int Id => _uniqueId;

		/// <summary>
		/// Prefers the quote's Symbol field, then the input symbol's text, then the given fallback.
		/// </summary>
		public string GetShortText(string valueIfEmpty = EmptyQuoteString)
		{
			var result = _quote?.Get(Fields.Symbol);

			return result ?? _symbol?.ToString() ?? valueIfEmpty;
		}

		public override bool Equals(object obj)
		{
			return ReferenceEquals(this, obj);
		}
		
		#endregion
		#region Base Class Methods

		/// <summary>
		/// Groups and inline formulas show their own text. With a quote, a non-blank description is
		/// shown, followed by the conversions in brackets when there are any; for example, "D" with
		/// conversions "A,B" becomes "D [A,B]". A blank description falls back to the symbol text,
		/// and no quote falls back to the symbol expression.
		/// </summary>
		private string GetDescription()
		{
			var symbol = _symbol;
			var quote = _quote;
			if (symbol is GroupEntity || symbol.IsInlineFormula())
			{
				return symbol.ToString();
			}

			if (quote is not null)
			{
				var formatter = DescriptionFormatter;
				if (formatter[quote].NullIfWhiteSpace() is {} unformattedDescription)
				{
					var conversions = GetConversions(symbol as ParametrizedSymbolEntity);
					if (!String.IsNullOrEmpty(conversions)) return unformattedDescription + " [" + conversions + "]";

					// unformatted
					return unformattedDescription;
				}

				return symbol?.ToString() ?? String.Empty;
			}

			return symbol?.Expression ?? String.Empty;
		}

		/// <summary>
		/// Lists the encoded bind paths of the current field map.
		/// </summary>
		public override IEnumerable<string> GetDynamicMemberNames() => _fieldMap.AllFieldNames;

		/// <summary>
		/// True only for names ending in the tick suffix whose base name has a direction entry or a
		/// movement entry.
		/// </summary>
		public bool HasTickDirectionField(string memberName)
		{
			return !string.IsNullOrEmpty(memberName) &&
			       StripTickDirectionSuffix(memberName, out var baseName) && (_tickDirections.ContainsKey(baseName) || NumericValuesMovements.ContainsKey(baseName));
		}

		/// <summary>
		/// Resolves a bind path to a value in this order: description, per-column response format,
		/// date mapping (returned adjusted and never value-mapped), time-of-day mapping, then the
		/// default formatter with the settings' overrides. Inline formulas prefer the formula price
		/// format override. With a quote, an unknown name yields an empty string through the dummy
		/// formatter; without a quote, it yields null.
		/// </summary>
		public object TryGetDynamicMemberValue(string memberName)
		{
			if (memberName == Fields.Description.Name || memberName == _descriptionFieldNameWithType)
				return GetDescription();

			if (_quote is not null)
			{
				object result;
				if (_responseFormats.TryGetValue(memberName, out var overrideForResponse))
				{
					if (InputSymbol.IsInlineFormula())
					{
						result = _fieldMap[memberName][_quote, _priceFormat, _settings.PriceFormatType,
							_settings.FormulaPriceFormatOverride ?? overrideForResponse];
					}
					else
					{
						result = _fieldMap[memberName][_quote, _priceFormat, _settings.PriceFormatType,
							overrideForResponse];
					}
				}
				else if (_dateMappings.TryGetValue(memberName, out var dateField))
				{
					return BindableQuoteUtils.GetAdjustedDateTime(_quote, dateField, _settings.TimeDisplay,PublisherTimeZone);
				}
				else if (_timeOfDayMappings.TryGetValue(memberName, out var todField))
				{
					result = BindableQuoteUtils.GetAdjustedDateTime(_quote, todField, _settings.TimeDisplay,PublisherTimeZone);
				}
				else
				{
					var formatter = _fieldMap[memberName];
					if (InputSymbol.IsInlineFormula())
					{
						result = formatter[_quote, _priceFormat, _settings.PriceFormatType,
							_settings.FormulaPriceFormatOverride ?? _settings.PriceFormatOverride,
							_settings.DateFormatOverride];
					}
					else
					{
						result = formatter[_quote, _priceFormat, _settings.PriceFormatType,
							_settings.PriceFormatOverride,
							_settings.DateFormatOverride];
					}
				}

				// Only string results are mapped; for example, a mapping {"Y": "Yes"} turns "Y"
				// into "Yes".
				if (result is string strResult && _valueMappings.TryGetValue(memberName, out var mappings) &&
				    mappings.TryGetValue(strResult, out var mappedResult))
				{
					result = mappedResult;
				}

				return result;
			}

			return null;
		}
		
		/// <summary>
		/// Turns an encoded bind path back into its field's name; for example, a path encoded as
		/// "X_String_" yields "X".
		/// </summary>
		public bool TryGetFieldName(string bindPath, out string fieldName)
		{
			if (!string.IsNullOrEmpty(bindPath))
			{
				var formatter = _fieldMap[bindPath];

				if (formatter != FieldFormatter.DummyFormatter)
				{
					fieldName = formatter.Field.Name;
					return true;
				}
			}

			fieldName = null;
			return false;
		}

		/// <summary>
		/// Always returns true, so the dynamic binder never reports a missing member; unknown
		/// members produce null or an empty string.
		/// </summary>
		public override bool TryGetMember(GetMemberBinder binder, out object result)
		{
			return TryGetMember(binder.Name, out result);
		}
		
		// Special version to get directly by using a name that does not require GetMemberBinder
		public bool TryGetMember(string binderName, out object result)
		{
			// Check for _TickDirection suffix
			if (StripTickDirectionSuffix(binderName, out var baseName))
			{
				// A known direction is boxed through TickDirectionBoxes; otherwise the member
				// reads as null.
				if (TryGetCellTickDirectionMember(baseName, out var tickDirection))
				{
					result = TickDirectionBoxes.Box(tickDirection);
				}
				else
				{
					result = null;
				}
			}
			else
			{
				result = TryGetDynamicMemberValue(binderName);
			}
			
			return true;
		}
		
		/// <summary>
		/// For example, "Last_TickDirection" yields "Last". A null string or one without the suffix
		/// yields false.
		/// </summary>
		private static bool StripTickDirectionSuffix(string s, out string baseName)
		{
			if (s?.EndsWith(TickDirectionSuffix) == true)
			{
				baseName = s.Substring(0, s.Length - TickDirectionSuffix.Length);
				return true;
			}

			baseName = null;
			return false;
		}
		
		/// <summary>
		/// Looks up a direction in three places in order: the derived tick column entries, a
		/// recorded numeric movement, and finally the field's current value.
		/// </summary>
		public bool TryGetCellTickDirectionMember(string propertyName, out TickDirection tickDirection)
		{
			tickDirection = TickDirection.None;

			if (propertyName == null)
				return false;

			if (_tickDirections.ContainsKey(propertyName))
			{
				// For derived properties that are registered as _TickDirection members this is how direction would be found i.e. added in UpdateTickDirection().
				tickDirection = GetTickDirection(propertyName);
				return true;
			}

			if (NumericValuesMovements.TryGetValue(propertyName, out var val))
			{
				if (val.HasValue)
				{
					// For fields that are dependant on TickColored, TickIndicator.
					tickDirection = val.Value.TickDirection;
					return true;
				}
			}

			// Fills only a null placeholder that OnViewSpecLoaded left for a TickColored column
			// comparing a field with itself. A name with no entry at all returns false.
			var field = TryGetField(propertyName);
			if (field != null)
			{
				// For cases when there was no TickIndicator dependant column but still _TickDirection accessed.
				return UpdateNumericValueMovement(field, propertyName, out tickDirection, allowAdd: true);
			}

			return false;
		}

		/// <summary>
		/// Static properties are checked before the quote's fields; a field found in the map is
		/// reported with the General family.
		/// </summary>
		public BindableQuoteFieldInfo? TryGetFieldInfo(string fieldName)
		{
			if (__localProperties.TryGetValue(fieldName, out var fieldInfo))
			{
				return fieldInfo;
			}

			var formatter = _fieldMap[fieldName];
			if (formatter != FieldFormatter.DummyFormatter)
			{
				return new BindableQuoteFieldInfo(fieldName, formatter.Field.DataType, BindableQuoteFieldFamily.General);
			}

			return null;
		}
		
		private void UpdateNumericValueMovement(Field field, string fieldname)
		{
			UpdateNumericValueMovement(field, fieldname, out var tickDirection);
		}

		/// <summary>
		/// Records the movement of a numeric value under its bind path. It returns false for a null
		/// field, before the movement table exists, when there is no current value or when the name
		/// is not registered. With allowAdd, a null placeholder takes the value with None.
		/// Otherwise the direction comes from comparing with the stored value within 1e-9; for
		/// example, stored 10.0 and new 10.5 give Up and store 10.5, and a repeat of 10.5 then
		/// gives None.
		/// </summary>
		private bool UpdateNumericValueMovement(Field field, string fieldName, out TickDirection newTickDirection, bool allowAdd = false)
		{
			static TickDirection TickDirectionFromDiff(int d) => d > 0 ? TickDirection.Up : (d < 0 ? TickDirection.Down : TickDirection.None);

			newTickDirection = TickDirection.None;
			
			if (field == null || _numericValuesMovements == null)
				return false;
			
			var currentValue = TryGetCurrentValue(field);
			if (currentValue == null)
				return false;
			
			
			if (_numericValuesMovements.TryGetValue(fieldName, out var val))
			{
				if (val == null)
				{
					if (allowAdd) // This is needed because of _TickDirection suffix access.
					{
						_numericValuesMovements[fieldName] = (currentValue.Value, TickDirection.None);
						return true;
					}
				}
				else
				{
					newTickDirection = TickDirectionFromDiff(EpsilonCompare.Compare(currentValue.Value, val.Value.Val, 1e-9));
					_numericValuesMovements[fieldName] = (currentValue.Value, newTickDirection);
					return true;
				}
			}

			return false;
		}
		
		/// <summary>
		/// Converts Double fields (double or FixedPoint) and Long fields to double. Fields of
		/// String data type backed by short, int, long or double are converted too. Every other
		/// case yields null.
		/// </summary>
		private double? TryGetCurrentValue(Field fld)
		{
			if (fld.DataType is FieldDataType.Double)
			{
				if (fld is Field<double?> dbl)
				{
					return this.Get(dbl);
				}

				if (fld is Field<FixedPoint?> fp)
				{
					var v = this.Get(fp);
					return v == null ? null : (double?)v.Value;
				}
			}
			else if (fld.DataType is FieldDataType.Long)
			{
				if (fld is Field<long?> lng)
				{
					var v = this.Get(lng);
					return v == null ? null : (double?)v.Value;
				}
			}
			else if (fld.DataType is FieldDataType.String)
			{
				if (fld is Field<short?> sh)
				{
					var v = this.Get(sh);
					return v == null ? null : (double?)v.Value;
				}

				if (fld is Field<int?> n)
				{
					var v = this.Get(n);
					return v == null ? null : (double?)v.Value;
				}

				if (fld is Field<long?> lng)
				{
					var v = this.Get(lng);
					return v == null ? null : (double?)v.Value;
				}

				if (fld is Field<double?> dbl)
				{
					return this.Get(dbl);
				}
			}

			return null;
		}
		
		/// <summary>
		/// A null field marks a bulk change, which recomputes derived values and analytics and
		/// notifies everything. Some named fields have dedicated handling; other fields update
		/// their tick pairs. Every field then records its numeric movement and raises its own
		/// change argument.
		/// </summary>
		protected virtual void OnQuoteFieldChanged(Quote quote, Field field)
		{
			if (field == null)
			{
				UpdateDerivedProperties();
				UpdateAnalyticsSub();
				NotifyAllPropertiesChanged();
				return;
			}

			if (field.Name == Fields.Description.Name)
			{
				UpdateSymbolName();
			}
			else if (field.Name == Fields.SecurityType.Name)
			{
				UpdateAnalyticsSub();
			}
			else if (field.Name == "Percent Change")
			{
				NotifyPropertyChanged(new("PercentChangeValue"));
			}
			else if (field.Name == Ellevo.Data.TorriRix.SpecialFields.Legacy.ResolvedContract.Name)
			{
				if (IsChainItem)
					NotifyPropertyChanged(SymbolNamePropertyArgs);
			}
			else
			{
				if (_tickerCalculations.TryGetValue(field, out var c))
				{
					foreach (var tickField in c)
					{
						UpdateTickDirection(field, tickField);
					}
				}
			}

			if (field is WithValueType fv)
			{
				UpdateNumericValueMovement(field, EncodeBindPath(field.Name, fv.FieldValueType));
			}
			else
			{
				UpdateNumericValueMovement(field, EncodeBindPath(field.Name, null));
			}

			NotifyPropertyChanged(_fieldMap[field]);
		}

		/// <summary>
		/// Any quote property change refreshes status and may create analytics. Derived values are
		/// recomputed only when the status property itself changed.
		/// </summary>
		private void OnQuotePropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			UpdateStatusProperties();
			if (WithSynchronizationStatusHelpers.StatusPropertyArgs.MatchesWith(e))
				UpdateDerivedProperties();
			UpdateAnalyticsSub();
		}

		/// <summary>
		/// Replaces the map from the shared cache without raising any notification.
		/// </summary>
		private void OnQuoteFieldsChanged(Quote quote)
		{
			_fieldMap = GetPerFieldList(_quote.Fields);
		}

		/// <summary>
		/// Clears every mapping table and rebuilds it from the spec's columns. Each column's key is
		/// the first matching field spec's name and value type, or the column name. Only the first
		/// matching tick rule in the if-else chain applies per column. For example, a SignIndicator
		/// column "Chg" on field F maps (F, zero) to "Chg" and "Chg_TickDirection", both starting
		/// at None.
		/// </summary>
		private void OnViewSpecLoaded(BindableQuote sender, QuoteViewSpec quoteViewSpec)
		{
			_tickerCalculations.Clear();
			_tickerCalculationMappings.Clear();
			_tickDirections.Clear();
			_responseFormats.Clear();
			NumericValuesMovements.Clear();
			_dateMappings.Clear();
			_timeOfDayMappings.Clear();
			_valueMappings.Clear();

			foreach (var cvs in quoteViewSpec.Columns)
			{
				var legacyName = quoteViewSpec.FieldSpecs.Where(fs => cvs.FieldKeys.Contains(fs.Key)).FirstOrNull()
					?.Name ?? cvs.Name;

				var attributeName = EncodeBindPath(
								legacyName,
								quoteViewSpec.FieldSpecs.Where(fs => cvs.FieldKeys.Contains(fs.Key)).FirstOrNull()?.ValueType
							);

				if (cvs.Attributes.TickColored is ColumnAttribute<Field> colorAttrib)
				{
					if (cvs.Field != colorAttrib.Value)
						AddTickMapping(attributeName, cvs.Field, colorAttrib.Value);
					else
						NumericValuesMovements[attributeName] = null;
				}
				else if (cvs.Derivation is TickIndicator tickDerivation)
				{
					AddTickMapping(attributeName, tickDerivation.Field, tickDerivation.BaseField);
					AddTickMapping(attributeName + TickDirectionSuffix, tickDerivation.Field, tickDerivation.BaseField);
				}
				else if (cvs.Attributes.Sign is ColumnAttribute<Field> signAttrib)
				{
					AddTickMapping(attributeName, signAttrib.Value, Fields.SpecialFieldValue_Zero);
				}
				else if (cvs.Derivation is SignIndicator signDerivation)
				{
					AddTickMapping(attributeName, signDerivation.Field, Fields.SpecialFieldValue_Zero);
					AddTickMapping(attributeName + TickDirectionSuffix, signDerivation.Field, Fields.SpecialFieldValue_Zero);
				}

				if (cvs.Attributes.CustomFormatting is not null)
				{
					if (cvs.Attributes.CustomFormatting is ColumnAttribute<string> formatAttrib)
					{
						_responseFormats[attributeName] = formatAttrib.Value;
					}
				}

				if (cvs.Attributes.TimeZoneApplicable != TimeZoneApplicable.Not)
				{
					if (cvs.Field is Field<DateTime?> dateField)
					{
						_dateMappings[attributeName] = dateField;
					}
					else if (cvs.Field is Field<TimeOfDay?> todField)
					{
						_timeOfDayMappings[attributeName] = todField;
					}
				}

				if (cvs.Attributes.MapValues is not null)
				{
					_valueMappings[attributeName] = cvs.Attributes.MapValues;
				}
				// Each column is announced so bindings reread it under its new mappings.
				PropertyChanged?.Invoke(this, new(attributeName));
			}
		}

		/// <summary>
		/// Registers the compare field for the source field, appends the column to the pair's list
		/// and starts the column at None, which lets SetTickDirection update it later.
		/// </summary>
		private void AddTickMapping(string columnName, Field field, Field compareField)
		{
			if (!_tickerCalculations.ContainsKey(field))
				_tickerCalculations[field] = new HashSet<Field>();
			_tickerCalculations[field].Add(compareField);
			if (!_tickerCalculationMappings.ContainsKey((field, compareField)))
				_tickerCalculationMappings.Add((field, compareField), new List<string>());
			_tickerCalculationMappings[(field, compareField)].Add(columnName);

			_tickDirections[columnName] = TickDirection.None;
		}

		/// <summary>
		/// An all-properties change is expanded into the individual analytics result properties.
		/// </summary>
		private void OnAnalyticsPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.IsAllPropertiesArgs())
				NotifyPropertiesChanged(OptionAnalyticsHelpers.ResultsProperties);
			else
			{
				if (e != null)
					NotifyPropertyChanged(e);
			}
		}

		/// <summary>
		/// Unhooks itself once the format becomes stable and re-renders every cell.
		/// </summary>
		private void OnFormattingStateChanged(object sender, PropertyChangedEventArgs e)
		{
			if (_priceFormat.IsStable())
			{
				_priceFormat.PropertyChanged -= OnFormattingStateChanged;
				NotifyAllPropertiesChanged();
			}
		}

		/// <summary>
		/// Nulls the field before disposing, so a handler running during disposal sees a sender
		/// that no longer matches.
		/// </summary>
		private bool ClearChainSymbolsSubscription()
		{
			var chainSymbolsSubscription = _chainSymbolsSub;
			_chainSymbolsSub = null;
			if (chainSymbolsSubscription is not null)
			{
				chainSymbolsSubscription.PropertyChanged -= OnChainSymbolsPropertyChanged;
				chainSymbolsSubscription.Dispose();
				return true;
			}

			return false;
		}

		/// <summary>
		/// Reads the symbol list before the finally block unhooks and disposes the subscription.
		/// </summary>
		private IReadOnlyListEx<SymbolEntity> GetChainSymbolsAndClearSubscription()
		{
			var chainSymbolsSubscription = _chainSymbolsSub;
			_chainSymbolsSub = null;
			if (chainSymbolsSubscription is null) return null;
			{
				try
				{
					return chainSymbolsSubscription.Symbols;
				}
				finally
				{
					chainSymbolsSubscription.PropertyChanged -= OnChainSymbolsPropertyChanged;
					chainSymbolsSubscription.Dispose();
				}
			}
		}

		/// <summary>
		/// A sender that is not the current subscription, or any event after disposal has begun,
		/// just unhooks the handler.
		/// </summary>
		private void OnChainSymbolsPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (IsAlive && ReferenceEquals(sender, _chainSymbolsSub))
			{
				if (_chainSymbolsSub.IsStable())
				{
					ChainSymbols = GetChainSymbolsAndClearSubscription();
					UpdateStatusProperties();
				}
			}
			else
			{
				if (sender is LiveSymbolChainSymbols chainSymbols)
					chainSymbols.PropertyChanged -= OnChainSymbolsPropertyChanged;
			}
		}

		/// <summary>
		/// A description toggle forces SymbolName, analytics settings force a new analytics
		/// subscription, and formatting or display settings re-render every cell.
		/// </summary>
		private void OnSharedSettingsPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (BindableQuoteSharedSettings.ShowSymbolDescriptionPropertyArgs.MatchesWith(e))
				UpdateSymbolName(true);

			if (OptionAnalyticsHelpers.AllOptionAnalyticsParametersArgs.MatchesWith(e, false) ||
			    BindableQuoteSharedSettings.AnalyticsEnabledPropertyArgs.MatchesWith(e))
				UpdateAnalyticsSub(true);

			if (BindableQuoteSharedSettings.PriceFormatTypeArgs.MatchesWith(e)
			    || BindableQuoteSharedSettings.PriceFormatOverrideArgs.MatchesWith(e)
			    || BindableQuoteSharedSettings.DateFormatOverrideArgs.MatchesWith(e)
			    || BindableQuoteSharedSettings.FormulaPriceFormatOverrideArgs.MatchesWith(e)
			    || BindableQuoteSharedSettings.DateTimeModePropertyArgs.MatchesWith(e)
			    || BindableQuoteSharedSettings.CellChangeColoringModePropertyArgs.MatchesWith(e))
			{
				NotifyAllPropertiesChanged();
			}
		}

		private void OnSymbolChanged(SymbolEntity oldSymbol, SymbolEntity newSymbol, bool isResolved)
		{
			if (IsAlive) SymbolChanged?.Invoke(this, oldSymbol, newSymbol, isResolved);
		}

		private void OnSymbolResolutionCompleted(SymbolEntity originalSymbol, SymbolEntity resolvedSymbol, bool isValid)
		{
			if (IsAlive)
			{
				_isValid = isValid;
				SymbolResolutionCompleted?.Invoke(this, originalSymbol, resolvedSymbol, isValid);
			}
		}

		/// <summary>
		/// Sets the position to Inner whenever chain info is present and to None otherwise, then
		/// raises the event.
		/// </summary>
		private void OnChainItemInfoChanged(QuoteChainItemInfo oldValue, QuoteChainItemInfo newValue)
		{
			if (IsAlive)
			{
				if (newValue is not null)
				{
					_chainPosition = QuoteChainPosition.Inner;
				}
				else
				{
					_chainPosition = QuoteChainPosition.None;
				}

				ChainItemInfoChanged?.Invoke(this, oldValue, newValue);
			}
		}

		/// <summary>
		/// Unlike the other event raisers, this one does not check IsAlive.
		/// </summary>
		private void OnChainSymbolsChanged(IReadOnlyListEx<SymbolEntity> oldChain, IReadOnlyListEx<SymbolEntity> newChain)
		{
			SymbolChainChanged?.Invoke(this, oldChain, newChain);
		}

		/// <summary>
		/// True when args matches any entry of exceptions.
		/// </summary>
		private static bool IsExcepted(PropertyChangedEventArgs args, PropertyChangedEventArgs[] exceptions)
		{
			for (var index = 0; index < exceptions.Length; index++)
			{
				if (args.MatchesWith(exceptions[index], false))
					return true;
			}

			return false;
		}

		private static QuoteChainItemInfo TryGetChainInfo(SymbolEntity symbol) =>
			symbol is ParametrizedSymbolEntity params_ && params_.TryGet(out QuoteChainItemInfo info) ? info : null;

		/// <summary>
		/// Looks up the cache with a wrapper over the caller's sequence but stores the entry under
		/// a copied array. The cached key therefore cannot change if the caller's collection
		/// changes later.
		/// </summary>
		private static FieldMap GetPerFieldList(IEnumerable<Field> fields)
		{
			lock (_fieldListCache)
			{
				if (_fieldListCache.TryGetValue(new FieldList(fields), out var perFieldList)) return perFieldList;

				perFieldList = FieldMap.MakeNew(fields);
				_fieldListCache.Add(new FieldList(fields.ToArray()), perFieldList);
				return perFieldList;
			}
		}

		/// <summary>
		/// Joins the conversion parameters with commas; for example, two conversions render as
		/// "A,B". A null or empty entity yields an empty string.
		/// </summary>
		private static string GetConversions(ParametrizedSymbolEntity paramsEntity)
		{
			if (paramsEntity.IsNonEmpty())
			{
				// Collect all conversion symbols.
				var sb = new StringBuilder();
				foreach (var p in paramsEntity)
				{
					if (p is ConversionParameter)
						sb.AppendIf(sb.Length > 0, ",")
							.Append(p);
				}

				return sb.ToString();
			}

			return string.Empty;
		}

		private static string GetUserComment(ParametrizedSymbolEntity paramsEntity)
		{
			if (paramsEntity.IsNonEmpty() && paramsEntity.TryGet(out UserComment comment))
			{
				return comment.Value;
			}

			return null;
		}

		private static TickDirection IntToTickDirection(int dir)
		{
			if (dir > 0) return TickDirection.Up;
			if (dir < 0) return TickDirection.Down;

			return TickDirection.None;
		}

		/// <summary>
		/// A null value yields emptyStr, which is null by default; otherwise the value is scaled
		/// and formatted.
		/// </summary>
		private static string GetFormattedTheoValue(double? value, string format, double factor = 1.0,
			string emptyStr = null)
		{
			if (value == null) return emptyStr;

			return (value.Value * factor).ToString(format);
		}
		
		/// <summary>
		/// Tests the quote's InputSymbol, or the raw value, for type T. _inverse flips the answer
		/// through XOR, and ConvertBack is not supported.
		/// </summary>
		private sealed class IsEntityTypeConverter<T> : IValueConverter
		{
			private readonly bool _inverse;
			
			public IsEntityTypeConverter() : this(false)
			{
			}

			public IsEntityTypeConverter(bool inverse)
			{
				_inverse = inverse;
			}

			public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
			{
				if (value is BindableQuote quote)
					value = quote.InputSymbol;

				return _inverse ^ value is T;
			}

			public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
			{
				throw new NotSupportedException();
			}
		}

		#endregion

		#region Legacy Support Code For DataGrid

		/// <summary>
		/// Counts within a cycle of twice alternationCount, with the second half returned negated.
		/// For example, with 2: counters 0 to 3 give 0, 1, -2, -3, and 4 wraps to 0. A count of
		/// zero or less always gives 0.
		/// </summary>
		public static int CalcAltIndex(int counter, int alternationCount)
		{
			if (alternationCount > 0)
			{
				var altIndexCounter = counter % (2 * alternationCount);
				if (altIndexCounter >= alternationCount)
				{
					return -altIndexCounter;
				}

				return altIndexCounter;
			}

			return 0;
		}

		#endregion

		#region Aliases to required fields

		#region Sorting Processor Indexer

		/// <summary>
		/// The cache key for a field set. The hash is combined once at construction. Equality needs
		/// the same count and pairwise equal fields in the same order.
		/// </summary>
		private struct FieldList : IEnumerable<Field>, IEquatable<FieldList>
		{
			public FieldList(IEnumerable<Field> fields)
			{
				_fields = fields;
				_hashCode = HashCodeUtils.Combine(fields);
			}

			private readonly int _hashCode;
			private readonly IEnumerable<Field> _fields;

			public override int GetHashCode() => _hashCode;

			public static bool operator ==(FieldList x, FieldList y) => x.Equals(y);
			public static bool operator !=(FieldList x, FieldList y) => !x.Equals(y);
			public override bool Equals(object obj) => obj is FieldList && Equals((FieldList) obj);

			public bool Equals(FieldList other)
			{
				if (_fields.Count() != other.Count())
					return false;

				return _fields.Zip(other, (a, b) => a == b).All(a => a);
			}

			public IEnumerator<Field> GetEnumerator()
			{
				return _fields.GetEnumerator();
			}

			IEnumerator IEnumerable.GetEnumerator()
			{
				return _fields.GetEnumerator();
			}
		}

		#endregion
		#endregion Aliases to required fields

		#region Delegates

		/// <summary>
		/// Event signatures; each passes the sending quote first, followed by the old and new
		/// values or the resolution outcome.
		/// </summary>
		public delegate void ChainItemInfoChangedEvent(BindableQuote sender, QuoteChainItemInfo oldValue, QuoteChainItemInfo newValue);

		public delegate void SymbolChainChangedEvent(BindableQuote sender, IReadOnlyListEx<SymbolEntity> oldChain, IReadOnlyListEx<SymbolEntity> newChain);

		public delegate void SymbolChangedEvent(BindableQuote sender, SymbolEntity oldSymbol, SymbolEntity newSymbol, bool isResolved);

		public delegate void SymbolResolutionCompletedEvent(BindableQuote sender, SymbolEntity originalSymbol, SymbolEntity resolvedSymbol, bool isValid);

		public delegate void ViewSpecLoadedEventHandler(BindableQuote sender, QuoteViewSpec quoteViewSpec);

		#endregion
	}
}
