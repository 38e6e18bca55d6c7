using System;
using System.Globalization;
using System.Linq.Expressions;
using Ellevo.Connectivity.IpcClient;
using QuadeRex;

namespace Ellevo.Data.TorriRix
{
	/// <summary>
	/// The dates a history request asks for: a range of dates, a range of dates and times, or a number of
	/// records back to a date. Gives them as query predicates or as condition text.
	/// </summary>
	public sealed class QueryDatesCondition
	{
		public abstract class ConditionDefinition
		{
		}

		public abstract class DateRangeDefinition : ConditionDefinition
		{
		}

		public sealed class DateRange : DateRangeDefinition
		{
			public DateRange(Date from, Date to)
			{
				From = from;
				To = to;
			}

			public Date From { get; }
			public Date To { get; }
		}

		public sealed class DateTimeRange : DateRangeDefinition
		{
			public DateTimeRange(DateTime from, DateTime to)
			{
				From = from;
				To = to;
			}

			public DateTime From { get; }
			public DateTime To { get; }
		}

		public abstract class RecordsBackDefinition : ConditionDefinition
		{
			protected RecordsBackDefinition(int recordsBack)
			{
				RecordsBack = recordsBack;
			}

			public int RecordsBack { get; }
		}

		public sealed class RecordsBackToDateRange : RecordsBackDefinition
		{
			public RecordsBackToDateRange(Date? to, int recordsBack) : base(recordsBack)
			{
				To = to;
			}

			public Date? To { get; }
		}

		public sealed class RecordsBackToDateAndTimeRange : RecordsBackDefinition
		{
			public RecordsBackToDateAndTimeRange(DateTime? to, int recordsBack) : base(recordsBack)
			{
				To = to;
			}

			public DateTime? To { get; }
		}

		public QueryDatesCondition(Date from, Date to)
		{
			Definition = new DateRange(from, to);
		}

		public QueryDatesCondition(DateTime from, DateTime to)
		{
			Definition = new DateTimeRange(from, to);
		}

		public QueryDatesCondition(Date fromDate, TimeOfDay fromTime, Date toDate, TimeOfDay toTime)
		{
			Definition = new DateTimeRange(((DateTime)fromDate).Add(fromTime.AsTimeSpan), ((DateTime)toDate).Add(toTime.AsTimeSpan));
		}

		public QueryDatesCondition(Date? to, int recordsBack)
		{
			Definition = new RecordsBackToDateRange(to, recordsBack);
		}

		public QueryDatesCondition(DateTime? to, int recordsBack)
		{
			Definition = new RecordsBackToDateAndTimeRange(to, recordsBack);
		}

		public ConditionDefinition Definition { get; }

		/// <summary>
		/// The dates as a predicate on the request's fields.
		/// </summary>
		public Expression<Func<KnownFields, bool>> GetExpression()
		{
			switch (Definition)
			{
				case DateRange range:
				{
					Date? from = range.From, to = range.To;
					return row => row.ChartStartDate == from && row.ChartStopDate == to;
				}
				case DateTimeRange range:
				{
					Date? fromDate = (Date)range.From, toDate = (Date)range.To;
					TimeOfDay? fromTime = TimeOfDay.From(range.From.TimeOfDay), toTime = TimeOfDay.From(range.To.TimeOfDay);
					return row => row.ChartStartDate == fromDate && row.ChartStartTime == fromTime && row.ChartStopDate == toDate && row.ChartStopTime == toTime;
				}
				case RecordsBackToDateRange back:
				{
					int? recordsBack = back.RecordsBack;
					Date? to = back.To;
					return to.HasValue
						? row => row.ChartStopDate == to && row.DaysBack == recordsBack
						: row => row.DaysBack == recordsBack;
				}
				case RecordsBackToDateAndTimeRange back:
				{
					int? recordsBack = back.RecordsBack;
					if (!back.To.HasValue)
						return row => row.DaysBack == recordsBack;
					Date? toDate = (Date)back.To.Value;
					TimeOfDay? toTime = TimeOfDay.From(back.To.Value.TimeOfDay);
					return row => row.ChartStopDate == toDate && row.ChartStopTime == toTime && row.DaysBack == recordsBack;
				}
			}
			throw new InvalidOperationException("Unknown dates condition " + Definition?.GetType().FullName);
		}

		/// <summary>
		/// The dates as condition text, in the form the server reads: gv.chartstartdate='2020/03/01',gv.chartstopdate='2020/06/01'.
		/// </summary>
		public string GetConditionString()
		{
			switch (Definition)
			{
				case DateRange range:
					return "gv.chartstartdate=" + Quote(range.From) + ",gv.chartstopdate=" + Quote(range.To);
				case DateTimeRange range:
					return "gv.chartstartdate=" + Quote((Date)range.From) + ",gv.chartstarttime=" + Quote(range.From.TimeOfDay)
						+ ",gv.chartstopdate=" + Quote((Date)range.To) + ",gv.chartstoptime=" + Quote(range.To.TimeOfDay);
				case RecordsBackToDateRange back:
					return (back.To.HasValue ? "gv.chartstopdate=" + Quote(back.To.Value) + "," : string.Empty)
						+ "gv.daysback=" + back.RecordsBack.ToString(CultureInfo.InvariantCulture);
				case RecordsBackToDateAndTimeRange back:
					return (back.To.HasValue ? "gv.chartstopdate=" + Quote((Date)back.To.Value) + ",gv.chartstoptime=" + Quote(back.To.Value.TimeOfDay) + "," : string.Empty)
						+ "gv.daysback=" + back.RecordsBack.ToString(CultureInfo.InvariantCulture);
			}
			throw new InvalidOperationException("Unknown dates condition " + Definition?.GetType().FullName);
		}

		private static string Quote(Date date) => "'" + date.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture) + "'";

		private static string Quote(TimeSpan time) => "'" + time.ToString(@"hh\:mm\:ss", CultureInfo.InvariantCulture) + "'";
	}
}
