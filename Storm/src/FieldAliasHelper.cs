using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ellevo;
using QuadeRex;
using QuadeRex.Collections;
using QuadeRex.Diagnostics;
using Ellevo.Data;

namespace Storm;

/// <summary>
/// A <see langword="static"/> type containing definitions for all known
/// fields (those that exist on the conventional FID tracks) and aliases
/// for Storm consumption.
/// </summary>
/// <remarks>
/// <para>
/// The included types and their data are for use with late-binding, too!
/// </para>
/// </remarks>
public static class FieldAliasHelper
{
    private static readonly object __syncRoot = new();
    private static readonly Dictionary<FieldSetId, (ReadOnlyArray<FieldSpec> fieldSpecs, ReadOnlyMap<string, string> aliases)> __fieldsAndAliases = [];

    private static readonly ReadOnlyArray<(string alias, RemapDefinition fieldSpecName)> __aliasToKnownFields =
        new (string alias, RemapDefinition fieldSpecName)[]
        {
            ("a", "Ask"),
            ("asksize", "AskSize"),
            ("askdate", CustomFields.AskDate),
            ("asktime", CustomFields.AskTime),
            ("asktimeutc", CustomFields.AskTime),
            ("askdatetimeutc", "AskDateTimeUtc"),
            ("b", "Bid"),
            ("bidsize", "BidSize"),
            ("biddate", CustomFields.BidDate),
            ("bidtime", CustomFields.BidTime),
            ("bidtimeutc", CustomFields.BidTime),
            ("biddatetimeutc", "BidDateTimeUtc"),
            ("blocktrade", "BlockTradePrice"),
            ("blocktradetime", "BlockTradeDateTimeUtc"),
            ("call/put", "PutCallUnderlier"),
            ("putcall", "PutCallUnderlier"),
            ("cd", "DisplayContractExpDate"),
            ("cdate", "DisplayContractExpDate"),
            ("contract", "DisplayContractExpDate"),
            ("contractdate", "DisplayContractExpDate"),
            ("change", "NetChange"),
            ("nc", "NetChange"),
            ("netchange", "NetChange"),
            ("netchg", "NetChange"),
            ("cp", "PercentChange"),
            ("changeperc", "PercentChange"),
            ("chg last", "ChangeFromLast"),
            ("chglast", "ChangeFromLast"),
            ("closedate", "CloseDate"),
            ("conversionfactor", "ConvFactor"),
            ("currentsession", "CurrentTradeSession"),
            ("d", "Description"),
            ("date", CustomFields.TradeDate),
            ("desc", "Description"),
            ("ec", "ExchangeCode"),
            ("ed", "ExpirationDate"),
            ("endtime", "SessionStopTime"),
            ("endtimeutc", "TradeStopTimeUtc"),
            ("exchangecode", "ExchangeCode"),
            ("exchangeid", "ExchangeId"),
            ("exchid", "ExchangeId"),
            ("expdate", "ExpirationDate"),
            ("expiration", "ExpirationDate"),
            ("expirationdate", "ExpirationDate"),
            ("displaydate", "DisplayDate"),
            ("h", "High"),
            ("l", "Low"),
            ("c", "HistoricClose"),
            ("lastprice", "Last"),
            ("lastclose", "LastClose"),
            ("lasthigh", "LastHigh"),
            ("lastlow", "LastLow"),
            ("lastopen", "LastOpen"),
            ("historicvolume", "HistoricVolume"),
            ("impvol", "ImpVol"),
            ("mrv", "MostRecentValue"),
            ("lastvalue", "MostRecentValue"),
            ("mostrecentvalue", "MostRecentValue"),
            ("recent", "MostRecentValue"),
            ("recentvalue", "MostRecentValue"),
            ("most recent value date", "MostRecentValueDate"),
            ("mrvdate", "MostRecentValueDate"),
            ("lastvaluedate", "MostRecentValueDate"),
            ("mostrecentvaluedate", "MostRecentValueDate"),
            ("recentdate", "MostRecentValueDate"),
            ("recentvaluedate", "MostRecentValueDate"),
            ("lastvol", "LastVolume"),
            ("lotsize", "LotSize"),
            ("lotunit", "LotUnit"),
            ("midpoint", "MidPoint"),
            ("mp", "MidPoint"),
            ("mpoint", "MidPoint"),
            ("o", "Open"),
            ("offpeakaggregate", "OffPeakDailyAggregate"),
            ("oi", "OpenInterest"),
            ("openinterest", "OpenInterest"),
            ("opint", "OpenInterest"),
            ("opinterest", "OpenInterest"),
            ("optionroot", "OptionRoot"),
            ("p", "Last"),
            ("pc", "HistoricClose"),
            ("pcd", "CloseDate"),
            ("peakaggregate", "PeakDailyAggregate"),
            ("percchg", "PercentChange"),
            ("percentchange", "PercentChange"),
            ("pp", "PrevLast"),
            ("prev vol", "LastVolume"),
            ("prevclose", "LastClose"),
            ("prev close", "LastClose"),
            ("prevclosedate", "CloseDate"),
            ("prevhigh", "LastHigh"),
            ("previousclose", "LastClose"),
            ("previoushigh", "LastHigh"),
            ("previouslow", "LastLow"),
            ("previousopen", "LastOpen"),
            ("previousprice", "PrevLast"),
            ("previoussettle", "HistoricClose"),
            ("previoussettledate", "CloseDate"),
            ("previousvolume", "LastVolume"),
            ("prevlow", "LastLow"),
            ("prevopen", "LastOpen"),
            ("prevprice", "PrevLast"),
            ("prevprice2", "PrevLast2"),
            ("prevprice3", "PrevLast3"),
            ("prevprice4", "PrevLast4"),
            ("prev price2", "PrevLast2"),
            ("prev price3", "PrevLast3"),
            ("prev price4", "PrevLast4"),
            ("prevsettle", "HistoricClose"),
            ("prevsettledate", "CloseDate"),
            ("prevvol", "LastVolume"),
            ("prevvolume", "LastVolume"),
            ("price", "Last"),
            ("quoteupdatetype", "QuoteUpdateType"),
            ("s", "Close"),
            ("sdate", "SettleDate"),
            ("securitytype", "SecurityType"),
            ("sectype", "SecurityType"),
            ("sessionend", "SessionStopTimeUtc"),
            ("sessionendutc", "SessionStopTimeUtc"),
            ("sessionstart", "SessionStartTimeUtc"),
            ("sessionstartutc", "SessionStartTimeUtc"),
            ("settledate", "SettleDate"),
            ("starttime", "TradeStartTime"),
            ("starttimeutc", "TradeStartTimeUtc"),
            ("tc", "TickCount"),
            ("td", CustomFields.TradeDate),
            ("theoval", "TheoVal"),
            ("tick", "TickCount"),
            ("tickcount", "TickCount"),
            ("tickct", "TickCount"),
            ("time", CustomFields.TradeTime),
            ("totalvol", "Volume"),
            ("tradedate", CustomFields.TradeDate),
            ("tradedatetimeutc", "TradeDateTimeUtc"),
            ("tradesize", "TradeVolume"),
            ("tradetime", CustomFields.TradeTime),
            ("tradetimeutc", CustomFields.TradeTime),
            ("tradevol", "TradeVolume"),
            ("tradevolume", "TradeVolume"),
            ("ts", "TradeVolume"),
            ("tt", CustomFields.TradeTime),
            ("tv", "Volume"),
            ("tvol", "Volume"),
            ("vol", "Volume"),
        };

    /// <summary>
    /// Ensures that the <see cref="FieldSpec"/> and aliases described by a
    /// <see cref="FieldSetFacet"/> are available to query elsewhere.
    /// </summary>
    /// <param name="fieldSetId">
    /// A <typeparamref name="FieldSetId"/> from which to query alias
    /// definitions.
    /// </param>
    /// <param name="fieldSetFacet">
    /// The <see cref="FieldSetFacet"/> from which to obtain the
    /// <see cref="FieldSet"/>.
    /// </param>
    /// <exception cref="ArgumentNullException"/>
    public static async ValueTask<(ReadOnlyArray<FieldSpec> fieldSpecs, ReadOnlyMap<string, string> aliases)> EnsureAliases(
        FieldSetId fieldSetId, FieldSetFacet fieldSetFacet) =>
        await EnsureAliases(fieldSetId, fieldSetFacet, CancellationToken.None);

    /// <summary>
    /// Ensures that the <see cref="FieldSpec"/> and aliases described by a
    /// <see cref="FieldSetFacet"/> are available to query elsewhere.
    /// </summary>
    /// <param name="fieldSetId">
    /// A <typeparamref name="FieldSetId"/> from which to query alias
    /// definitions.
    /// </param>
    /// <param name="fieldSetFacet">
    /// The <see cref="FieldSetFacet"/> from which to obtain the
    /// <see cref="FieldSet"/>.
    /// </param>
    /// <param name="cancellationToken">
    /// A <see cref="CancellationToken"/> that may be used to abort operation
    /// early (bailing out).
    /// </param>
    /// <exception cref="ArgumentNullException"/>
    /// <exception cref="OperationCanceledException"/>
    public static async ValueTask<(ReadOnlyArray<FieldSpec> fieldSpecs, ReadOnlyMap<string, string> aliases)> EnsureAliases(
        FieldSetId fieldSetId, FieldSetFacet fieldSetFacet, CancellationToken cancellationToken)
    {
        fieldSetId.ThrowIfNull(nameof(fieldSetId));
        fieldSetFacet.ThrowIfNull(nameof(fieldSetFacet));

        lock (__syncRoot)
        {
            if (__fieldsAndAliases.TryGetValue(fieldSetId, out var fieldsAndAliases))
                return fieldsAndAliases;
        }

        FieldSet fieldSet = fieldSetFacet.GetFieldSet(fieldSetId);
        return await EnsureAliases(fieldSet, cancellationToken);
    }

    private static bool TryGetFieldsAndAliasesLocked(
        FieldSetId fieldSetId,
        out (ReadOnlyArray<FieldSpec> fieldSpecs, ReadOnlyMap<string, string> aliases) fieldsAndAliases)
    {
        lock (__syncRoot)
        {
            if (__fieldsAndAliases.TryGetValue(fieldSetId, out fieldsAndAliases))
                return true;
        }

        fieldsAndAliases = default;
        return false;
    }

    /// <summary>
    /// Ensures that the <see cref="FieldSpec"/> and aliases described by a
    /// <see cref="FieldSet"/> are available to query elsewhere.
    /// </summary>
    /// <param name="fieldSet">
    /// The <see cref="FieldSet"/> whose fields and aliases are to be
    /// made available.
    /// </param>
    /// <exception cref="ArgumentNullException"/>
    public static async ValueTask<(ReadOnlyArray<FieldSpec> fieldSpecs, ReadOnlyMap<string, string> aliases)> EnsureAliases(
        FieldSet fieldSet) =>
        await EnsureAliases(fieldSet, CancellationToken.None);

    /// <summary>
    /// Ensures that the <see cref="FieldSpec"/> and aliases described by a
    /// <see cref="FieldSet"/> are available to query elsewhere.
    /// </summary>
    /// <param name="fieldSet">
    /// The <see cref="FieldSet"/> whose fields and aliases are to be
    /// made available.
    /// </param>
    /// <param name="cancellationToken">
    /// A <see cref="CancellationToken"/> that may be used to abort operation
    /// early (bailing out).
    /// </param>
    /// <exception cref="ArgumentNullException"/>
    /// <exception cref="OperationCanceledException"/>
    public static async ValueTask<(ReadOnlyArray<FieldSpec> fieldSpecs, ReadOnlyMap<string, string> aliases)> EnsureAliases(
        FieldSet fieldSet, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        fieldSet.ThrowIfNull(nameof(fieldSet));

        lock (__syncRoot)
        {
            if (__fieldsAndAliases.TryGetValue(fieldSet.Id, out var fieldsAndAliases))
                return fieldsAndAliases;
        }

        var fieldSpecsArray = fieldSet.ValueFields;
        var fieldSpecsCount = fieldSpecsArray.Count;

        var fieldSpecNamesAndAliasesComparer =
            StringComparerFactory.InvariantCultureIgnoreCaseComparer
                .GetDictionaryComparer();
        var aliasToFieldSpecName =
            new ReadOnlyDictionary<string, string>(
                capacity: fieldSpecsCount + __aliasToKnownFields.Count,
                comparer: fieldSpecNamesAndAliasesComparer);

        // Prefer the known aliases, instead of the fields themselves,
        // wherever possible. This is to avoid the fields from sources
        // like Mozart (v3.x.x) and MDF (v2.x.x) that may end in a number
        // indicating its source in terms of state (e.g. Close can be
        // Open[1]), but are either not understood consistently across
        // every source (such as OptionRoot[1]) -- or are and not desired,
        // statefully (e.g. last open[1]?).

        // Build a look-up for known aliases first, so that when there is
        // a conflict, the type that we are already referencing is chosen
        // over an alias that we may generically auto-generate.
        // (Preventing a conflict entirely is the ideal, but we can't rely
        // prevention alone.)
        aliasToFieldSpecName.AddRange(
            __aliasToKnownFields.Select(x => KeyValuePairHelper.From(x.alias, x.fieldSpecName.Name)));


        aliasToFieldSpecName.AddRange(
            fieldSpecsArray.Select(fieldSpec => KeyValuePairHelper.From(fieldSpec.Key, fieldSpec.Name)));

        ReadOnlyMap<string, string> aliases;
        {
            var aliasesConflicting = aliasToFieldSpecName
                .AsKeyValuePairLinq()
                .GroupBy(x => x.Key, fieldSpecNamesAndAliasesComparer)
                .Where(x => x.Count() > 1);

            if (aliasesConflicting.Any())
            {
                aliases =
                    new ReadOnlyDictionary<string, string>(aliasToFieldSpecName
                        .AsKeyValuePairLinq()
                        .DistinctBy(x => x.Key, fieldSpecNamesAndAliasesComparer));
            }
            else
            {
                aliases = aliasToFieldSpecName;
            }
        }

        lock (__syncRoot)
        {
            __fieldsAndAliases[fieldSet.Id] = (fieldSpecsArray, aliases);
        }

        return (fieldSpecsArray, aliases);
    }

    /// <summary>
    /// Replaces any aliases found in <paramref name="fields"/> by the
    /// <see cref="FieldSpec"/> names they represent.
    /// </summary>
    /// <remarks>
    /// Mozart sometime sends aliases in the response. Add to that BCAST, which
    /// always uses aliases whenever possible, we need a way to promote the
    /// aliased field names (<c>"ed"</c>) to the name that it represents
    /// (<c>"ExpirationDate"</c>).
    /// </remarks>
    /// <param name="fieldSetId">
    /// A <typeparamref name="FieldSetId"/> identifying the <see cref="FieldSet"/>
    /// that <paramref name="fields"/> are based on.
    /// </param>
    /// <param name="fields">
    /// A <see cref="IList{T}"/> of <typeparamref name="string"/> where strings
    /// are zero or more field names or aliases of field names.
    /// </param>
    /// <param name="fieldSetFacet">
    /// The <see cref="FieldSetFacet"/> from which to obtain any known aliases.
    /// </param>
    /// <exception cref="ArgumentNullException">
    /// One or more of the parameters is <see langword="null"/>.
    /// </exception>
    /// <exception cref="OperationCanceledException">
    /// The underlying operation stopped before <see cref="EnsureAliases(FieldSetId,FieldSetFacet,System.Threading.CancellationToken)"/> returned.
    /// </exception>
    public static async ValueTask ReplaceAliases(
        FieldSetId fieldSetId, IList<string> fields, FieldSetFacet fieldSetFacet)
    {
        await ReplaceAliases(fieldSetId, fields, fieldSetFacet, CancellationToken.None);
    }

    /// <summary>
    /// Replaces any aliases found in <paramref name="fields"/> by the
    /// <see cref="FieldSpec"/> names they represent.
    /// </summary>
    /// <remarks>
    /// Mozart sometime sends aliases in the response. Add to that BCAST, which
    /// always uses aliases whenever possible, we need a way to promote the
    /// aliased field names (<c>"ed"</c>) to the name that it represents
    /// (<c>"ExpirationDate"</c>).
    /// </remarks>
    /// <param name="fieldSet">
    /// The <see cref="FieldSet"/> that <paramref name="fields"/> are based on.
    /// </param>
    /// <param name="fields">
    /// A <see cref="IList{T}"/> of <typeparamref name="string"/> where strings
    /// are zero or more field names or aliases of field names.
    /// </param>
    /// <exception cref="ArgumentNullException">
    /// One or more of the parameters is <see langword="null"/>.
    /// </exception>
    /// <exception cref="OperationCanceledException">
    /// The underlying operation stopped before <see cref="EnsureAliases(FieldSet,System.Threading.CancellationToken)"/> returned.
    /// </exception>
    public static async ValueTask ReplaceAliases(
        FieldSet fieldSet, IList<string> fields)
    {
        await ReplaceAliases(fieldSet, fields, CancellationToken.None);
    }

    /// <summary>
    /// Replaces any aliases found in <paramref name="fields"/> by the
    /// <see cref="FieldSpec" /> names they represent.
    /// </summary>
    /// <remarks>
    /// Mozart sometime sends aliases in the response. Add to that BCAST, which
    /// always uses aliases whenever possible, we need a way to promote the
    /// aliased field names (<c>"ed"</c>) to the name that it represents
    /// (<c>"ExpirationDate"</c>).
    /// </remarks>
    /// <param name="fieldSetId">
    /// A <typeparamref name="FieldSetId"/> identifying the <see cref="FieldSet"/>
    /// that <paramref name="fields"/> are based on.
    /// </param>
    /// <param name="fields">
    /// A <see cref="IList{T}"/> of <typeparamref name="string"/> where strings
    /// are zero or more field names or aliases of field names.
    /// </param>
    /// <param name="fieldSetFacet">
    /// The <see cref="FieldSetFacet"/> from which to obtain any known aliases.
    /// </param>
    /// <param name="cancellationToken">
    /// A <see cref="CancellationToken"/> that may be used to abort operation
    /// early (bailing out).
    /// </param>
    /// <exception cref="ArgumentNullException">
    /// One or more of the parameters is <see langword="null"/>.
    /// </exception>
    /// <exception cref="OperationCanceledException">
    /// The underlying operation stopped before <see cref="EnsureAliases(FieldSetId,FieldSetFacet,System.Threading.CancellationToken)"/> returned.
    /// </exception>
    public static async ValueTask ReplaceAliases(
        FieldSetId fieldSetId, IList<string> fields, FieldSetFacet fieldSetFacet,
            CancellationToken cancellationToken)
    {
        var (_, aliases) = await EnsureAliases(fieldSetId, fieldSetFacet, cancellationToken);

        var fieldsCount = fields.Count;
        for (int fieldIndex = 0; fieldIndex < fieldsCount; fieldIndex++)
        {
            if (aliases.TryGetValue(fields[fieldIndex], out var fieldSpecName))
                fields[fieldIndex] = fieldSpecName;
        }
    }

    /// <summary>
    /// Replaces any aliases found in <paramref name="fields"/> by the
    /// <see cref="FieldSpec"/> names they represent.
    /// </summary>
    /// <remarks>
    /// Mozart sometime sends aliases in the response. Add to that BCAST, which
    /// always uses aliases whenever possible, we need a way to promote the
    /// aliased field names (<c>"ed"</c>) to the name that it represents
    /// (<c>"ExpirationDate"</c>).
    /// </remarks>
    /// <param name="fieldSet">
    /// The <see cref="FieldSet"/> that <paramref name="fields"/> is based on.
    /// </param>
    /// <param name="fields">
    /// A <see cref="IList{T}"/> of <typeparamref name="string"/> where strings
    /// are zero or more field names or aliases of field names.
    /// </param>
    /// <param name="cancellationToken">
    /// A <see cref="CancellationToken"/> that may be used to abort operation
    /// early (bailing out).
    /// </param>
    /// <exception cref="ArgumentNullException">
    /// One or more of the parameters is <see langword="null"/>.
    /// </exception>
    /// <exception cref="OperationCanceledException">
    /// The underlying operation stopped before <see cref="EnsureAliases(FieldSet,System.Threading.CancellationToken)"/> returned.
    /// </exception>
    public static async ValueTask ReplaceAliases(
        FieldSet fieldSet, IList<string> fields, CancellationToken cancellationToken)
    {
        var (_, aliases) = await EnsureAliases(fieldSet, cancellationToken);

        var fieldsCount = fields.Count;
        for (int fieldIndex = 0; fieldIndex < fieldsCount; fieldIndex++)
        {
            if (aliases.TryGetValue(fields[fieldIndex], out var fieldSpecName))
                fields[fieldIndex] = fieldSpecName;
        }
    }

    /// <summary>
    /// Defines one or more additional fields that do not exist on the field
    /// track (such as virtual time fields that are based on others).
    /// </summary>
    /// <remarks>
    /// <para>
    /// The number of defined field may grow, but most are named as a
    /// verbose alias <see cref="CustomFields.TradeTime" /> and a less
    /// verbose abbreviation (<c>"tt"</c>), desiginated in either full
    /// uppercase or lowercase.
    /// </para>
    /// <para>
    /// Field names defined on this type exist only as an amalgam of
    /// aliases defined on individual history tracks.
    /// </para>
    /// </remarks>
    public static class CustomFields
    {
        /// <summary>
        /// UTC time of the last trade.
        /// </summary>
        public static readonly CustomField TradeTime = "Trade Time";
        /// <summary>
        /// UTC date of the last trade.
        /// </summary>
        public static readonly CustomField TradeDate = "Trade Date";
        /// <summary>
        /// UTC time of the current bid price.
        /// </summary>
        public static readonly CustomField BidTime = "Bid Time";
        /// <summary>
        /// UTC date of the current bid price.
        /// </summary>
        public static readonly CustomField BidDate = "Bid Date";
        /// <summary>
        /// UTC time of the current ask (offer) price.
        /// </summary>
        public static readonly CustomField AskTime = "Ask Time";
        /// <summary>
        /// UTC date of the current ask (offer) price.
        /// </summary>
        public static readonly CustomField AskDate = "Ask Date";
    }

    /// <summary>
    /// A distinct alias identifying a field defined on the Storm
    /// data model (<see cref="CustomFields"/>).
    /// </summary>
    public readonly struct CustomField
    {
        /// <summary>
        /// The name of the <see cref="CustomField"/>.
        /// </summary>
        public readonly string Name;

        /// <summary>
        /// Creates a new <see cref="CustomField"/> from a named value.
        /// </summary>
        /// <param name="name">
        /// A name describing a <see cref="CustomField"/>.
        /// </param>
        public CustomField(string name) =>
            Name = name;

        /// <summary>
        /// Creates a new <see cref="CustomField"/> from a <see cref="string"/>
        /// naming a <see cref="CustomField"/>, defined in terms of Storm's
        /// custom <see cref="Type"/> members.
        /// </summary>
        /// <param name="name">
        /// A <see cref="string"/> naming a <see cref="CustomField"/> found on
        /// <see cref="CustomFields"/>.
        /// </param>
        public static implicit operator CustomField(string name) =>
            new CustomField(name);

        /// <summary>
        /// Gets the <see cref="Name"/> identifying a specific
        /// <see cref="CustomField"/>.
        /// </summary>
        /// <param name="customField">
        /// A <see cref="CustomField"/> from which to obtain the
        /// <see cref="Name"/>.
        /// </param>
        public static implicit operator string(CustomField customField) =>
            customField.Name;
    }

    /// <summary>
    /// Declares a <see cref="RemapDefinition"/> which remaps any <b>alias</b>
    /// to any <see cref="FieldSpec"/> on disk (by way of fid), or any member
    /// declared on <see cref="CustomFields"/> (as a virtual field, with no
    /// fid assigned) by way of a new <see cref="RemapDefinition"/>.
    /// </summary>
    public enum RemapType
    {
        /// <summary>
        /// The name is an alias and the alias relates to a defined, real
        /// <see cref="FieldSpec"/> found at some fid on the history track.
        /// </summary>
        KnownFid,
        /// <summary>
        /// The name is an alias and the alias relates to a virtual field
        /// not assigned to any fid because it can be calculated from zero
        /// or more other fields.
        /// </summary>
        CustomField
    }

    /// <summary>
    /// Declares that the remap definition is either for a real
    /// <see cref="FieldSpec"/> (see <see cref="ByFid(string)"/>)
    /// or for a virtual <see cref="FieldSpec"/> (see
    /// <see cref="Virtual(string)"/>).
    /// </summary>
    public readonly struct RemapDefinition
    {
        /// <summary>
        /// Declares the <see cref="RemapType"/> of the definition.
        /// </summary>
        public readonly RemapType Type;

        /// <summary>
        /// Declares the name as either an existing alias or as a
        /// <see cref="CustomField"/> for a virtual <see cref="FieldSpec"/>.
        /// </summary>
        public readonly string Name;

        private RemapDefinition(RemapType type, string name)
        {
            Type = type;
            Name = name;
        }

        /// <summary>
        /// Declares a <see cref="RemapDefinition"/> remapping an arbitrary
        /// alias to a known <see cref="FieldSpec"/> name.
        /// </summary>
        /// <param name="name">
        /// The name of a known <see cref="FieldSpec"/> on the conventional
        /// field track.
        /// </param>
        public static RemapDefinition ByFid(string name) =>
            new(RemapType.KnownFid, name);

        /// <summary>
        /// Declares a <see cref="RemapDefinition"/> remapping an arbitrary
        /// alias to a custom <see cref="FieldSpec"/>, a virtual field found
        /// <see cref="CustomFields"/> with no backing fid.
        /// </summary>
        /// <param name="name">
        /// The name of a custom <see cref="FieldSpec"/> on
        /// <see cref="CustomFields"/>.
        /// </param>
        public static RemapDefinition Virtual(string name) =>
            new(RemapType.CustomField, name);

        /// <summary>
        /// Declares a <see cref="RemapDefinition"/> remapping an arbitrary
        /// alias to a known <see cref="FieldSpec"/> name.
        /// </summary>
        /// <param name="name">
        /// The name of a known <see cref="FieldSpec"/> on the conventional
        /// field track.
        /// </param>
        public static implicit operator RemapDefinition(string name) =>
            ByFid(name);

        /// <summary>
        /// Declares a <see cref="RemapDefinition"/> remapping an arbitrary
        /// alias to a custom <see cref="FieldSpec"/>, a virtual field found
        /// <see cref="CustomFields"/> with no backing fid.
        /// </summary>
        /// <param name="customField">
        /// The custom field found on <see cref="CustomFields"/>.
        /// </param>
        public static implicit operator RemapDefinition(CustomField customField) =>
            Virtual(customField.Name);
    }
}
