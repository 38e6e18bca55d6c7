/*
 * Turns a symbol frequency into a list of setting changes for a DateOptionsControl, then either
 * reports those changes or applies them. GetChanges maps each frequency type to an aggregation
 * change, plus one follow-up change for some types. VerifyAndGetChanges keeps only the changes
 * whose value differs from the control's current state. GetChangeDescriptions exposes that
 * filtered sequence as descriptions, and ConfigureFor walks the same sequence and writes each
 * change into the control. Both are lazy iterators, so no work happens until the sequence is
 * enumerated.
 */
using System.Collections.Generic;
using QuadeRex.Diagnostics;
using QuadeRex.Reflection;
using Ellevo.Data;
using Storm.Layout;

namespace Storm.Ui
{
    public static class DateOptionsControlExt
    {
        /// <summary>
        /// The control checks and state comparisons run only when the caller enumerates the result,
        /// so the descriptions reflect the control at that moment, not at call time.
        /// </summary>
        public static IEnumerable<IChangeDescription> GetChangeDescriptions(this DateOptionsControl dateOptionsControl, VeldeliaSymbolFrequency frequency)
        {
            return VerifyAndGetChanges(dateOptionsControl, frequency);
        }

        public static void ConfigureFor(this DateOptionsControl dateOptionsControl, VeldeliaSymbolFrequency frequency)
        {
            // ShouldAffect is evaluated just before each change is yielded and applied, so the
            // state it checks already includes every earlier change in the loop.
            foreach (var change in VerifyAndGetChanges(dateOptionsControl, frequency))
            {
                change.Apply(dateOptionsControl);
            }
        }

        /// <summary>
        /// Aggregation is always yielded first, then the setting that belongs to that aggregation;
        /// a null frequency type or a type not listed here yields nothing.
        /// </summary>
        private static IEnumerable<IChange> GetChanges(VeldeliaSymbolFrequency symbolFrequency)
        {
            switch (symbolFrequency?.FrequencyType)
            {
                case VeldeliaSymbolFrequencyType.Minutely:
                    yield return new AggregationChange(AggregationType.Intraday);
                    yield return new IntradayCompressionChange(symbolFrequency.Interval);
                    break;
                case VeldeliaSymbolFrequencyType.Hourly:
                    yield return new AggregationChange(AggregationType.Intraday);
                    // Hours become minutes of intraday compression; for example, Hourly with
                    // Interval 2 gives 60 * 2 = 120.
                    yield return new IntradayCompressionChange(60 * symbolFrequency.Interval);
                    break;
                case VeldeliaSymbolFrequencyType.Daily:
                    yield return new AggregationChange(AggregationType.Daily);
                    yield return new DailyLastModeChange(DailyLastMode.LastDay);
                    break;
                case VeldeliaSymbolFrequencyType.DailyCandle:
                    yield return new AggregationChange(AggregationType.Daily);
                    yield return new DailyLastModeChange(DailyLastMode.LastOHLC);
                    break;
                case VeldeliaSymbolFrequencyType.Weekly:
                    yield return new AggregationChange(AggregationType.Weekly);
                    // The frequency's week start goes through ConvertVeldeliaDayToMvDay, and its
                    // nullable int result becomes the stored week start.
                    yield return new WeekStartChange(VeldeliaSymbolFrequency.ConvertVeldeliaDayToMvDay(symbolFrequency.WeekStart));
                    break;
                // Monthly, quarterly and yearly frequencies only change the aggregation and leave
                // the other settings as they are.
                case VeldeliaSymbolFrequencyType.Monthly:
                    yield return new AggregationChange(AggregationType.Monthly);
                    break;
                case VeldeliaSymbolFrequencyType.Quarterly:
                    yield return new AggregationChange(AggregationType.Quarterly);
                    break;
                case VeldeliaSymbolFrequencyType.Yearly:
                    yield return new AggregationChange(AggregationType.Yearly);
                    break;
            }
        }

        private static IEnumerable<IChange> VerifyAndGetChanges(DateOptionsControl dateOptionsControl, VeldeliaSymbolFrequency frequency)
        {
            // This is an iterator method, so this check runs at the first MoveNext, not when the
            // method is called.
            ExceptionHelpers.ThrowIfNullReference(dateOptionsControl);
            // A null frequency produces an empty sequence rather than an error.
            if (frequency == null)
            {
                yield break;
            }
            var changes = GetChanges(frequency);
            foreach (var change in changes)
            {
                if (change.ShouldAffect(dateOptionsControl))
                {
                    yield return change;
                }
            }
        }

        /// <summary>
        /// In each implementation, ShouldAffect compares exactly the property that Apply writes,
        /// which lets VerifyAndGetChanges drop changes that would do nothing.
        /// </summary>
        private interface IChange : IChangeDescription
        {
            bool ShouldAffect(DateOptionsControl control);
            void Apply(DateOptionsControl control);
        }

        private sealed class AggregationChange : IChange
        {
            private readonly AggregationType _aggregationType;

            public AggregationChange(AggregationType aggregationType)
            {
                _aggregationType = aggregationType;
            }

            public string PropertyName => "aggregation";

            public string NewValue => _aggregationType.ToString();

            public bool ShouldAffect(DateOptionsControl control)
            {
                return control.State2.AggregationChooser != _aggregationType;
            }

            public void Apply(DateOptionsControl control)
            {
                control.State2.AggregationChooser = _aggregationType;
            }
        }

        private sealed class DailyLastModeChange : IChange
        {
            private readonly DailyLastMode _mode;

            public DailyLastModeChange(DailyLastMode mode)
            {
                _mode = mode;
            }

            public string PropertyName => "daily mode";

            public string NewValue => _mode.ToDisplayName(null);

            public bool ShouldAffect(DateOptionsControl control)
            {
                return control.State2.DailyLastMode != _mode;
            }

            public void Apply(DateOptionsControl control)
            {
                control.State2.DailyLastMode = _mode;
            }
        }

        private sealed class WeekStartChange : IChange
        {
            private readonly int? _weekStart;

            public WeekStartChange(int? weekStart)
            {
                _weekStart = weekStart;
            }

            public string PropertyName => "week start";

            /// <summary>
            /// A null week start is shown as Sunday, because GetValueOrDefault returns 0 and 0 cast
            /// to DayOfWeek is Sunday.
            /// </summary>
            public string NewValue => ((System.DayOfWeek) _weekStart.GetValueOrDefault()).ToString();

            public bool ShouldAffect(DateOptionsControl control)
            {
                // This is a lifted nullable comparison: null against null counts as equal, and
                // null against a value counts as different.
                return control.State2.WeeklyStartDay != _weekStart;
            }

            public void Apply(DateOptionsControl control)
            {
                control.State2.WeeklyStartDay = _weekStart;
            }
        }

        private sealed class IntradayCompressionChange : IChange
        {
            private readonly int _compression;

            public IntradayCompressionChange(int compression)
            {
                _compression = compression;
            }

            public string PropertyName => "minute(s) aggregation";

            public string NewValue => _compression.ToString();

            public bool ShouldAffect(DateOptionsControl control)
            {
                // Unlike the other changes, compression is read and written on State rather than
                // State2.
                return control.State.IntradayCompression != _compression;
            }

            public void Apply(DateOptionsControl control)
            {
                control.State.IntradayCompression = _compression;
            }
        }
    }
}
