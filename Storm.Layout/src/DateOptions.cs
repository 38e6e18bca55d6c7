/*
 * Holds the settings of a history date request (period, range, seasonal and daily options) and
 * gives them value semantics. The copy constructor clones another IDateOptions. Equality compares
 * a fixed subset of the settings, and the hash combines the same fields by XOR so equal options
 * hash alike.
 */
using System;
using System.Collections.Generic;
using QuadeRex;
using Ellevo.Data;
using QuadeRex;

namespace Storm.Layout
{
	public class DateOptions : IDateOptions, IEquatable<IDateOptions>
	{
		public DateOptions()
		{
		}

		/// <summary>
		/// Copies every interface property. SeasonalYears and PrefetchedDates get fresh
		/// collections, so later edits to the copy's contents do not reach the source. Holidays is
		/// the same set instance shared with the source. IntradayDates is not copied and stays
		/// null.
		/// </summary>
		public DateOptions(IDateOptions other)
		{
			SelectedPeriod = other.SelectedPeriod;
			SelectedSpecType = other.SelectedSpecType;
			DailyLastMode = other.DailyLastMode;
			StartDate = other.StartDate;
			EndDate = other.EndDate;
			NumOfPeriods = other.NumOfPeriods;
			SkipCurrentBar = other.SkipCurrentBar;
			WeeklyStartDay = other.WeeklyStartDay;
			IntradayCompression = other.IntradayCompression;
			SelectedSeasonalRange = other.SelectedSeasonalRange;
			StartDateRange = other.StartDateRange;
			EndDateRange =  other.EndDateRange;

			// A null SeasonalYears stays null rather than becoming an empty array.
			if (other.SeasonalYears != null)
			{
				int length = other.SeasonalYears.Length;
				SeasonalYears = new int[length];
				Array.Copy(other.SeasonalYears, SeasonalYears, length);
			}

			SeasonalStart = other.SeasonalStart;
			SeasonalEnd = other.SeasonalEnd;
			DaysIntoAccount = other.DaysIntoAccount;
			DailyRangeIncludeWeekends = other.DailyRangeIncludeWeekends;
			LastDate = other.LastDate;

			if (other.PrefetchedDates != null)
			{
				PrefetchedDates = new SortedSet<DateTime>(other.PrefetchedDates);
			}

			UseLocalTime = other.UseLocalTime;
			Holidays = other.Holidays;
		}

		public AggregationType SelectedPeriod { get; set; }
		public HistoryRequestSpecType SelectedSpecType { get; set; }
		public DailyLastMode DailyLastMode { get; set; }
		public DateTime? StartDate { get; set; }
		public DateTime? EndDate { get; set; }
		public string StartDateRange { get; set; }
		public string EndDateRange { get; set; }
		[Saveable(SaveType.Shallow, null)] public int? NumOfPeriods { get; set; }
		[Saveable(SaveType.Shallow, false)] public bool SkipCurrentBar { get; set; }
		[Saveable(SaveType.Shallow, null)] public int? WeeklyStartDay { get; set; }
		[Saveable(SaveType.Shallow, null)] public int? IntradayCompression { get; set; }
		[Saveable(SaveType.Shallow, SeasonalType.Daily)] public SeasonalType SelectedSeasonalRange { get; set; }
		[Saveable(SaveType.Shallow, null)] public int[] SeasonalYears { get; set; }
		[Saveable(SaveType.Shallow, null)] public AnnualDate? SeasonalStart { get; set; }
		[Saveable(SaveType.Shallow, null)] public AnnualDate? SeasonalEnd { get; set; }
		[Saveable(SaveType.Shallow, null)] public int? DaysIntoAccount { get; set; }
		[Saveable(SaveType.Skip)] public bool? DailyRangeIncludeWeekends { get; set; }
		[Saveable(SaveType.Shallow, null)] public DateTime? LastDate { get; set; }
		[Saveable(SaveType.Skip)] public SortedSet<DateTime> PrefetchedDates { get; set; }
		[Saveable(SaveType.Skip)] public IEnumerable<DateTime> IntradayDates { get; set; }
		[Saveable(SaveType.Shallow)] public bool UseLocalTime { get; set; }
		[Saveable(SaveType.Skip)] public SortedSet<DateTime> Holidays { get; set; }

		/// <summary>
		/// Any IDateOptions is compared field by field. Other objects cannot be this instance, so
		/// the base reference comparison returns false for them.
		/// </summary>
		public override bool Equals(object obj)
		{
			if (obj is IDateOptions)
				return Equals((IDateOptions) obj);
			return base.Equals(obj);
		}

		public bool Equals( IDateOptions other )
		{
			// StartDateRange, EndDateRange, LastDate, PrefetchedDates, IntradayDates and Holidays
			// take no part, so options differing only in those are equal. Nullable dates and ints
			// compare equal when both are null.
			return other != null && SelectedPeriod == other.SelectedPeriod && 
				SelectedSpecType == other.SelectedSpecType && 
				DailyLastMode == other.DailyLastMode &&
				StartDate == other.StartDate && EndDate == other.EndDate && 
				NumOfPeriods == other.NumOfPeriods && 
				SkipCurrentBar == other.SkipCurrentBar && 
				WeeklyStartDay == other.WeeklyStartDay && 
				IntradayCompression == other.IntradayCompression && 
				SelectedSeasonalRange == other.SelectedSeasonalRange && 
				CollectionUtils.ListsEqual(SeasonalYears, other.SeasonalYears) && 
				AnnualDate.Equals(SeasonalStart, other.SeasonalStart) && 
				AnnualDate.Equals(SeasonalEnd, other.SeasonalEnd) && 
				DaysIntoAccount == other.DaysIntoAccount && 
				DailyRangeIncludeWeekends == other.DailyRangeIncludeWeekends &&
				UseLocalTime == other.UseLocalTime;
		}

		/// <summary>
		/// XORs the hashes of the compared fields except SeasonalYears. Leaving out a compared
		/// field still gives equal objects equal hashes, only with more collisions. Null nullable
		/// values hash to zero.
		/// </summary>
		public override int GetHashCode()
		{
			return SelectedPeriod.GetHashCode() ^ SelectedSpecType.GetHashCode() ^ DailyLastMode.GetHashCode() ^
				StartDate.GetHashCode() ^ EndDate.GetHashCode() ^ NumOfPeriods.GetHashCode() ^ SkipCurrentBar.GetHashCode() ^
				WeeklyStartDay.GetHashCode() ^ IntradayCompression.GetHashCode() ^ SelectedSeasonalRange.GetHashCode() ^
				SeasonalStart.GetHashCode() ^ SeasonalEnd.GetHashCode() ^ DaysIntoAccount.GetHashCode() ^ 
				DailyRangeIncludeWeekends.GetHashCode() ^ UseLocalTime.GetHashCode();
		}
	}
}
