/*
 * Selects history dates from an already prefetched sorted set instead of building them. Range
 * specs return the slice between the normalized start and end dates. Other specs return the last
 * NumOfPeriods dates at or before the end date. Normalization is left to the date options.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Storm.Layout {
    internal class PrefetchedDateMaker : IHistoryDateMaker {
        private readonly IDateOptions _dateOptions;

        public PrefetchedDateMaker(IDateOptions dateOptions) {
            this._dateOptions = dateOptions;
        }

        public IEnumerable<DateTime> GetDates() {
            var dates = this._dateOptions.PrefetchedDates;
            var endDate = this._dateOptions.EndDate ?? DateTime.Today;
            endDate = this.Normalize(endDate);
            if(this._dateOptions.SelectedSpecType == HistoryRequestSpecType.DataRange || this._dateOptions.SelectedSpecType == HistoryRequestSpecType.DynamicDataRange) {
                var startDate = this._dateOptions.StartDate ?? DateTime.Today;
                startDate = this.Normalize(startDate);
                // GetViewBetween throws when the lower bound exceeds the upper one, so a reversed
                // range is swapped first; a missing start or end means today.
                if(startDate > endDate) {
                    LayoutUtils.Swap(ref startDate, ref endDate);
                }
                if(this._dateOptions.EndDate == null && this._dateOptions.SkipCurrentBar) {
                    return dates.GetViewBetween(startDate, endDate).Where(date => this.Normalize(date) != this.Normalize(DateTime.Today));
                }
                return dates.GetViewBetween(startDate, endDate);
            }
            // Example: dates 1 to 10, end 8, three periods. Walking newest first skips 10 and 9,
            // takes 8, 7 and 6, and returns {6, 7, 8}. NumOfPeriods must be set on this path.
            var res = dates.Reverse().SkipWhile(date => this.Normalize(date) > endDate);
            if(this._dateOptions.EndDate == null && this._dateOptions.SkipCurrentBar) {
                res = res.SkipWhile(date => this.Normalize(date) == this.Normalize(DateTime.Today));
            }
            res = res.Take(this._dateOptions.NumOfPeriods.Value);
            res = res.Reverse();
            return new SortedSet<DateTime>(res);
        }

        private DateTime Normalize(DateTime dt) {
            return this._dateOptions.Normalize(dt);
        }
    }
}
