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
            return connection.RemovePriceAlert()
                .Where(row => row.RowGuid == id)
                .Select(row => (object)null);
        }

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
                var type = (absolute ?? true) ? PriceThresholdType.Absolute : PriceThresholdType.Percentage;
                thresholdAmount = new ThresholdAmount(amount.Value, type);
            }

            return valueOrField != null ? new AlertThreshold(valueOrField, thresholdAmount) : null;
        }
    }
}
