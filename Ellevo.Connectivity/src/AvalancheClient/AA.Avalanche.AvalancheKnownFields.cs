/*
 * Declares the set of named fields carried by Avalanche requests and replies as public members of
 * a FieldCollection subclass, each tagged with a FieldUniqueId string and usually a Description.
 * Several id strings differ only in letter case, such as "symbol" and "Symbol", "folderid" and
 * "folderId", or "PARAMSET" and "paramSet", and each of these is declared as its own member.
 * Members of nullable type can hold null to stand for no value. Plain bool, int, DateTime and Guid
 * members always hold a value, which is the type's default until set.
 */
using System;
using System.ComponentModel;
using QuadeRex;
using Ellevo.Connectivity.IpcClient;

namespace Ellevo.Connectivity.AvalancheClient
{
    // Set of fields
    public class AvalancheKnownFields : FieldCollection
    {
        /// <summary>
        /// An explicit public parameterless constructor, so an instance can be created with no
        /// arguments and its members set one at a time.
        /// </summary>
        public AvalancheKnownFields() { }

        /// <summary>
        /// The id is lower-case "symbol"; AlertSymbol below uses "Symbol", which differs only in
        /// case, so the two are separate ids and separate members.
        /// </summary>
        [FieldUniqueId("symbol")]
        [Description("Price symbol")]
        public string Symbol;

        [FieldUniqueId("name")]
        [Description("Item name")]
        public string Name;

        [FieldUniqueId("description")]
        [Description("Detailed item description")]
        public string Description;

        [FieldUniqueId("exchange_description")]
        [Description("Exchange description")]
        public string ExchangeDescription;

        /// <summary>
        /// The alert members from here through AlertDateCreated all use capitalized ids, unlike the
        /// lower-case ids above.
        /// </summary>
        [FieldUniqueId("Symbol")]
        [Description("Alert symbol")]
        public string AlertSymbol;

        [FieldUniqueId("Sound")]
        [Description("Alert sound")]
        public string AlertSound;

        [FieldUniqueId("Email")]
        [Description("Notification e-mail address for alert")]
        public string AlertEmail;

        [FieldUniqueId("Message")]
        [Description("Alert message")]
        public string AlertMessage;

        /// <summary>
        /// The threshold in AlertAbove is a string, while the amount in AlertAboveBy is a double?;
        /// AlertAboveByAbsolute tells whether that amount is absolute or relative, and null in
        /// either nullable member means no value was given.
        /// </summary>
        [FieldUniqueId("Above")]
        [Description("Value or price from which selected alert field should be greater")]
        public string AlertAbove;

        [FieldUniqueId("AboveBy")]
        [Description("Amound by which selected alert field should be greater than selected value or price")]
        public double? AlertAboveBy;

        [FieldUniqueId("AboveByAbsolute")]
        [Description("Specifies whether the above amount is absolute or relative")]
        public bool? AlertAboveByAbsolute;

        /// <summary>
        /// Mirrors the Above group: a string threshold, a double? amount and a bool?
        /// absolute-or-relative flag, where each null means no value was given.
        /// </summary>
        [FieldUniqueId("Below")]
        [Description("Value or price from which selected alert field should be less")]
        public string AlertBelow;

        [FieldUniqueId("BelowBy")]
        [Description("Amound by which selected alert field should be less than selected value or price")]
        public double? AlertBelowBy;

        [FieldUniqueId("BelowByAbsolute")]
        [Description("Specifies whether the below amount is absolute or relative")]
        public bool? AlertBelowByAbsolute;

        /// <summary>
        /// ShowPopup, TextToSpeech and Enabled are plain bool, so an instance that never sets them
        /// holds false; unlike the bool? members above, they cannot tell "not given" apart from
        /// false.
        /// </summary>
        [FieldUniqueId("ShowPopup")]
        [Description("Show alert popup")]
        public bool AlertShowPopup;

        [FieldUniqueId("TextToSpeech")]
        [Description("Use text-to-speech for alert notification")]
        public bool AlertTextToSpeech;

        [FieldUniqueId("Enabled")]
        [Description("Alert enabled")]
        public bool AlertEnabled;

        /// <summary>
        /// Non-nullable, so an unset creation date holds default(DateTime), which is
        /// DateTime.MinValue, and not null.
        /// </summary>
        [FieldUniqueId("DateCreated")]
        [Description("Alert creation date")]
        public DateTime AlertDateCreated;

        [FieldUniqueId("rowguid")]
        [Description("Row GUID")]
        public Guid RowGuid;

        [FieldUniqueId("exchange_code")]
        [Description("Exchange code")]
        public string ExchangeCode;

        [FieldUniqueId("exchange_group")]
        [Description("Exchange group")]
        public string ExchangeGroup;

        [FieldUniqueId("alt_exchange")]
        [Description("Alternate exchange codes")]
        public string AltExchanges;

        [FieldUniqueId("security_type")]
        [Description("Security type")]
        public string SecurityType;

        /// <summary>
        /// A nullable TradeSession value; the session's name travels separately as a string under
        /// "session_name".
        /// </summary>
        [FieldUniqueId("session")]
        [Description("Trade session")]
        public TradeSession? TradeSession;

        [FieldUniqueId("session_name")]
        [Description("Trade session name")]
        public string TradeSessionName;

        [FieldUniqueId("expirationDate")]
        [Description("Expiration date")]
        public DateTime? ExpirationDate;

        [FieldUniqueId("displayDate")]
        [Description("Display date")]
        public DateTime? DisplayDate;

        /// <summary>
        /// TimeZoneName and TimeZoneName2 share a description but have different ids, "Field_1" and
        /// "TIMEZONE_NAME", so each maps to a separate field.
        /// </summary>
        [FieldUniqueId("Field_1")]
        [Description("Time zone name.")]
        public string TimeZoneName;

        [FieldUniqueId("TIMEZONE_NAME")]
        [Description("Time zone name.")]
        public string TimeZoneName2;

        /// <summary>
        /// int? so that a missing DST shift is null and is not mistaken for a shift of 0.
        /// </summary>
        [FieldUniqueId("DSTShift")]
        [Description("DST shift.")]
        public int? DSTShift;

        [FieldUniqueId("pattern")]
        [Description("Seach pattern")]
        public string Pattern;

        // Content templating
        #region Content Templating
        [FieldUniqueId("folderid")]
        [Description("ID of the folder being requested")]
        public int FolderId;

        /// <summary>
        /// ParentSuid and FolderSuid are nullable Suid values, described as IDs given as strings,
        /// whereas FolderId above is a plain int.
        /// </summary>
        [FieldUniqueId("parentId")]
        [Description("Parent folder ID as string")]
        public Suid? ParentSuid;

        /// <summary>
        /// The id "folderId" differs from FolderId's "folderid" only in the case of one letter,
        /// which is what keeps the int and Suid forms apart.
        /// </summary>
        [FieldUniqueId("folderId")]
        [Description("Folder ID as string")]
        public Suid? FolderSuid; // folderId

        [FieldUniqueId("includeNameSpace")]
        [Description("Flag on whether to include namespaces for UDFs")]
        public bool? IncludeNamespace;

        [FieldUniqueId("scriptId")]
        [Description("ID of UDF leaf as string")]
        public Suid? ScriptId;

        /// <summary>
        /// SyntaxVersion and MarketScriptVisibility are int?, so "not given" (null) stays distinct
        /// from 0.
        /// </summary>
        [FieldUniqueId("syntaxversion")]
        [Description("Market script syntax version")]
        public int? SyntaxVersion;

        [FieldUniqueId("visibility")]
        [Description("Market script visibility")]
        public int? MarketScriptVisibility;

        [FieldUniqueId("namespace")]
        [Description("Market script namespace")]
        public string MarketScriptNamespace;

        [FieldUniqueId("foldername")]
        [Description("Folder name")]
        public string FolderName;

        [FieldUniqueId("definition")]
        [Description("Market script definition")]
        public string Definition;

        /// <summary>
        /// Plain int, so precision reads 0 when it is not set.
        /// </summary>
        [FieldUniqueId("precision")]
        [Description("Market script precision")]
        public int Precision;

        [FieldUniqueId("currency")]
        [Description("Market script currency")]
        public string Currency;

        [FieldUniqueId("currencysrc")]
        [Description("Market script currency source")]
        public string CurrencySource;

        [FieldUniqueId("newname")]
        [Description("New name for market script or folder")]
        public string NewName;

        /// <summary>
        /// DeleteAll and Override are plain bool and stay false unless set, so deleting non-empty
        /// items and overriding a public script are off by default.
        /// </summary>
        [FieldUniqueId("deleteAll")]
        [Description("Delete non-empty market script or folder")]
        public bool DeleteAll;

        [FieldUniqueId("override")]
        [Description("Override public script")]
        public bool Override;

        // Symbol Sets
        [FieldUniqueId("underlier")]
        [Description("Underying symbol")]
        public string Underlier;

        [FieldUniqueId("lotUnits")]
        [Description("Lot units")]
        public string LotUnits;

        /// <summary>
        /// ConversionFactor carries no Description attribute, and neither do RootSymbolType,
        /// Proprietary, Search and SearchType below.
        /// </summary>
        [FieldUniqueId("conversionFactor")]
        public double? ConversionFactor;

        [FieldUniqueId("strikePrice")]
        [Description("Option strike price")]
        public double? StrikePrice;

        [FieldUniqueId("putCall")]
        [Description("Option put or call flag")]
        public string PutCall;

        [FieldUniqueId("optionRoot")]
        [Description("Option root symbol")]
        public string OptionRoot;

        [FieldUniqueId("user_permissioned")]
        [Description("Whether the user is permissioned for the item")]
        public bool UserPermissioned;

        /// <summary>
        /// Uses the short generic id "type" for the root symbol type.
        /// </summary>
        [FieldUniqueId("type")]
        public int RootSymbolType;

        [FieldUniqueId("proprietary")]
        public int Proprietary;

        [FieldUniqueId("search")]
        public string Search;

        [FieldUniqueId("searchType")]
        public int SearchType;

        /// <summary>
        /// ParameterSet and ParamSet share a description, but their ids "PARAMSET" and "paramSet"
        /// differ only in case, so they are two fields.
        /// </summary>
        [FieldUniqueId("PARAMSET")]
        [Description("Parameter set")]
        public string ParameterSet;

        [FieldUniqueId("paramSet")]
        [Description("Parameter set")]
        public string ParamSet;

        /// <summary>
        /// KEY, VALUE, USER, USERAGENT and SSO ids are all upper case, matching "PARAMSET" and
        /// unlike "paramSet".
        /// </summary>
        [FieldUniqueId("KEY")]
        [Description("Parameter key")]
        public string Key;

        [FieldUniqueId("VALUE")]
        [Description("Parameter value")]
        public string Value;

        [FieldUniqueId("USER")]
        [Description("User name")]
        public string User;

        [FieldUniqueId("USERAGENT")]
        [Description("User agent")]
        public string UserAgent;

        /// <summary>
        /// Sso is held as an int, not a bool, so it holds 0 until set.
        /// </summary>
        [FieldUniqueId("SSO")]
        [Description("SSO user")]
        public int Sso;

        // Access permissions
        [FieldUniqueId("permissionType")]
        [Description("Group/symbol access permission type")]
        public int PermissionType;

        [FieldUniqueId("group")]
        [Description("ID of the group associated with concrete folder/symbol access permission")]
        public string Group;

        [FieldUniqueId("src_login")]
        [Description("Source user login")]
        public string SourceLogin;

        /// <summary>
        /// One string may hold several logins separated by commas, as the description says, so
        /// callers join or split the list themselves.
        /// </summary>
        [FieldUniqueId("dst_login")]
        [Description("Destination user login (or comma-separated list)")]
        public string DestinationLogin;

        // Table Processor
        [FieldUniqueId("FID")]
        [Description("Unique ID of a feed field")]
        public string Fid;

        [FieldUniqueId("fidGroup")]
        [Description("Unique ID of a feed source.")]
        public string FidGroup;

        /// <summary>
        /// int? keeps an unknown table-support value (null) apart from 0.
        /// </summary>
        [FieldUniqueId("table_supported")]
        [Description("Table supported")]
        public int? TableSupported;

        [FieldUniqueId("FORMULA")]
        [Description("MarketScript symbol or inline formula definition.")]
        public string Formula;

        [FieldUniqueId("calendar")]
        [Description("Calendar name.")]
        public string Calendar;

        /// <summary>
        /// FromDate and ToDate use the Date type, while ExpirationDate and DisplayDate above use
        /// DateTime?.
        /// </summary>
        [FieldUniqueId("from")]
        [Description("From date.")]
        public Date FromDate;

        [FieldUniqueId("to")]
        [Description("To date.")]
        public Date ToDate;

        // Distributed Search
        [FieldUniqueId("ondate")]
        [Description("Table on date")]
        public string OnDate;

        [FieldUniqueId("treepath")]
        [Description("Search root folder")]
        public string Treepath;

        // Batch Upload

        [FieldUniqueId("symbollist")]
        [Description("Symbol list")]
        public string SymbolList;

        [FieldUniqueId("datasource")]
        [Description("User data source")]
        public string DataSource;

        [FieldUniqueId("notificationkey")]
        [Description("Key for data set release notes")]
        public string NotificationKey;

        /// <summary>
        /// CurveBuilderViable is an int?, so it can be left null.
        /// </summary>
        [FieldUniqueId("CurveBuilderViable")]
        [Description("is viable for CurveBuilder")]
        public int? CurveBuilderViable;

        /// <summary>
        /// Stored under id "showall" as a plain int, so it holds 0 unless set.
        /// </summary>
        [FieldUniqueId("showall")]
        [Description("show items the user is not permissioned to use")]
        public int ShowUnpermissioned;

        [FieldUniqueId("frequency")]
        [Description("Frequency of the data")]
        public string Frequency;

        /// <summary>
        /// Plain bool, so individual errors are not ignored for batched uploads unless this is set
        /// to true.
        /// </summary>
        [FieldUniqueId("ignoreErrors")]
        [Description("Indicates whether individual errors should be ignored for batched upload requests.")]
        public bool IgnoreErrors;
        #endregion Content Templating
    }
}
