/*
 * Turns a source price series into a sparse series of Elliott-wave turning points, each carrying
 * its price, whether it is a peak or trough, and up to three wave labels. ResetBars reads the
 * chosen price field and splits the bars wherever the time gap is too large. In each group it
 * finds local extrema, joins them into segments, and makes three passes at growing smoothing
 * factors. Each pass runs the impulse and correction rules, prunes overlapping candidates and
 * writes the winners' labels into the date-sorted _bars list. ElliottWaveIterator reads that list.
 * Rebuilds happen at construction, on a source reset event, or lazily when the data is dirty.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using QuadeRex;
using QuadeRex.Collections;

namespace Ellevo.Data
{
    [DebuggerDisplay("{ToString()}")]
    public class ElliottWaveTimeSeries : TimeSeriesWrapperBase
    {
        /// <summary>
        /// Field descriptors this series publishes; the iterator picks a value by comparing the
        /// requested field against these exact static instances.
        /// </summary>
        public static class Fields
        {
            #region ElliottWavePrice field [Field<double?>]

            /// <summary>
            /// Price of a turning point, read by the iterator from ElliottWaveBar.Price.
            /// </summary>
            public static Field<double?> ElliottWavePrice { get; } =
                new CustomField<double?>("EW FixedPoint", FieldDataType.Valuation,
                    "Elliott Wave FixedPoint", FieldRole.None,
                    null, "EWP");

            #endregion

            #region ElliottWavePointType field [Field<ElliottWavePointType>]

            /// <summary>
            /// Peak or Trough classification of a turning point.
            /// </summary>
            public static Field<ElliottWavePointType> ElliottWavePointType { get; } =
                new CustomField<ElliottWavePointType>("EW Point Type", FieldDataType.General,
                    "Elliott Wave Point Type", FieldRole.None,
                    null, "EWPT");

            #endregion

            #region PrimaryMark field [Field<string>]

            /// <summary>
            /// Label slot filled by the third smoothing pass (factor index 2).
            /// </summary>
            public static Field<string> PrimaryMark { get; } =
                new CustomField<string>("EW Primary", FieldDataType.General,
                    "Elliott Wave Primary Mark", FieldRole.None,
                    null, "EWP");

            #endregion

            #region IntermediateMark field [Field<string>]

            /// <summary>
            /// Label slot filled by the second smoothing pass (factor index 1).
            /// </summary>
            public static Field<string> IntermediateMark { get; } =
                new CustomField<string>("EW Intermediate", FieldDataType.General,
                    "Elliott Wave Intermediate Mark", FieldRole.None,
                    null, "EWI");

            #endregion

            #region MinorMark field [Field<string>]

            /// <summary>
            /// Label slot filled by the first smoothing pass (factor index 0).
            /// </summary>
            public static Field<string> MinorMark { get; } =
                new CustomField<string>("EW Minor", FieldDataType.General,
                    "Elliott Wave Minor Mark", FieldRole.None,
                    null, "EWM");

            #endregion
        }

        /// <summary>
        /// Text of the source series captured at construction, used only by ToString.
        /// </summary>
        private readonly string _constituentSeriesStrings;

        /// <summary>
        /// Output turning points, kept sorted by Date because AddBarFromWaveInfo and From
        /// binary-search it; ResetBars clears and refills this same instance, so live iterators see
        /// the new contents.
        /// </summary>
        private readonly List<ElliottWaveBar> _bars;
        private readonly Aggregation _aggregation;
        /// <summary>
        /// Price field to read from the source; null means the source's default field.
        /// </summary>
        private readonly Field _field;
        /// <summary>
        /// Set by source change notifications and cleared only when ResetBars completes;
        /// ResetIfNeeded uses it to decide on a lazy rebuild.
        /// </summary>
        private bool _dataDirty = true;
        /// <summary>
        /// Restarted after each completed rebuild; ResetIfNeeded uses it to rebuild at most once
        /// per five minutes.
        /// </summary>
        private Stopwatch _resetWatch = new Stopwatch();

        /// <summary>
        /// A straight move from one turning point to the next; a flat move (equal prices) counts as
        /// up, not down.
        /// </summary>
        private class WaveSegmentInfo
        {
            /// <summary>
            /// Label given by a rule when the segment is accepted into a pattern; empty until then.
            /// </summary>
            public string Mark { get; set; } = string.Empty;
            public WaveSegmentInfo(ElliottWaveBar p1, ElliottWaveBar p2)
            {
                this.P1 = p1;
                this.P2 = p2;
            }

            public ElliottWaveBar P1 { get; }
            public ElliottWaveBar P2 { get; }
            public bool IsDownDirection => P2.Price < P1.Price;
            public bool IsUpDirection => P2.Price >= P1.Price;
            public double Length => Math.Abs(P2.Price - P1.Price);
            /// <summary>
            /// Copies only the endpoints, so the copy starts with an empty Mark; rules label clones
            /// so one candidate's labels never overwrite another's.
            /// </summary>
            public WaveSegmentInfo Clone()
            {
                return new WaveSegmentInfo(P1, P2);
            }
        }

        /// <summary>
        /// A candidate pattern (impulse or correction) together with the pruning scores that
        /// CalculateImpulseScore and RemoveImpulsesAndCoveredCorrections compute.
        /// </summary>
        private class WaveInfo
        {

            #region Parts field [Parts:List<ElliottWaveTimeSeries.WaveSegmentInfo>]

            public List<WaveSegmentInfo> Parts { get; set; }

            #endregion

            #region Covered field [Covered:Int32]

            /// <summary>
            /// For impulses, the number of non-null correction candidates starting from one segment
            /// before the impulse through its fifth segment.
            /// </summary>
            public int Covered { get; set; }

            #endregion

            #region Touching field [Touching:Int32]

            /// <summary>
            /// For impulses, how many correction candidates sit at the adjoining offsets (two
            /// segments before and five after); higher wins during pruning.
            /// </summary>
            public int Touching { get; set; }

            #endregion
        }

        /// <summary>
        /// Base for pattern rules that test a window of consecutive segments starting at each
        /// position.
        /// </summary>
        private abstract class ElliottWaveRule
        {
            /// <summary>
            /// Window length: 5 segments for impulses, 3 for corrections.
            /// </summary>
            public int ToTake { get; }

            public ElliottWaveRule(int toTake)
            {
                ToTake = toTake;
            }

            protected abstract WaveInfo CalculateWaveMark(List<WaveSegmentInfo> waves);
            
            /// <summary>
            /// Returns exactly one entry per input segment, so result[i] is the pattern starting at
            /// segment i, or null if none starts there. Windows near the end are shorter than
            /// ToTake, and subclasses accept some truncated windows as partial patterns.
            /// </summary>
            public List<WaveInfo> CalculateWaveMarks(List<WaveSegmentInfo> waves)
            {
                List<WaveInfo> result = new List<WaveInfo>();

                for (int i = 0; i < waves.Count; i++)
                {
                    var items = new List<WaveSegmentInfo>(ToTake);
                    for (var j = 0; j < ToTake && i + j < waves.Count; j++)
                    {
                        items.Add(waves[i + j].Clone());
                    }
                    result.Add(CalculateWaveMark(items));
                }

                return result;
            }
        }

        /// <summary>
        /// Accepts a five-wave move (or its first three or four waves near the end of the data) and
        /// labels it with the row of __marks for its smoothing pass.
        /// </summary>
        private class ImpulseRule : ElliottWaveRule
        {
            /// <summary>
            /// Rows are indexed by smoothing pass: 0 gives "i".."v", 1 gives "I".."V", 2 gives
            /// "1".."5".
            /// </summary>
            private static readonly string[][] __marks =
            {
                new[] {"i", "ii", "iii", "iv", "v"},
                new[] {"I", "II", "III", "IV", "V"},
                new[] {"1", "2", "3", "4", "5"},
            };

            private readonly int _waveIndex;

            public ImpulseRule(int waveIndex) : base(5)
            {
                _waveIndex = waveIndex;
            }

            /// <summary>
            /// Example accepted window: lengths 10, 6, 15, 5, 8 with alternating directions, where
            /// wave 3 ends beyond wave 1. Wave 2 is not longer than wave 1, wave 4 is not longer
            /// than wave 3, and wave 3 is not shorter than both 1 and 5.
            /// </summary>
            protected override WaveInfo CalculateWaveMark(List<WaveSegmentInfo> waves)
            {
                if (waves.Count < 3)
                {
                    return null;
                }

                var wave1 = waves[0];
                var wave2 = waves[1];
                var wave3 = waves[2];
                var wave4 = waves.Count > 3 ? waves[3] : null;
                var wave5 = waves.Count > 4 ? waves[4] : null;

                // Every wave must reverse the previous one's direction.
                if (wave1.IsDownDirection == wave2.IsDownDirection ||
                    wave2.IsDownDirection == wave3.IsDownDirection ||
                    wave4 != null && wave3.IsDownDirection == wave4.IsDownDirection ||
                    wave5 != null && wave4.IsDownDirection == wave5.IsDownDirection)
                {
                    return null;
                }

                if (wave1.Length < wave2.Length)
                {
                    return null;
                }

                if (wave4 != null && wave3.Length < wave4.Length)
                {
                    return null;
                }

                // Wave 3 must carry past wave 1's end in their shared direction. It is also
                // rejected when a fifth wave exists and wave 3 is shorter than both waves 1 and 5.
                if (wave3.IsDownDirection && wave3.P2.Price > wave1.P2.Price
                    || !wave3.IsDownDirection && wave3.P2.Price < wave1.P2.Price
                    || wave3.Length < wave1.Length && wave5 != null && wave3.Length < wave5.Length)
                {
                    return null;
                }

                // Marks are written onto the clones held in this window, so they become the labels
                // later copied into _bars.
                var result = new List<WaveSegmentInfo> {wave1, wave2, wave3};
                wave1.Mark = __marks[_waveIndex][0];
                wave2.Mark = __marks[_waveIndex][1];
                wave3.Mark = __marks[_waveIndex][2];
                if (wave4 != null)
                {
                    wave4.Mark = __marks[_waveIndex][3];
                    result.Add(wave4);
                }
                if (wave5 != null)
                {
                    wave5.Mark = __marks[_waveIndex][4];
                    result.Add(wave5);
                }
                
                
                return new WaveInfo
                {
                    Parts = result
                };
            }
        }

        /// <summary>
        /// Accepts a two- or three-wave counter move whose second wave is at most 1.25 times the
        /// first. For example, with a first wave of length 8, a second wave of length 10 passes and
        /// one of length 10.5 fails.
        /// </summary>
        private class CorrectionRule : ElliottWaveRule
        {
            /// <summary>
            /// Rows are indexed by smoothing pass; passes 0 and 1 both use lowercase letters and
            /// pass 2 uses uppercase.
            /// </summary>
            private static readonly string[][] __marks =
            {
                new[] { "a", "b", "c" },
                new[] {"a", "b", "c"},
                new[] {"A", "B", "C"},
            };

            private readonly int _waveIndex;

            public CorrectionRule(int waveIndex) : base(3)
            {
                _waveIndex = waveIndex;
            }

            protected override WaveInfo CalculateWaveMark(List<WaveSegmentInfo> waves)
            {
                if (waves.Count < 2)
                {
                    return null;
                }

                var wave1 = waves[0];
                var wave2 = waves[1];
                var wave3 = waves.Count > 2 ? waves[2] : null;

                if (wave1.IsDownDirection == wave2.IsDownDirection ||
                    wave3 != null && wave2.IsDownDirection == wave3.IsDownDirection)
                {
                    return null;
                }

                if (wave1.Length * 1.25 < wave2.Length)
                {
                    return null;
                }

                var result = new List<WaveSegmentInfo> { wave1, wave2 };
                wave1.Mark = __marks[_waveIndex][0];
                wave2.Mark = __marks[_waveIndex][1];
                if (wave3 != null)
                {
                    wave3.Mark = __marks[_waveIndex][2];
                    result.Add(wave3);
                }

                return new WaveInfo
                {
                    Parts = result
                };
            }
        }

        /// <summary>
        /// Builds all turning points immediately through ResetBars.
        /// </summary>
        public ElliottWaveTimeSeries(TimeSeries timeSeries, Aggregation aggregation, Field field)
            : base(timeSeries)
        {
            _constituentSeriesStrings = $"{timeSeries}";
            _bars = new List<ElliottWaveBar>();
            _aggregation = aggregation;
            _field = field;
            // Passing the generic default field is treated like passing no field, so ResetBars
            // falls back to the source's own default field.
            if (_field?.Equals(Ellevo.Data.Fields.Default) == true)
            {
                _field = null;
            }
            ResetBars();
        }

        /// <summary>
        /// Immutable turning point. The three label slots map to factor indexes 0 (Minor), 1
        /// (Intermediate) and 2 (Primary), matching __markFields.
        /// </summary>
        private struct ElliottWaveBar
        {
            public ElliottWaveBar(DateTime date, double price, bool isPeak)
                : this(date, price, isPeak ? ElliottWavePointType.Peak : ElliottWavePointType.Trough,
                    null, null, null)
            {
            }

            /// <summary>
            /// Puts mark into the slot chosen by factorIndex and leaves the other two null; an
            /// index outside 0..2 throws after the chained constructor has run.
            /// </summary>
            public ElliottWaveBar(DateTime date, double price, bool isPeak,
                string mark, int factorIndex = 0)
                : this(date, price, isPeak ? ElliottWavePointType.Peak : ElliottWavePointType.Trough,
                    factorIndex == 0 ? mark : null,
                    factorIndex == 1 ? mark : null,
                    factorIndex == 2 ? mark : null)
            {

                if (factorIndex < 0 || factorIndex > 2)
                {
                    throw new ArgumentOutOfRangeException(nameof(factorIndex),
                        $"Unsupported factor index: {factorIndex}.");
                }
            }

            private ElliottWaveBar(DateTime date, double price,
                ElliottWavePointType pointType, string minorMark,
                string intermediateMark, string primaryMark)
            {
                Date = date;
                Price = price;
                PointType = pointType;
                MinorMark = minorMark;
                IntermediateMark = intermediateMark;
                PrimaryMark = primaryMark;
            }

            /// <summary>
            /// Date and time.
            /// </summary>
            public DateTime Date { get; }

            /// <summary>
            /// Close price.
            /// </summary>
            public double Price { get; }
            public string MinorMark { get; }
            public string IntermediateMark { get; }
            public string PrimaryMark { get; }
            public ElliottWavePointType PointType { get; }

            /// <summary>
            /// Returns a copy with one label slot replaced, because the struct is immutable; this
            /// lets a later pass add its label to a point an earlier pass created.
            /// </summary>
            public ElliottWaveBar SetMark(string mark, int factorIndex)
            {
                switch (factorIndex)
                {
                    case 0:
                        return new ElliottWaveBar(Date, Price, PointType,
                            mark, IntermediateMark, PrimaryMark);
                    case 1:
                        return new ElliottWaveBar(Date, Price, PointType,
                            MinorMark, mark, PrimaryMark);
                    case 2:
                        return new ElliottWaveBar(Date, Price, PointType,
                            MinorMark, IntermediateMark, mark);
                    default:
                        throw new IndexOutOfRangeException($"Unsupported factor index: {factorIndex}.");
                }
            }
        }

        /// <summary>
        /// Uses the source's time line after the access check.
        /// </summary>
        public override TimeLine TimeLine
        {
            get
            {
                VerifyAccess();
                return Real.TimeLine;
            }
        }

        /// <summary>
        /// Rebuilds _bars from scratch. If the price field is not a double? field or the source
        /// does not offer it, the method returns early with _bars empty, leaving _dataDirty set and
        /// the stopwatch untouched.
        /// </summary>
        private void ResetBars()
        {
            _bars.Clear();
            var realField = (_field as Field<double?>) ?? (Real.DefaultField as Field<double?>);
            if (realField == null || !Real.AvailableFields.Contains(realField))
            {
                return;
            }

            // Bars whose value is null are dropped, so gaps in the price field never become
            // turning points.
            var priceBars = Real
                .Select(fieldReader =>
                    new
                    {
                        fieldReader, timePair = new KeyValuePair<DateTime, double?>(
                            fieldReader.Time, fieldReader.Get(realField))
                    })
                .Where(a => a.timePair.Value.HasValue)
                .Select(a => new PriceBar(a.timePair.Value.Value, a.timePair.Key))
                .ToList();

            if (priceBars.Count == 0)
            {
                return;
            }

            // Each group is analysed separately, so no segment spans a large time gap.
            var groupedBars = GroupAdjecentTimes(priceBars);
            
            foreach (var group in groupedBars)
            {
                var extrema = GetExtrema(group);
                var waveInfos = MakeWaveInfos(extrema).ToList();
                // Passes must run in order 0,1,2. Pass 0 appends points, and passes 1 and 2 insert
                // into or update the sorted list it produced. Appending stays in date order only
                // while groups and source bars arrive in time order.
                for (var index = 0; index < __smoothFactors.Length; index++)
                {
                    ApplyElliottWaveWithFactor(waveInfos, index);
                }
            }

            // Only a completed rebuild clears the dirty flag and restarts the throttle timer.
            _dataDirty = false;
            _resetWatch.Restart();
        }

        private struct PriceBar
        {
            public readonly double Price;
            public readonly DateTime Time;

            public PriceBar(double price, DateTime time)
            {
                Price = price;
                Time = time;
            }
        }

        /// <summary>
        /// One labelling pass. The segments are smoothed with this pass's factor, and impulse and
        /// correction candidates are computed for every start index; both lists have the same
        /// length as smoothed. Candidates are then scored and pruned, and the survivors are written
        /// out from left to right.
        /// </summary>
        private void ApplyElliottWaveWithFactor(List<WaveSegmentInfo> segmentInfos, int factorIndex)
        {
            var smoothed = Smooth(segmentInfos, __smoothFactors[factorIndex]);
            var impulseRule = new ImpulseRule(factorIndex);
            var impulseMarks = impulseRule.CalculateWaveMarks(smoothed);
            var correctionRule = new CorrectionRule(factorIndex);
            var corrections = correctionRule.CalculateWaveMarks(smoothed);
            CalculateImpulseScore(impulseMarks, corrections);
            RemoveImpulsesAndCoveredCorrections(impulseMarks, corrections);
            RemoveBadCorrections(impulseMarks, corrections);
            // Impulses win over corrections at the same index. After writing a pattern, i jumps to
            // its last segment so the loop's i++ resumes right after it. For example, a 5-part
            // impulse at i=3 sets i to 7, and the next check is at 8.
            for (int i = 0; i < impulseMarks.Count; i++)
            {
                if (impulseMarks[i] != null)
                {
                    AddBarFromWaveInfo(impulseMarks[i], factorIndex);
                    i += impulseMarks[i].Parts.Count - 1;
                }
                else if (corrections[i] != null)
                {
                    AddBarFromWaveInfo(corrections[i], factorIndex);
                    i += corrections[i].Parts.Count - 1;

                }
            }
        }

        /// <summary>
        /// Writes one pattern's points into _bars. Pass 0 appends the start point and every segment
        /// end, labelling ends in the Minor slot. Later passes add only segment ends, finding each
        /// by date. The peak flag follows direction: the end of an up segment and the start of a
        /// down segment are peaks.
        /// </summary>
        private void AddBarFromWaveInfo(WaveInfo impulseMark, int factorIndex)
        {
            var isFirst = factorIndex == 0;

            if (isFirst)
            {
                var first = impulseMark.Parts.First();
                // Consecutive patterns share an endpoint, so the start point is skipped when the
                // previous pattern already ended at that date.
                if (_bars.Count == 0 || _bars[_bars.Count - 1].Date != first.P1.Date)
                {
                    _bars.Add(new ElliottWaveBar(first.P1.Date, first.P1.Price, first.IsDownDirection));
                }
            }
            foreach (var part in impulseMark.Parts)
            {
                if (isFirst)
                {
                    _bars.Add(new ElliottWaveBar(part.P2.Date, part.P2.Price, part.IsUpDirection, part.Mark));
                    continue;
                }
                var rangeIndex = _bars.BinarySearch(0, _bars.Count, part.P2.Date, 
                    ew => ew.Date, Comparer<DateTime>.Default);
                // A negative search result is the complement of the insertion index; inserting
                // there keeps _bars sorted by date.
                if (rangeIndex < 0)
                {
                    _bars.Insert(~rangeIndex,
                        new ElliottWaveBar(part.P2.Date, part.P2.Price, part.IsUpDirection,
                            part.Mark, factorIndex));
                }
                else
                {
                    // An existing point at that date keeps its earlier labels and gains this
                    // pass's label in its own slot.
                    _bars[rangeIndex] = _bars[rangeIndex].SetMark(part.Mark, factorIndex);
                }
            }
        }

        /// <summary>
        /// Keeps at most one correction within each run of three start indexes. A surviving
        /// correction clears the next two correction slots. It is dropped instead if a non-null
        /// neighbour within two slots has a higher Touching score, or if an impulse survives at i+1
        /// or i+2. These checks run only when at least one neighbour is non-null.
        /// </summary>
        private static void RemoveBadCorrections(
            List<WaveInfo> impulses, List<WaveInfo> corrections)
        {
            // since impulse's calculation depends on both corrections preceded and corrections followed
            // we're checking current correction two times -- first time we're removing bad corrections
            // and second time we're removing impulse's dependencies.
            for (int i = 0; i < corrections.Count; i++)
            {
                if (corrections[i] == null)
                {
                    continue;
                }

                bool take = true;
                for (int j = 1; j < 3 && i + j < corrections.Count; j++)
                {
                    var next = corrections[i + j];
                    if (next == null)
                    {
                        continue;
                    }
                    
                    if (corrections[i].Touching < next.Touching
                        || i + 1 < impulses.Count && impulses[i + 1] != null
                        || i + 2 < impulses.Count && impulses[i + 2] != null)
                    {
                        take = false;
                        break;
                    }
                    
                }

                if (take)
                {
                    for (int j = 1; j < 3 && i + j < corrections.Count; j++)
                    {
                        corrections[i + j] = null;
                    }
                }
                else
                {
                    corrections[i] = null;
                }
            }
        }

        /// <summary>
        /// Keeps at most one impulse within each five-index window. An impulse yields to any later
        /// impulse in the next four slots that has a higher Touching score, or an equal Touching
        /// score and a lower Covered count. A kept impulse clears the next four impulse slots and
        /// the correction slots that overlap it.
        /// </summary>
        private static void RemoveImpulsesAndCoveredCorrections(List<WaveInfo> impulses, List<WaveInfo> corrections)
        {
            // case - when corrections lead to impulse, we might get complex with one correction leading to two impulses.
            for (int i = 0; i < impulses.Count; i++)
            {
                if (impulses[i] == null)
                {
                    continue;
                }

                bool take = true;
                for (int j = 1; j < 5 && i + j < impulses.Count; j++)
                {
                    var next = impulses[i + j];
                    if (next == null)
                    {
                        continue;
                    }
                    
                    if (impulses[i].Touching < next.Touching
                        || impulses[i].Touching == next.Touching && impulses[i].Covered > next.Covered)
                    {
                        take = false;
                        break;
                    }
                    
                }

                if (take)
                {
                    if (i - 2 >= 0 && corrections[i - 2] != null)
                    {
                        corrections[i].Touching = 1;
                    }

                    if (i + 5 < corrections.Count && corrections[i + 5] != null)
                    {
                        corrections[i].Touching = 1;
                    }
                    
                    for (int j = 1; j < 5 && i + j < impulses.Count; j++)
                    {
                        impulses[i + j] = null;
                        corrections[i + j] = null;
                    }
                }
                else
                {
                    impulses[i] = null;
                }
            }
        }

        /// <summary>
        /// Scores each impulse candidate before pruning. Touching counts correction candidates at
        /// i-2 and i+5, so it is 0, 1 or 2. Covered counts non-null corrections at indexes i-1
        /// through i+4, clipped at 0. For example, i=3 checks 2..7, while i=0 checks only 0..4.
        /// </summary>
        private static void CalculateImpulseScore(List<WaveInfo> impulses, List<WaveInfo> corrections)
        {
            for (int i = 0; i < impulses.Count; i++)
            {
                if (impulses[i] == null)
                {
                    continue;
                }

                impulses[i].Touching = impulses[i].Covered = 0;
                if (i - 2 >= 0 && corrections[i - 2] != null)
                {
                    impulses[i].Touching++;
                }
                if (i + 5 < corrections.Count && corrections[i + 5] != null)
                {
                    impulses[i].Touching++;
                }
                for (int j = Math.Max(-1, -i); j < 5 && i + j < corrections.Count; j++)
                {
                    var part = corrections[i + j];
                    if (part != null)
                    {
                        ++impulses[i].Covered;
                    }
                }
            }
        }

        /// <summary>
        /// Pairs each turning point with the next, so n points give n-1 segments and fewer than two
        /// give none.
        /// </summary>
        private IEnumerable<WaveSegmentInfo> MakeWaveInfos(List<ElliottWaveBar> prices)
        {
            for (int i = 0; i < prices.Count - 1; i++)
            {
                yield return new WaveSegmentInfo(prices[i], prices[i + 1]);
            }
        }

        /// <summary>
        /// One smoothing pass per entry, at growing factors; the count must match the three label
        /// rows in the rules and the three label slots in ElliottWaveBar.
        /// </summary>
        private static readonly double[] __smoothFactors =
        {
            0.5,
            2,
            10
        };

        /// <summary>
        /// Splits the time-ordered bars wherever two neighbours are more than GetDaysLimit() days
        /// apart, yielding views over the list rather than copies. The caller must pass a non-empty
        /// list. Example with limit 31 and bars on days 0, 1 and 68: the 67-day gap yields a view
        /// (start 0, count 2) and then a final view (start 2, count 1).
        /// </summary>
        private IEnumerable<IList<PriceBar>> GroupAdjecentTimes(List<PriceBar> bars)
        {
            var previous = bars.FirstOrDefault();
            var currentIndex = 1;
            var count = 1;
            var start = 0;
            var daysLimit = GetDaysLimit();
            foreach (var bar in bars.Skip(1))
            {
                if ((bar.Time - previous.Time).TotalDays > daysLimit)
                {
                    yield return new ListRangeView<PriceBar>(bars, start, count);
                    count = 0;
                    start = currentIndex;
                }

                currentIndex++;
                count++;
                previous = bar;
            }

            yield return new ListRangeView<PriceBar>(bars, start, count);
        }

        /// <summary>
        /// Largest gap in days still treated as continuous data for the series' aggregation;
        /// unlisted aggregation types allow 370 days.
        /// </summary>
        private int GetDaysLimit()
        {
            switch (_aggregation.Type)
            {
                case AggregationType.Intraday:
                case AggregationType.Tick:
                case AggregationType.Block:
                    return 5;
                case AggregationType.Daily:
                case AggregationType.Weekly:
                    return 31;
                case AggregationType.Monthly:
                    return 93;
                case AggregationType.Seasonal:
                    switch (_aggregation.SeasonalType)
                    {
                        case SeasonalType.Monthly:
                            return 31;
                        default:
                            return 93;
                    }
                default:
                    return 370;
            }
        }

        /// <summary>
        /// Picks turning points. The first and last bars always count. An interior bar counts when
        /// it is strictly below (or above) its left neighbour and not above (or below) its right
        /// neighbour, so on a flat top or bottom only the first bar of the plateau is taken.
        /// Example: prices 5,3,4,2,6 all qualify, as peak, trough, peak, trough, peak. A single bar
        /// gives no points.
        /// </summary>
        private static List<ElliottWaveBar> GetExtrema(IList<PriceBar> prices)
        {
            int lastRecordIndex = prices.Count - 1;
            if (lastRecordIndex < 0)
            {
                return new List<ElliottWaveBar>(0);
            }

            // With exactly two bars both become points, classified against each other.
            if (lastRecordIndex == 1)
            {
                var first = prices[0];
                var second = prices[1];
                var result = new List<ElliottWaveBar>(2)
                {
                    new ElliottWaveBar(first.Time, first.Price, first.Price > second.Price),
                    new ElliottWaveBar(second.Time, second.Price, second.Price >= first.Price)
                };
                return result;
            }

            var tas = new List<ElliottWaveBar>();
            
            for (int i = 1; i < lastRecordIndex; i++)
            {
                var prev = prices[i - 1];
                var cur = prices[i];
                var next = prices[i + 1];

                if (i == 1)
                {
                    tas.Add(new ElliottWaveBar(prev.Time, prev.Price, prev.Price > cur.Price));
                }


                if ((cur.Price < prev.Price && cur.Price <= next.Price) ||
                    (cur.Price > prev.Price && cur.Price >= next.Price))
                {
                    tas.Add(new ElliottWaveBar(cur.Time, cur.Price, cur.Price >= prev.Price));
                }
            }

            if (prices.Count >= 2)
            {
                var prev = prices[lastRecordIndex - 1];
                var last = prices[lastRecordIndex];
                tas.Add(new ElliottWaveBar(last.Time, last.Price, last.Price >= prev.Price));
            }

            return tas;
        }

        /// <summary>
        /// Removes small swings. It walks the segments while tracking the current swing and a
        /// running average swing length. A move from the current swing's end longer than avg *
        /// factor becomes a new swing if it reverses direction, or extends the current swing if it
        /// does not. A shorter move only extends the current swing when it makes a new high (or
        /// low) in the same direction. Example with factor 2 and points 0,10,8,20,5: the dip to 8
        /// is ignored, 0→10 grows to 0→20, and the tail adds 20→5.
        /// </summary>
        private List<WaveSegmentInfo> Smooth(List<WaveSegmentInfo> filtered, double factor)
        {
            var items = new List<WaveSegmentInfo>();
            if (filtered.Count != 0)
            {
                var current = filtered[0];
                var avg = current.Length;
                items.Add(current);
                for (int i = 1; i < filtered.Count; i++)
                {
                    // Measured to the start of segment i, which is the end of segment i-1, so the
                    // last segment is handled after the loop.
                    var next = new WaveSegmentInfo(current.P2, filtered[i].P1);
                    if (next.Length > avg * factor)
                    {
                        if (current.IsDownDirection != next.IsDownDirection)
                        {
                            items.Add(next);
                        }
                        else
                        {
                            items.RemoveAt(items.Count - 1);
                            items.Add(new WaveSegmentInfo(current.P1, next.P2));
                        }
                        current = items[items.Count - 1];

                        // The running average is weighted by the loop index, not by the number of
                        // swings kept.
                        avg = ((i) * avg + current.Length) / (i + 1);
                    }
                    else 
                    if (current.IsDownDirection == next.IsDownDirection && 
                        (current.IsDownDirection && next.P2.Price < current.P2.Price ||
                        !current.IsDownDirection && next.P2.Price > current.P2.Price))
                    {
                        items.RemoveAt(items.Count - 1);
                        current = new WaveSegmentInfo(current.P1, next.P2);
                        items.Add(current);
                        
                    }
                }
                // Closes with the stretch from the current swing's end to the final point,
                // appended or merged depending on direction.
                var last = new WaveSegmentInfo(current.P2, filtered[filtered.Count - 1].P2);
                if (current.IsDownDirection != last.IsDownDirection)
                {
                    items.Add(last);
                }
                else
                {
                    items.RemoveAt(items.Count - 1);
                    items.Add(new WaveSegmentInfo(current.P1, last.P2));
                }
                
            }

            return items;
        }

        /// <summary>
        /// Ordered by factor index, the same order as ElliottWaveBar's label slots.
        /// </summary>
        private static readonly Field[] __markFields =
        {
            Fields.MinorMark,
            Fields.IntermediateMark,
            Fields.PrimaryMark
        };

        /// <summary>
        /// Price first, then the three label fields, then point type.
        /// </summary>
        private static readonly Field[] __availableFields = Enumerable.Prepend(__markFields, Fields.ElliottWavePrice).Append(Fields.ElliottWavePointType).ToArray();

        public override Field DefaultField => Fields.ElliottWavePrice;

        public override IEnumerable<Field> AvailableFields => __availableFields;

        /// <summary>
        /// Positions the iterator on the point at dateTime, or on the last point before it. For
        /// example, with points at t1 and t3, asking for t2 gives a search result whose complement
        /// is 1, so the position is 0. With no earlier point the position is -1, the head.
        /// </summary>
        public override Iterator<FieldReader> From(DateTime dateTime)
        {
            ResetIfNeeded();
            Real.From(dateTime);
            var index = _bars.BinarySearch(0, _bars.Count, dateTime, ew => ew.Date, Comparer<DateTime>.Default);
            if (index >= 0)
            {
                return new ElliottWaveIterator(_bars, index);
            }
            return  new ElliottWaveIterator(_bars, ~index - 1);
        }

        /// <summary>
        /// Starts on the head, so MoveNext must be called before reading.
        /// </summary>
        public override Iterator<FieldReader> GetIterator()
        {
            ResetIfNeeded();
            return new ElliottWaveIterator(_bars, -1);
        }

        /// <summary>
        /// A dirty series is rebuilt when no rebuild has ever completed or more than five minutes
        /// have passed since the last one; until then readers keep getting the old points.
        /// </summary>
        private void ResetIfNeeded()
        {
            if (_dataDirty)
            {
                if (!_resetWatch.IsRunning || _resetWatch.Elapsed.TotalMinutes > 5)
                {
                    ResetBars();
                }
            }
        }

        /// <summary>
        /// A reset notification rebuilds at once; other changes only mark the data dirty for the
        /// next lazy rebuild.
        /// </summary>
        protected override void OnSourceChanged(TimeSeriesChangedEventArgs e)
        {
            if (e.Reset)
            {
                ResetBars();
            }
            else
            {
                _dataDirty = true;
            }
            base.OnSourceChanged(e);
        }

        protected override void OnSourcePropertyChanged(System.ComponentModel.PropertyChangedEventArgs e)
        {
            _dataDirty = true;
            base.OnSourcePropertyChanged(e);
        }

        protected override void OnSourceFieldsChanged(FieldsChangedEventArgs e)
        {
            _dataDirty = true;
            base.OnSourceFieldsChanged(e);
        }

        /// <summary>
        /// Cursor over _bars that also serves as its own FieldReader, so Current returns the
        /// iterator and reads use the bar at _position. Position -1 is the head.
        /// </summary>
        private class ElliottWaveIterator : Iterator<FieldReader>, FieldReader
        {
            private int _position;
            private IList<ElliottWaveBar> _bars;

            public ElliottWaveIterator(IList<ElliottWaveBar> bars, int position)
            {
                this._position = position;
                this._bars = bars;
            }

            /// <summary>
            /// Calls to this method are compiled only in DEBUG builds.
            /// </summary>
            [Conditional("DEBUG")]
            private void VerifyIterator()
            {
                if (IsOnHead)
                {
                    throw new InvalidOperationException("Can't take current element from iterator that is on head");
                }
            }

            public FieldReader Current
            {
                get
                {
                    return this;
                }
            }

            public bool IsOnHead => _position == -1;

            object System.Collections.IEnumerator.Current => Current;

            public DateTime Time
            {
                get
                {
                    return _bars[_position].Date;
                }
            }

            public Iterator<FieldReader> Copy()
            {
                return new ElliottWaveIterator(_bars, _position);
            }

            public void Dispose()
            {
                // no-op
            }

            /// <summary>
            /// Stops on the last point: it returns false and leaves the position there.
            /// </summary>
            public bool MoveNext()
            {
                if (_position < _bars.Count - 1)
                {
                    _position++;
                    return true;
                }
                else
                {
                    return false;
                }
            }

            /// <summary>
            /// Steps back but never below -1, and returns false once it reaches the head. For
            /// example, moving back from position 0 lands on -1 and returns false.
            /// </summary>
            public bool MovePrev()
            {
                if (_position >= 0)
                {
                    _position--;
                }
                return _position != -1;
            }

            public void Reset()
            {
                _position = -1;
            }

            private static double? ReadWavePriceImpl(ElliottWaveBar bar, Field field)
            {
                if (field == Fields.ElliottWavePrice)
                {
                    return bar.Price;
                }

                throw new ArgumentException($"Unexpected field: {field}");
            }

            private static string ReadMarkImpl(ElliottWaveBar bar, Field field)
            {
                if (field == Fields.PrimaryMark)
                {
                    return bar.PrimaryMark;
                }
                if (field == Fields.IntermediateMark)
                {
                    return bar.IntermediateMark;
                }
                if (field == Fields.MinorMark)
                {
                    return bar.MinorMark;
                }
                throw new ArgumentException($"Unexpected field: {field}");
            }

            private static ElliottWavePointType ReadPointTypeImpl(ElliottWaveBar bar, Field field)
            {
                if (field == Fields.ElliottWavePointType)
                {
                    return bar.PointType;
                }

                throw new ArgumentException($"Unexpected field: {field}");
            }

            /// <summary>
            /// Cached readers stored as Delegate so Get&lt;T&gt; can cast one to
            /// Func&lt;ElliottWaveBar, Field, T&gt;; the cast succeeds only when T is the reader's
            /// own return type.
            /// </summary>
            private static readonly Delegate __wavePriceReader = new Func<ElliottWaveBar, Field, double?>(ReadWavePriceImpl);
            private static readonly Delegate __markReader = new Func<ElliottWaveBar, Field, string>(ReadMarkImpl);
            private static readonly Delegate __pointTypeReader = new Func<ElliottWaveBar, Field, ElliottWavePointType>(ReadPointTypeImpl);
            private static readonly RuntimeTypeHandle __stringTypeHandle = typeof(string).TypeHandle;

            /// <summary>
            /// Price and point-type fields use their own readers. Any other string-typed field goes
            /// to the label reader, which throws for strings that are not one of the three label
            /// fields.
            /// </summary>
            public T Get<T>(Field<T> field)
            {
                var bar = _bars[_position];
                if ((Field)field == Fields.ElliottWavePrice)
                {
                    return ((Func<ElliottWaveBar, Field, T>)__wavePriceReader)(bar, field);
                }
                if ((Field)field == Fields.ElliottWavePointType)
                {
                    return ((Func<ElliottWaveBar, Field, T>)__pointTypeReader)(bar, field);
                }

                if (typeof(string) == typeof(T))
                {
                    return ((Func<ElliottWaveBar, Field, T>)__markReader)(bar, field);
                }

                throw new ArgumentException($"Unexpected field: {field}");
            }

            /// <summary>
            /// Untyped version of Get, returning boxed values and picking the label reader by the
            /// field's declared type.
            /// </summary>
            public object GetSlow(Field field)
            {
                var bar = _bars[_position];
                if (field == Fields.ElliottWavePrice)
                {
                    return bar.Price;
                }
                if (field == Fields.ElliottWavePointType)
                {
                    return bar.PointType;
                }
                if (typeof(string) == field.Type)
                {
                    return ReadMarkImpl(bar, field);
                }
                throw new ArgumentException($"Unexpected field: {field}");
            }
        }

        /// <summary>
        /// Tags the captured source text with the series' lifetime state.
        /// </summary>
        public override string ToString()
        {
            if (IsAlive)
            {
                return $"ElliottWaveTimeSeries({_constituentSeriesStrings})";
            }
            else if (IsDisposing)
            {
                return $"DISPOSING(ElliottWaveTimeSeries({_constituentSeriesStrings}))";
            }
            else
            {
                return $"DISPOSED(ElliottWaveTimeSeries({_constituentSeriesStrings}))";
            }
        }
    }
}
