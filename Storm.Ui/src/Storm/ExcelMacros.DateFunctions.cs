namespace Storm
{
	using System;
	using System.Globalization;
	using System.Reflection;
	using Extensibility;
	using global::Ellevo.Data;
	using System.Runtime.InteropServices;
	using Storm.Ui;

	public partial class ExcelMacros : IDTExtensibility2
	{
		/// <summary>Combines a part date with a referene date. Creates a DateTime from a day/month date based on the year of the reference date.</summary>
		/// <param name="partDate">The part date (dd/MM format)</param>
		/// <param name="refDate">The reference date (dd/MM format)</param>
		/// <param name="year">The year</param>
		/// <param name="period">The period</param>
		/// <returns>The combined date</returns>
		[StormRtdFormula]
		public object GvCombineDate(object partDate, object refDate, object year, [Optional] object period)
		{
			// Helper returning result or maximal possible date of given month, because February 29th does not exist every year
			// Special handling is needed, because .NET throws on a day that does not exist in the target year
			DateTime AdjustLeapDate(DateTime date, int targetYear)
			{
				int daysInMonth = DateTime.DaysInMonth(targetYear, date.Month);
				return new DateTime(targetYear, date.Month, Math.Min(date.Day, daysInMonth));
			}

			// Inner helper local function for robust date parsing
			DateTime ParseAnnualDate(string str)
			{
				string defaultFormat = this._isMonthFirst ? "MM/dd" : "dd/MM";
				// Try parsing as CurrentCulture first (Native regional settings)
				if (DateTime.TryParseExact(str, defaultFormat, CultureInfo.CurrentCulture, DateTimeStyles.None, out DateTime result)) return result;
				// Try parsing as Invariant (standard format) second (Supports un-translated Excel formulas)
				if (DateTime.TryParseExact(str, defaultFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out result)) return result;

				string fallbackFormat = this._isMonthFirst ? "dd/MM" : "MM/dd";
				// Fallback: Try parsing as CurrentCulture first (Native regional settings)
				if (DateTime.TryParseExact(str, fallbackFormat, CultureInfo.CurrentCulture, DateTimeStyles.None, out result)) return result;
				// Fallback: Try parsing as Invariant (standard format) second (Supports un-translated Excel formulas)
				if (DateTime.TryParseExact(str, fallbackFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out result)) return result;

				throw new FormatException("Unable to parse annual date: " + (str ?? "null"));
			}

			string partDateStr;
			string refDateStr;
			int    refYear = 0;

			try
			{
				// Get raw values
				partDateStr = ExcelMacros.GetValue(partDate);
				refDateStr  = ExcelMacros.GetValue(refDate);

				// Extract year from year parameter
				if (year.GetType() == typeof(double) || year.GetType() == typeof(int))
				{
					refYear = Convert.ToInt32(year);
				}
				else if (Marshal.IsComObject(year))
				{
					Microsoft.Office.Interop.Excel.Range yearCell = year as Microsoft.Office.Interop.Excel.Range;
					if (yearCell != null)
					{
						if (!int.TryParse(yearCell.Formula, out refYear))
						{
							// Unable to extract
							return null;
						}
					}
					else
					{
						// Cell value not accessible
						return null;
					}
				}
			}
			catch
			{
				// Unable to extract values at all
				return null;
			}

			// Validate year range
			if (refYear < 1 || refYear > 9999)
			{
				// Year to far away, don't bother about this...
				return null;
			}

			// Helper to avoid repetitive construction of fallback
			DateTime defaultDate = new(refYear, 2, 28);

			// Defensive date handling:
			// All failures degrade to reference-year date
			// No exceptions propagate to Excel
			try
			{
				DateTime partParsed     = ParseAnnualDate(partDateStr);
				DateTime refParsed      = ParseAnnualDate(refDateStr);

				// Adjust leap dates: Compare normalized annual dates (year-independent)
				DateTime partAdjusted   = AdjustLeapDate(partParsed, refYear);
				DateTime refAdjusted    = AdjustLeapDate(refParsed, refYear);

				if (refAdjusted > partAdjusted)
				{
					// Reference date is later in year - part belongs to next year. Increment partAdjusted safely
					partAdjusted = partAdjusted.AddYears(1);
				}

				defaultDate = partAdjusted;
			}
			catch
			{
				// Fall back to year constructed date on any error
			}

			// Weekly period handling
			if (period != null && period != Missing.Value && String.Equals(period.ToString(), "weekly", StringComparison.OrdinalIgnoreCase))
			{
				defaultDate = Ellevo.Data.DateTimeNormalizer.Normalize(AggregationType.Weekly, defaultDate, DayOfWeek.Sunday);
			}

			return defaultDate;
		}

		/// <summary>Gets access to the Excel range structure.</summary>
		/// <param name="obj">Input object</param>
		/// <returns>String value within cell.</returns>
		private static string GetValue(object obj)
		{
			string strValue = null;
			if (Marshal.IsComObject(obj))
			{
				// Get string value from range descriptor
				Microsoft.Office.Interop.Excel.Range obCell = obj as Microsoft.Office.Interop.Excel.Range;
				if (obCell != null)
				{
					strValue = obCell.Formula;
				}
			}
			else
			{
				// Fallback if Excel does not provide a range structure but a flat string value
				strValue = obj as string;
			}

			return strValue;
		}

		/// <summary>Aggregates a date by symbol group.</summary>
		/// <param name="period">'year', 'semester', 'quarter', 'month', 'week-sunday', 'week-monday', 'day'.</param>
		/// <param name="symbols">The symbol.</param>
		/// <param name="barDate">Date of the bar.</param>
		/// <param name="optional">The optional.</param>
		/// <returns>The result.</returns>
		[StormRtdFormula]
		public object GvCombineSymbolGroupDates(object period, object symbols, object barDate, params object[] optional)
		{
			return this.InvokeRtd(_server, "combinedates", period, symbols, barDate, optional);
		}

		/// <summary>Aggregates a date by symbol group for intraday time frames.</summary>
		/// <param name="compression">The time frame compression.</param>
		/// <param name="symbols">The symbol.</param>
		/// <param name="barDate">Date of the bar.</param>
		/// <param name="optional">The optional.</param>
		/// <returns>The result.</returns>
		[StormRtdFormula]
		public object GvCombineSymbolGroupDatesIntraday(object compression, object symbols, object barDate, params object[] optional)
		{
			return this.InvokeRtd(_server, "combinedatesintraday", compression, symbols, barDate, optional);
		}

		/// <summary>Gets the date or weekday to take daily data from, which is either today's or now's weekday, the previous one or the one lying before the previous one.</summary>
		/// <param name="date">The date to compare against, today's date in Excel a string format.</param>
		/// <param name="time">The time to compare against, as string. May be missing argument.</param>
		/// <param name="period">The period.</param>
		/// <returns>The result.</returns>
		[StormRtdFormula]
		public object GvSkipTodayDateIdentityWorkday(object date, [Optional] object time, [Optional] object period)
		{
			try
			{
				var str = date as string;

				// [Optional] Search for any time
				if (time != Missing.Value && (str is not null))
				{
					if (!DateTime.TryParse(str, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var tmp))
					{
					}
					else
					{
						var timeString = time as string;
						if (timeString is not null)
						{
							if (!DateTime.TryParse(timeString, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var t))
							{
							}
							else
							{
								// Improvment check time to set correct time
								tmp = tmp.Add(t.TimeOfDay);

								// Make it previous day since normally our tasks execute in the morning before Market Open
								tmp = tmp.AddDays(-1);

								// If it is sunday - move the time backwards, make Friday from our weekday
								if ((int) tmp.DayOfWeek == 0)
								{
									tmp -= TimeSpan.FromDays(2);
								}

								// If it is saturday - move the time backwards, make Friday from our weekday
								if ((int) tmp.DayOfWeek == 6)
								{
									tmp -= TimeSpan.FromDays(1);
								}

								// Return new value
								return tmp.ToLocalTime();
							}
						}
					}
				}

				if (DateTime.TryParse(date as string, CultureInfo.InvariantCulture, DateTimeStyles.None, out var temp))
				{
					// Make it previous day since normally our tasks execute in the morning before Market Open
					temp = temp.AddDays(-1);

					// If it is sunday - move the time backwards, make Friday from our weekday
					if ((int) temp.DayOfWeek == 0)
					{
						temp -= TimeSpan.FromDays(2);
					}

					// If it is saturday - move the time backwards, make Friday from our weekday
					if ((int) temp.DayOfWeek == 6)
					{
						temp -= TimeSpan.FromDays(1);
					}

					// Return new value
					return temp;
				}
			}
			catch (Exception ex)
			{
				this.TraceWorksheetRTDException(ex, -8888);
			}

			return date;
		}

		/// <summary>Gets the date to take daily data from, which is either today's, the previous one or the one lying before.</summary>
		/// <param name="date">The date to compare against, today's date in Excel a string format.</param>
		/// <param name="time">The time to compare against, as string. May be missing argument.</param>
		/// <param name="period">The period.</param>
		/// <returns>The result.</returns>
		[StormRtdFormula]
		public object GvSkipTodayDateIdentity(object date, [Optional] object time, [Optional] object period)
		{
			try
			{
				var str = date as string;

				// [Optional] Search for any time
				if (time != Missing.Value && (str is not null))
				{
					if (!DateTime.TryParse(str, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var tmp))
					{
					}
					else
					{
						var timeString = time as string;
						if (timeString is not null)
						{
							if (!DateTime.TryParse(timeString, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var t))
							{
							}
							else
							{
								// Improvment check time to set correct time
								tmp = tmp.Add(t.TimeOfDay);

								// Make it previous day since normally our tasks execute in the morning before Market Open
								var result = tmp.AddDays(-1);

								// Return new value
								return result.ToLocalTime();
							}
						}
					}
				}

				if (DateTime.TryParse(date as string, CultureInfo.InvariantCulture, DateTimeStyles.None, out var temp))
				{
					// Make it previous day since normally our tasks execute in the morning before Market Open
					return temp.AddDays(-1);
				}
			}
			catch (Exception ex)
			{
				this.TraceWorksheetRTDException(ex, -8888);
			}

			return date;
		}

		/// <summary>Returns the passed in date.</summary>
		/// <param name="date">The date to compare against, today's date in Excel a string format.</param>
		/// <param name="time">The time to compare against, as string. May be missing argument.</param>
		/// <param name="period">The period.</param>
		/// <returns>The result.</returns>
		[StormRtdFormula]
		public object GvDateIdentity(object date, [Optional] object time, [Optional] object period)
		{
			try
			{
				var str = date as string;

				// [Optional] Search for any time
				if (time != Missing.Value && (str is not null))
				{
					if (!DateTime.TryParse(str, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var tmp))
					{
					}
					else
					{
						var timeString = time as string;
						if (timeString is not null)
						{
							if (!DateTime.TryParse(timeString, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var t))
							{
							}
							else
							{
								// Improvment check time to set correct time
								tmp = tmp.Add(t.TimeOfDay);

								// Return new value
								return tmp;
							}
						}
					}
				}

				if (DateTime.TryParse(date as string, CultureInfo.InvariantCulture, DateTimeStyles.None, out var temp))
				{
					return temp;
				}
			}
			catch (Exception ex)
			{
				this.TraceWorksheetRTDException(ex, -8888);
			}

			return date;
		}

		/// <summary>Compares two dates, false if the first is later than the second.</summary>
		/// <param name="first">The first date.</param>
		/// <param name="second">The second date.</param>
		/// <returns>The result.</returns>
		[StormRtdFormula]
		public bool GvDateCompare(DateTime first, DateTime second)
		{
			return first <= second;
		}

		// ============================================================
		// 📅 Date Resolution Layer
		// ============================================================

		/// <summary>
		/// Strict date resolution (parameter validation).
		/// 
		/// Rules:
		/// - double (as OADate)
		/// - Excel Range ONLY if Value2 is numeric (avoid DateTime.Value crash)
		/// 
		/// No fallback parsing. No Text usage. No format guessing.
		/// 
		/// This method is ONLY used for input validation.
		/// It must never throw.
		/// </summary>
		/// <param name="rawValue">The raw Excel value.</param>
		/// <param name="date">The resolved date.</param>
		/// <returns>True on success.</returns>
		private static bool TryResolveDateStrict(object rawValue, out DateTime? date)
		{
			// Excel ranges
			if (rawValue is Microsoft.Office.Interop.Excel.Range range)
			{
				// Only use Value2 (numeric representation)
				var value2 = range.Value2;

				if (value2 is DateTime dt)
				{
					date = dt;
					return true;
				}

				if (value2 is double d)
				{
					if (TryConvertOADate(d, out var converted))
					{
						date = converted;
						return true;
					}
				}

				// NEVER access range.Value or range.Text
			}

			// Direct DateTime
			if (rawValue is DateTime direct)
			{
				date = direct;
				return true;
			}

			// OADate numeric
			if (rawValue is double numeric)
			{
				if (TryConvertOADate(numeric, out var converted))
				{
					date = converted;
					return true;
				}
			}

			date = null;
			return false;
		}

		/// <summary>
		/// Safe OADate conversion.
		/// 
		/// Excel sometimes sends INF / NaN / non-finite values.
		/// If conversion fails, fallback must be applied by caller.
		/// </summary>
		private static bool TryConvertOADate(double dbl, out DateTime date)
		{
			try
			{
				date = DateTime.FromOADate(dbl);
				return true;
			}
			catch
			{
				// INF / NaN / overflow
			}

			date = default;
			return false;
		}

		#region Data Retrieval
#pragma warning disable S6966  // SonarQube: Awaitable methods should be used (intentional sync COM operation)

		// ============================================================
		// 📅 Date Resolution helpers
		// ============================================================

		/// <summary>Attempts to resolve an object (Excel Range, DateTime, or double) into a valid DateTime value.</summary>
		/// <param name="rawValue">The raw input value.</param>
		/// <returns>The resolved DateTime, or null.</returns>
		private static DateTime? TryResolveAsDate(object rawValue)
		{
			// Case 1: Raw input is an Excel Range
			if (rawValue is Microsoft.Office.Interop.Excel.Range excelCell)
			{
				// Value is original input as passed
				// Text is the formatted value, may lead to wrong results when parsing
				var resolvedValue = excelCell.Value;

				// Check if .Value is already a DateTime
				if (resolvedValue is DateTime dateFromValue)
				{
					return dateFromValue;
				}

				// Fall back to parsing the displayed text of the cell
				if (!DateTime.TryParse(excelCell.Text as String, out DateTime resultDate))
				{
					// Not convertible
					return null;
				}

				return resultDate;
			}

			// Case 2: Raw input is already a DateTime
			if (rawValue is DateTime dt)
			{
				return dt;
			}

			// Case 3: Raw input is a Double -> treat as OADate
			if (rawValue is double d)
			{
				try
				{
					return DateTime.FromOADate(d);
				}
				catch (ArgumentException)
				{
					// Not a valid OLE Automation date value
				}
			}

			return null;
		}

		/// <summary>Tries to resolve the input object into a valid DateTime instance.</summary>
		/// <param name="date">The input object (Excel Range, DateTime, or double).</param>
		/// <param name="result">When successful, the parsed DateTime.</param>
		/// <returns>True if conversion succeeded; otherwise false.</returns>
		private static bool TryResolveDate(object date, out DateTime result)
		{
			result = DateTime.MinValue;

			if (date is Microsoft.Office.Interop.Excel.Range range)
			{
				// Try the cell value first, then the formula
				object cellValue = range.Value;
				if (cellValue is DateTime cellDate)
				{
					result = cellDate;
					return true;
				}

				if (cellValue is double serial && TryConvertOADate(serial, out result))
				{
					return true;
				}

				if (DateTime.TryParse(cellValue as string, out result))
				{
					return true;
				}

				if (DateTime.TryParse(range.Formula as string, out result))
				{
					return true;
				}

				// Throw exception if both formats fail, indicating a volatile UDF race condition
				throw new InvalidOperationException("Formula for a Date/Time cell is not calculated.");
			}

			if (date is DateTime dt)
			{
				result = dt;
				return true;
			}

			if (date is double d)
			{
				// Fallback: Attempt to convert double serial date to DateTime
				try
				{
					result = DateTime.FromOADate(d);
					return true;
				}
				catch (ArgumentException)
				{
					// Not OA date format
					return false;
				}
			}

			// Default returns false if conversion was unsuccessful
			return false;
		}

		#endregion Data Retrieval

		/// <summary>Moves a number of workdays forward/backward, skipping the weekend.</summary>
		/// <param name="start">Start day.</param>
		/// <param name="days">Number of days, positive or negative.</param>
		/// <returns>Adjusted date or empty.</returns>
		[StormRtdFormula]
		public object GvWorkday(object start, Int32 days)
		{
			var date = DateTime.MinValue;

			// Reject inputs simply
			if (!TryResolveDate(start, out date))
			{
				// SonarLint S3897 keep for COM compatibility
				return String.Empty;
			}

			// Only return the date if the delta is zero
			if (days == 0)
			{
				return date;
			}

			// Normalize the day out
			var sign = (int) date.DayOfWeek;

			// Normalize to workday in case of sunday or saturday - calculate number of days to return
			if (sign is 0)
			{
				// Sundays
				if (days > 0)
				{
					date += TimeSpan.FromDays(1);
					sign = (int) DayOfWeek.Monday;
					days--;
				}
				else
				{
					date -= TimeSpan.FromDays(2);
					sign = (int) DayOfWeek.Friday;
					days++;
				}
			}
			else if (sign is 6)
			{
				// Saturdays
				if (days > 0)
				{
					date += TimeSpan.FromDays(2);
					sign = (int) DayOfWeek.Monday;
					days--;
				}
				else
				{
					date -= TimeSpan.FromDays(1);
					sign = (int) DayOfWeek.Friday;
					days++;
				}
			}

			// Whole weeks to move (integer division)
			var count = days / 5;
			var longs = date + TimeSpan.FromDays(count * 7) - TimeSpan.FromDays(sign - 1);

			count = sign - 1 + (days % 5);
			if (count < 0)
			{
				count += 5;
				longs -= TimeSpan.FromDays(7.0);
			}
			else if (count >= 5)
			{
				count -= 5;
				longs += TimeSpan.FromDays(7.0);
			}

			var result = longs + TimeSpan.FromDays(count);

			return result;
		}

#pragma warning restore S6966

		/// <summary>Requests history data from the RTD server.</summary>
		/// <param name="type">The request type.</param>
		/// <param name="symbol">The symbol.</param>
		/// <param name="field">The field.</param>
		/// <param name="date">The date.</param>
		/// <param name="optional">The optional.</param>
		/// <returns>The result.</returns>
		private object History(string type, object symbol, object field, object date, params object[] optional)
		{
			return this.InvokeRtd(_server, type, symbol, field, date, optional);
		}
	}
}
