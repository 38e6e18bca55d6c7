/*
 * Maps price alerts to and from query rows on an IAvalancheConnection. Each call returns an
 * IAsyncQueryResult describing the remove, load or save operation. On save, thresholds are
 * flattened into three columns each: a price or field-name string, an optional amount and an
 * absolute flag. On load, the same columns are rebuilt into AlertThreshold objects. Unknown field
 * names and enum texts fall back to defaults instead of failing.
 */
using System;
using System.Globalization;
using Ellevo.Connectivity.AvalancheClient;
using Ellevo.Connectivity.IpcClient;

namespace Ellevo.Data.TorriRix
{
    internal static class PriceAlertQueries
    {
        public static IAsyncQueryResult<object> RemovePriceAlert(IAvalancheConnection connection, Guid id)
        {
            // The row's id is given as an equality term in the predicate, and each result row is
            // projected to null since the caller only needs completion.
            return connection.RemovePriceAlert()
                .Where(row => row.RowGuid == id)
                .Select(row => (object)null);
        }

        public static IAsyncQueryResult<PriceAlert> GetPriceAlerts(IAvalancheConnection connection)
        {
            return connection.GetPriceAlerts()
                .Select(row => new PriceAlert(row.RowGuid, row.AlertDateCreated, row.AlertSymbol, GetAlertField(row.Fid),
                    GetAlertThreshold(row.AlertAbove, row.AlertAboveBy, row.AlertAboveByAbsolute),
                    GetAlertThreshold(row.AlertBelow, row.AlertBelowBy, row.AlertBelowByAbsolute),
                    new Notifications(row.AlertEnabled, ParseEnum<AlertFrequency>(row.Frequency), row.AlertMessage,
                        ParseEnum<Sounds>(row.AlertSound), row.AlertShowPopup, row.AlertTextToSpeech)));
        }

        public static IAsyncQueryResult<object> SavePriceAlert(IAvalancheConnection connection, PriceAlert alert)
        {
            var above = GetConditionQueryParameters(alert.Above);
            var below = GetConditionQueryParameters(alert.Below);
            var notifications = alert.Notifications;
            var fid = alert.Field != null ? GvFieldMap.GetName(alert.Field) : null;
            var frequency = notifications.Frequency.ToString();
            var sound = notifications.Sound.ToString();

            // Every alert column is given as an equality term in the Where predicate; the field id
            // is null when the alert has no field.
            return connection.SavePriceAlert()
                .Where(row => row.RowGuid == alert.Id && row.AlertDateCreated == alert.DateCreated && row.AlertSymbol == alert.Symbol && row.Fid == fid
                    && row.AlertAbove == above.Item1 && row.AlertAboveBy == above.Item2 && row.AlertAboveByAbsolute == above.Item3
                    && row.AlertBelow == below.Item1 && row.AlertBelowBy == below.Item2 && row.AlertBelowByAbsolute == below.Item3
                    && row.AlertEnabled == notifications.Enabled && row.Frequency == frequency && row.AlertMessage == notifications.Message
                    && row.AlertSound == sound && row.AlertShowPopup == notifications.ShowPopup && row.AlertTextToSpeech == notifications.TextToSpeech)
                .Select(row => (object)null);
        }

        private static Field GetAlertField(string fid)
        {
            // A missing or unknown field id falls back to AlertsFields.DefaultField rather than
            // failing the load.
            return fid != null && GvFieldMap.TryGetField(fid, out var field) ? field : AlertsFields.DefaultField;
        }

        private static T ParseEnum<T>(string text) where T : struct
        {
            // Case-insensitive; null or unrecognised text yields default(T), the enum's zero
            // value.
            return Enum.TryParse(text, true, out T value) ? value : default(T);
        }

        /// <summary>
        /// Returns (input, amount, absolute). A null threshold or one without a Value gives three
        /// nulls. A price is written with the invariant culture, so 12.5 becomes "12.5", and a
        /// field becomes its map name.
        /// </summary>
        private static Tuple<string, double?, bool?> GetConditionQueryParameters(AlertThreshold threshold)
        {
            string thresholdInput = null;
            double? thresholdAmount = null;
            bool? thresholdAmountAbsolute = null;

            if (threshold?.Value != null)
            {
                thresholdInput = threshold.Value.Match(price => price.ToString(CultureInfo.InvariantCulture), field => GvFieldMap.GetName(field));

                if (threshold.Amount != null)
                {
                    thresholdAmount = threshold.Amount.Value;
                    thresholdAmountAbsolute = threshold.Amount.Type == PriceThresholdType.Absolute;
                }
            }

            return Tuple.Create(thresholdInput, thresholdAmount, thresholdAmountAbsolute);
        }

        private static AlertThreshold GetAlertThreshold(string input, double? amount, bool? absolute)
        {
            if (string.IsNullOrEmpty(input))
            {
                return null;
            }

            ValueOrField valueOrField = null;
            ThresholdAmount thresholdAmount = null;

            double value;
            // Numeric parsing runs first, so an input that parses as a number is read as a price
            // even if it also matches a field name. NumberStyles.Any also accepts signs,
            // separators and currency symbols.
            if (double.TryParse(input, NumberStyles.Any, CultureInfo.InvariantCulture, out value))
            {
                valueOrField = new ValueOrField(value);
            }
            else
            {
                Field field;
                if (GvFieldMap.TryGetField(input, out field))
                {
                    valueOrField = new ValueOrField(field);
                }
            }

            if (valueOrField != null && amount.HasValue)
            {
                // A stored amount with no absolute flag is read as Absolute.
                var type = (absolute ?? true) ? PriceThresholdType.Absolute : PriceThresholdType.Relative;
                thresholdAmount = new ThresholdAmount(amount.Value, type);
            }

            // Input that is neither a number nor a known field name gives no threshold, and any
            // amount stored with it is dropped.
            return valueOrField != null ? new AlertThreshold(valueOrField, thresholdAmount) : null;
        }
    }
}
