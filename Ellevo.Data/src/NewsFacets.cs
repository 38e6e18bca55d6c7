/*
 * Describes a news query's date window and keyword sets, and folds sources, header and body
 * keywords, categories and date range into one string key. The IEnumerable overload sorts sources
 * and categories through ToSortedList, and keywords are sorted inside, so the same inputs in a
 * different order give the same key. Sections are marked with U+001E and list items are joined
 * with U+001F.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuadeRex.Collections;

namespace Ellevo.Data
{
	public enum DateRangeType
	{
		DateRange,
		LastNDays,
		LastNCalendarDays = LastNDays,
	}

	/// <summary>
	/// Holds either an explicit From/To pair or a LastNDays count; RangeType records which
	/// constructor was used, and the other fields stay null.
	/// </summary>
	public class NewsDateRange
	{
		DateTime? _from, _to;
		int? _lastNDays;
		public DateTime? From
		{
			get { return _from; }
			private set { _from = value; }
		}

		public DateTime? To
		{
			get { return _to; }
			private set { _to = value; }
		}

		public int? LastNDays
		{
			get { return _lastNDays; }
			private set { _lastNDays = value; }
		}
		public DateRangeType RangeType
		{
			get; private set;
		}
		public NewsDateRange(DateTime? from, DateTime? to)
		{
			From = from;
			To = to;
			RangeType = DateRangeType.DateRange;
		}

		public NewsDateRange(int lastNDays)
		{
			LastNDays = lastNDays;
			RangeType = DateRangeType.LastNDays;
		}
	}

	public class NewsKeywords
	{
		public IEnumerable<string> Keywords { get; private set; }
		public bool MatchAll { get; private set; }
		public NewsKeywords(IEnumerable<string> keywords, bool matchAll)
		{
			Keywords = keywords;
			MatchAll = matchAll;
		}
	}
	
	public static class NewsFacetHelpers
	{
		/// <summary>
		/// Joins the sorted keywords with no separator, then appends "&amp;" for match-all or "|"
		/// otherwise. A null or empty keyword set gives an empty string, and a null Keywords throws
		/// from ToList.
		/// </summary>
		static string GetKeywordsUniqueString(NewsKeywords key)
		{
			string result = "";
			if (key != null)
			{
				List<string> keywordsList = key.Keywords.ToList();
				if (keywordsList.Count > 0)
				{
					keywordsList.Sort();
					result += keywordsList.Aggregate((a, b) => a + b);
					result += key.MatchAll ? "&" : "|";
				}
			}
			return result;
		}

		public static string CreateNewsSubscriptionKey(IEnumerable<string> sources, NewsKeywords headerKeywords,
			NewsKeywords bodyKeywords, IEnumerable<string> categories, NewsDateRange dateRange)
		{
			return CreateNewsSubscriptionKey(sources.ToSortedList(), headerKeywords,
				bodyKeywords, categories.ToSortedList(), dateRange);
		}

		public static string CreateNewsSubscriptionKey(IList<string> sourcesList, NewsKeywords headerKeywords,
			NewsKeywords bodyKeywords, IList<string> categoriesList, NewsDateRange dateRange)
		{
			string result;
			// No sources are written as "*". The header and body sections always appear, but the
			// category section is left out when there are no categories.
			result = sourcesList != null && sourcesList.Count > 0
				? sourcesList.Aggregate((a, b) => string.Concat(a, "\u001F", b))
				: "*";
			result += "\u001EH" + GetKeywordsUniqueString(headerKeywords);
			result += "\u001EB" + GetKeywordsUniqueString(bodyKeywords);
			if (categoriesList != null && categoriesList.Count > 0)
				result += "\u001EC" + categoriesList.Aggregate((a, b) => a + "\u001F" + b);
			if (dateRange != null)
			{
				// LastNDays takes precedence over From/To and yields, for example, "L7".
				if (dateRange.LastNDays != null)
				{
					result = result + "L" + dateRange.LastNDays.Value.ToString();
				}
				else if (dateRange.From != null && dateRange.To != null)
				{
					DateTime firstDate = (DateTime)dateRange.From;
					DateTime secondDate = (DateTime)dateRange.To;
					// The dates are ordered, so a reversed pair gives the same key. "d" is the
					// current culture's short date format, so the key text depends on culture.
					if (firstDate > secondDate)
					{
						var tempDate = firstDate;
						firstDate = secondDate;
						secondDate = tempDate;
					}

					result = result + firstDate.ToString("d") + secondDate.ToString("d");
				}
				else
				{
					// A missing end stands for today, and future dates are clamped to today, so
					// the range becomes a day count. From three days ago with no To gives "L3",
					// and a zero span, including both ends null, is raised to "L1".
					DateTime today = DateTime.Today;
					DateTime fromDate = dateRange.From ?? today;
					DateTime toDate = dateRange.To ?? today;
					if (fromDate > today) fromDate = today;
					if (toDate > today) toDate = today;
					int days = Math.Max(Math.Abs((fromDate - toDate).Days), 1);
					result = result + "L" + days.ToString();
				}
			}
			return result;
		}
	}
}
