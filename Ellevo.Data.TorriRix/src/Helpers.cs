using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Globalization;

using IpcClient = Ellevo.Connectivity.IpcClient;
using Ipc = Ellevo.Connectivity.IpcClient;
using QuadeRex;
using QuadeRex.Functional;
using QuadeRex.Collections;
using QuadeRex.Strings;
using Tz = System.TimeZoneInfo;
using Ellevo.Data.Curve;
using static QuadeRex.NotifyPropertyChangedHelpers;

namespace Ellevo.Data.TorriRix
{
    public static class Helpers
    {
        /// <summary>
        /// The character array used when parsing <see cref="IpcClient.IInstrumentData.AltExchCodes"/>
        /// </summary>
        private static readonly char[] __exchSeparators = new char[] { '|' };

        /// <summary>
        /// Converts the download query result to a <see cref="SynchronizationStatus"/> instance.
        /// </summary>
        /// <returns>
        /// <para>
        /// If <paramref name="status"></paramref> is <see cref="IpcClient.DownloadStatus.Success"/> => <see cref="SynchronizationStatus.OK"/>
        /// </para>
        /// <para>
        /// If <paramref name="status"></paramref> is <see cref="IpcClient.DownloadStatus.Error"/> => <see cref="SynchronizationStatus.Error"/>
        /// </para>
        /// <para>
        /// else => <see cref="SynchronizationStatus.Loading"/>
        /// </para>
        /// </returns>
        public static SynchronizationStatus ToSynchronizationStatus(this IpcClient.DownloadStatus status)
        {
            return status switch
            {
                IpcClient.DownloadStatus.Success => SynchronizationStatus.OK,
                IpcClient.DownloadStatus.Error => SynchronizationStatus.Error,
                IpcClient.DownloadStatus.Downloading or IpcClient.DownloadStatus.Queued => SynchronizationStatus.Loading,
                _ => throw new ArgumentOutOfRangeException(nameof(status), status, null)
            };
        }

        /// <summary>
        /// Invokes <see cref="IpcClient.ErrorMessage.ToString"/> if not null.
        /// </summary>
        /// <param name="errorMessage"></param>
        /// <returns></returns>
        public static string ToStringSafe(this IpcClient.ErrorMessage errorMessage)
        {
            return errorMessage == null ? null : errorMessage.ToString();
        }

        /// <summary>
        /// Converts a <see cref="TimeOfDay"/> to the current time of today (UTC).
        /// </summary>
        /// <param name="timeOfDay"></param>
        /// <returns></returns>
        public static DateTime? ToTodayTime(this TimeOfDay? timeOfDay)
        {
            if (!timeOfDay.HasValue)
                return null;

            var timeOfDayValue = timeOfDay.GetValueOrDefault();
            var date = DateTime.UtcNow;
            return timeOfDayValue.ToDateTime(ref date);
        }

        /// <summary>
        /// Converts a <see cref="TimeOfDay"/> to the specified day.
        /// </summary>
        /// <param name="timeOfDay"></param>
        /// <returns></returns>
        public static DateTime? ToDateTime(this TimeOfDay? timeOfDay, DateTime date)
        {
            if (!timeOfDay.HasValue)
                return null;

            return timeOfDay.GetValueOrDefault().ToDateTime(ref date);
        }

        /// <summary>
        /// Converts the <see cref="IpcClient.TradeSession"/>. to <see cref="TradingSession"/>
        /// </summary>
        /// <param name="tradeSession"></param>
        /// <returns></returns>
        public static TradingSession? ToThunderTradeSession(this IpcClient.TradeSession? tradeSession)
        {
            if (!tradeSession.HasValue)
                return null;

            return (TradingSession)tradeSession.Value;
        }

        /// <summary>
        /// Converts a <see cref="IpcClient.IDownloadStatus"/> (if not <see langword="null"/>)
        /// to the coresponding <see cref="SynchronizationStatus"/>.
        /// </summary>
        /// <param name="query"></param>
        /// <returns></returns>
        public static SynchronizationStatus? ToSynchronizationStatusSafe(IpcClient.IDownloadStatus query)
        {
            return query == null ? default(SynchronizationStatus?) : ToSynchronizationStatus(query.DownloadStatus);
        }

        /// <summary>
        /// Converts a <see cref="IpcClient.IDownloadStatus"/> (if not <see langword="null"/>)
        /// to the coresponding <see cref="IpcClient.IDownloadStatus.ErrorDescription"/>.
        /// </summary>
        /// <param name="query"></param>
        /// <returns></returns>
        public static string ErrorMessageToStringSafe(IpcClient.IDownloadStatus query)
        {
            return query == null ? null : query.ErrorDescription?.ToString();
        }

        /// <summary>
        /// Converts a <see cref="IpcClient.IDownloadStatus"/> (if not <see langword="null"/>)
        /// to the coresponding <see cref="IpcClient.IDownloadStatus.ErrorDescription"/>.
        /// </summary>
        /// <param name="query"></param>
        /// <returns></returns>
        public static int? ErrorDescriptionToErrorCode(IpcClient.IDownloadStatus query)
        {
            return ((query?.ErrorDescription) as IpcClient.ServerErrorMessage)?.ErrorCode;
        }

        /// <summary>
        /// Converts a <see cref="IpcClient.IDownloadStatus"/> to the coresponding <see cref="SynchronizationStatus"/> and <see cref="
        /// WithSynchronizationStatus"/>.
        /// </summary>
        /// <param name="downloadStatus"></param>
        /// <returns></returns>
        public static WithSynchronizationStatus GetCurrentSynchronizationStatus(this IpcClient.IDownloadStatus downloadStatus)
        {
            return downloadStatus == null
                ? null
                : WithSynchronizationStatusHelpers.GetStaticStatus(
                    downloadStatus.DownloadStatus.ToSynchronizationStatus(), downloadStatus.ErrorDescription?.ToString());
        }

        /// <inheritdoc cref="IpcClient.DownloadStatus.Success"/>
        public static bool IsOK(this IpcClient.IDownloadStatus query)
        {
            return query?.DownloadStatus == IpcClient.DownloadStatus.Success;
        }

        /// <inheritdoc cref="IpcClient.DownloadStatus.Error"/>
        public static bool IsError(this IpcClient.IDownloadStatus query)
        {
            return query?.DownloadStatus == IpcClient.DownloadStatus.Error;
        }

        /// <inheritdoc cref="IpcClient.DownloadStatusHelpers.IsTerminalStatus(IpcClient.DownloadStatus)"/>
        public static bool IsTerminalState(this IpcClient.IDownloadStatus query)
        {
            var status = query?.DownloadStatus;
            return status.HasValue && (status.Value == IpcClient.DownloadStatus.Success || status.Value == IpcClient.DownloadStatus.Error);
        }

        /// <summary>
        /// Parses <paramref name="symbolType"/> to a <see cref="DataHubNodeType"/>.
        /// </summary>
        /// <param name="symbolType"></param>
        /// <returns></returns>
        public static DataHubNodeType? TryParseSymbolType(string symbolType)
        {
            if (symbolType == null)
                return null;

            if ("chain".Equals(symbolType, StringComparison.OrdinalIgnoreCase))
                return DataHubNodeType.Chain;

            return DataHubNodeType.Symbol;
        }

        /// <summary>
        /// Converts <paramref name="session"/> to <see cref="IpcClient.TradeSession"/>. if the input value is valid.
        /// </summary>
        /// <param name="session"></param>
        /// <returns></returns>
        public static IpcClient.TradeSession? TryParseTradeSession(int? session)
        {
            if (session.HasValue)
            {
                switch (session.GetValueOrDefault())
                {
                    case 0:
                        return IpcClient.TradeSession.Day;
                    case 1:
                        return IpcClient.TradeSession.Overnight;
                    case 2:
                        return IpcClient.TradeSession.Multiple;
                }
            }
            return null;
        }

        /// <summary>
        /// Converts <paramref name="sessionNum"/> to <see cref="IpcClient.TradeSession"/>. if the input value is valid.
        /// </summary>
        /// <param name="sessionNum"></param>
        /// <returns></returns>
        public static IpcClient.TradeSession? TryParseTradeSession(string sessionNum)
        {
            if (!int.TryParse(sessionNum, out var parsedSession))
                return null;

            return TryParseTradeSession(parsedSession);
        }

        /// <summary>
        /// Converts <paramref name="session"/> to <see cref="TradingSession"/>. if the input value is valid.
        /// </summary>
        /// <param name="session"></param>
        /// <returns></returns>
        public static TradingSession? TryParseTradingSession(int? session)
        {
            if (session.HasValue)
            {
                switch (session.GetValueOrDefault())
                {
                    case 0:
                        return TradingSession.Day;
                    case 1:
                        return TradingSession.Overnight;
                    case 2:
                        return TradingSession.Multiple;
                }
            }
            return null;
        }

        /// <summary>
        /// Converts <paramref name="sessionNum"/> to <see cref="TradingSession"/>. if the input value is valid.
        /// </summary>
        /// <param name="sessionNum"></param>
        /// <returns></returns>
        public static TradingSession? TryParseTradingSession(string sessionNum)
        {
            if (!int.TryParse(sessionNum, out var parsedSession))
                return null;

            return TryParseTradingSession(parsedSession);
        }

        /// <summary>
        /// Parses table supported value from int.
        /// </summary>
        /// <param name="tableSupported"></param>
        /// <returns></returns>
        public static bool GetTableSupported(int? tableSupported)
        {
            return tableSupported.GetValueOrDefault() == 1;
        }

        public static string[] TryParseAltExchanges(string altExchange, char[] separators)
        {
            if (altExchange?.Length > 0)
            {
                var exchanges = altExchange.Split(separators, StringSplitOptions.RemoveEmptyEntries).NullIfEmpty();
                if (exchanges != null)
                    return exchanges.GetCached();
            }
            return null;
        }

        public static string[] TryParseSecurityTypes(string securityTypes, char[] separators)
        {
            if (securityTypes?.Length > 0)
            {
                var types = securityTypes.Split(separators, StringSplitOptions.RemoveEmptyEntries).NullIfEmpty();
                if (types != null)
                    return types.GetCached();
            }
            return null;
        }

        public static string[] TryParseDataProviders(string dataProviders, char[] separators)
        {
            if (dataProviders?.Length > 0)
            {
                var types = dataProviders.Split(separators, StringSplitOptions.RemoveEmptyEntries).NullIfEmpty();
                if (types != null)
                    return types.GetCached();
            }
            return null;
        }

        /// <summary>
        /// Splits up the <see cref="IpcClient.IInstrumentData.AltExchCodes"/> into an array of strings.
        /// </summary>
        /// <param name="altExchange"></param>
        public static string[] TryParseAltExchanges(string altExchange)
        {
            return TryParseAltExchanges(altExchange, __exchSeparators);
        }

        public static IEnumerable<string> ParseAltExchangeCodes(in StringCache.LockedAccessor cacheAccessor, string altExchangeCodes)
        {
            if (altExchangeCodes?.Length > 0)
            {
                var exchangesArray = altExchangeCodes.Split(__exchSeparators, StringSplitOptions.RemoveEmptyEntries)
                    .NullIfEmpty()
                    ?.GetCached(cacheAccessor)
                    ?.ToReadOnlyArray();

                if (exchangesArray != null)
                    return exchangesArray;
            }
            return ReadOnlyArray<string>.EmptyUnsafe;
        }

        /// <summary>
        /// Tries to parse the <see cref="CurveNodePeriodType"/> from a <c>ThunderAPI.MetaData.Period</c> property and <paramref name="forwardPeriod"/>.
        /// </summary>
        /// <param name="curvePeriod"></param>
        /// <param name="forwardPeriod"></param>
        /// <returns></returns>
        public static CurveNodePeriod TryParseCurvePeriod(string curvePeriod, string forwardPeriod)
        {
            var fwPeriod = 0;
            if (!string.IsNullOrEmpty(forwardPeriod))
            {
                if (!int.TryParse(forwardPeriod, NumberStyles.Any, CultureInfo.InvariantCulture, out fwPeriod) || fwPeriod < 0)
                    return null;
            }
            switch (curvePeriod)
            {
                case "DD":
                    return new CurveNodePeriod(CurveNodePeriodType.DailyDays, fwPeriod);
                case "WD":
                    return new CurveNodePeriod(CurveNodePeriodType.WeeklyDays, fwPeriod);
                case "WE":
                    return new CurveNodePeriod(CurveNodePeriodType.WeeklyEOW, fwPeriod);
                case "WW":
                    return new CurveNodePeriod(CurveNodePeriodType.WeeklyWeeks, fwPeriod);
                case "MM":
                    return new CurveNodePeriod(CurveNodePeriodType.Months, fwPeriod);
                case "QQ":
                    return new CurveNodePeriod(CurveNodePeriodType.Quarters, fwPeriod);
                case "SS":
                    return new CurveNodePeriod(CurveNodePeriodType.SemisPeriod, fwPeriod);
                case "YY":
                    return new CurveNodePeriod(CurveNodePeriodType.Years, fwPeriod);
                case "GY":
                    return new CurveNodePeriod(CurveNodePeriodType.GovYears, fwPeriod);
                case "CC":
                    return new CurveNodePeriod(CurveNodePeriodType.CommodityPeriod, fwPeriod);
                case "SM":
                    return new CurveNodePeriod(CurveNodePeriodType.SerialDays, fwPeriod);
                case "WN":
                    return new CurveNodePeriod(CurveNodePeriodType.WeeklyNone, fwPeriod);
                default:
                    return null;
            }
        }

        public static bool TryUpdateValue<T>(ref T value, in T? newValue) where T : struct
        {
            if (newValue.HasValue && !EqualityComparer<T>.Default.Equals(newValue.Value, value))
            {
                value = newValue.Value;
                return true;
            }
            return false;
        }

        public static bool TryUpdateValue<T>(ref T value, in Option<T> newValue)
        {
            if (newValue.HasValue && !EqualityComparer<T>.Default.Equals(newValue.Value, value))
            {
                value = newValue.Value;
                return true;
            }
            return false;
        }

        public static Tz GetTimeZone(TimeZones timeZones, string exchangeCode, IEnumerable<string> altExchangeCodes)
        {
            if (exchangeCode == null)
            {
                if (altExchangeCodes != null)
                {
                    foreach (var exchangeCode2 in altExchangeCodes)
                    {
                        var timeZone = timeZones[exchangeCode2];
                        if (timeZone != timeZones.Default)
                            return timeZones[exchangeCode2];
                    }
                }

                return timeZones.Default;
            }
            else
                return timeZones[exchangeCode];
        }

        private sealed class StaticSyncStatus : WithSynchronizationStatus, INotifyPropertyChanged
        {
            public SynchronizationStatus Status { get; private set; }

            public string ErrorMessage { get; private set; }

            public StaticSyncStatus(SynchronizationStatus status, string errorMessage)
            {
                Status = status;
                ErrorMessage = errorMessage;
            }

            public event PropertyChangedEventHandler PropertyChanged
            {
                add
                {

                }
                remove
                {

                }
            }
        }
    }
}
