/*
 * Supplies the notice objects shared by analytics-aware settings, and copies option analytics
 * parameters from one source to another in a single batch.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using QuadeRex;
using Ellevo.Data;

namespace Ellevo.Windows.Controls.Data
{
    public static class OptionAnalyticsHelpers
    {
        /// <summary>
        /// Built once by reflection, with one change-notice args per public property of
        /// OptionAnalyticsResult.
        /// </summary>
        public static readonly ReadOnlyCollection<PropertyChangedEventArgs> ResultsProperties = typeof(OptionAnalyticsResult).GetProperties().Select(property => property.ToPropertyArgs()).ToList().AsReadOnly();

        public static readonly PropertyChangedEventArgs AllOptionAnalyticsParametersArgs = new PropertyChangedEventArgs("AllOptionAnalyticsParameters");

        /// <summary>
        /// Copies the model, the underlier and contract price selections and the interest rate, but
        /// not AnalyticsEnabled. A batching destination sends its notices once at the end and
        /// returns whether anything changed, so copying identical values returns false, as does a
        /// call nested inside an outer batch. A destination that cannot batch returns true.
        /// </summary>
        public static bool Assign(this IOptionAnalyticsParameters dest, IOptionAnalyticsParameters source)
        {
            ISuppressableAnalyticsSettings? suppressable = dest as ISuppressableAnalyticsSettings;
            suppressable?.BeginUpdate();
            bool rv = true;
            try
            {
                dest.OptionModel = source.OptionModel;
                dest.UnderlierPriceSelection = source.UnderlierPriceSelection;
                dest.ContractPriceSelection = source.ContractPriceSelection;
                dest.InterestRate = source.InterestRate;
            }
            finally
            {
                if (suppressable is object)
                    rv = suppressable.EndUpdate();
            }
            return rv;
        }
    }
}
