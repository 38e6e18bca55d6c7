/*
 * Builds fixed, sorted lists of field names under four group names for the UI to look up by group.
 * The constructor fills Common, Options and All Fields from literal lists, then derives Other from
 * them, so Other must be built last. Groups gives the group names in display order, and
 * FIDsForGroup returns the list for one name.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace Storm.Ui
{
	public class FIDGroups
	{
		/// <summary>
		/// Returns the array itself, in the order Common, Options, Other, All Fields.
		/// </summary>
		public string[] Groups { get { return _predefinedGroups; }}

		Dictionary<string, List<string>> _groups = new Dictionary<string, List<string>>();

		string[] _predefinedGroups = new string[] { "Common", "Options", "Other", "All Fields" };

		/// <summary>
		/// An unknown group name makes the dictionary indexer throw KeyNotFoundException; the
		/// stored list itself is returned, so a caller's changes show in later calls.
		/// </summary>
		public List<string> FIDsForGroup(string group)
		{
			return _groups[group];
		} 


		public FIDGroups()
		{
			_groups["Common"] = new List<string> {
				"Last",
				"Open",
				"High",
				"Low",
				"Close",
				"Volume",
				"Close Date",
				"Most Recent Value",
				"Percent Change",
				"Prev Open",
				"Prev High",
				"Prev Low",
				"Prev Close",
				"Prev Vol",
				"Trade Date",
				"Trade Time",
				"Net Change",
				"Bid",
				"Ask",
				"Bid Size",
				"Ask Size",
				"Trade Size",
				"Mid Point",
				"Description",
				"Symbol",
				"Expiration Date",
				"Settle",
				"Settle Date",
				"Open Interest",
				"Contract Date"
			};
			// Sort uses the default string comparer, so a shorter prefix comes first: "Prev Vol"
			// follows "Prev Open".
			_groups["Common"].Sort();

			_groups["Options"] = new List<string> {
				"Delta",
				"Gamma",
				"Rho",
				"Theta",
				"Vega",
				"Imp Vol",
                "Theo Val",
				"Open Interest",
				"Strike",
				"Put/Call",
				"Settle Date",
				"Underlier"
			};
			_groups["Options"].Sort();

			_groups["All Fields"] = new List<string> {
				"Ask Date Time Utc",
				"Ask Date",
				"Ask Size",
				"Ask Time",
				"Ask",
				"Bid Date Time Utc",
				"Bid Date",
				"Bid Size",
				"Bid Time",
				"Bid",
				"Close Date",
				"Close",
				"Contract Date",
				"Conversions",
				"Currency",
				"Delta",
				"Description",
				"Exchange Code",
				"Expiration Date",
				"Gamma",
				"High",
				"Imp Vol",
				"Last",				
				"Lot Unit",
				"Low",
				"Mid Point",
				"Most Recent Value Date",
				"Most Recent Value",
				"Net Change",
				"Open Interest",
				"Open", 
				"Percent Change",
				"Prev Close",
				"Prev High",
				"Prev Low",
				"Prev Open",
				"Prev Price",
				"Prev Vol",
				"Put/Call",
                "Rho",
				"Security Type",
				"Settle Date",
				"Settle",				
				"Strike",
                "Symbol",
				"Theo Val",
                "Theta",
				"Tick Count",
				"Trade Date Time Utc",
				"Trade Date",
				"Trade Size",
				"Trade Time",
				"Underlier",
                "Vega",
				"Volume",
				"Category",
				"Exchange Id",
				"Aggregate",				
				"Block Trade",
				"Block Trade Time",				
				"Chg Last",
				"Conversion Factor",
				"Current Session",
				"End Time",
				"Historic Volume",
				"Location",
				"Lot Size",
				"Market",
				"Off Peak Aggregate",
				"Option Root",
				"Peak Aggregate",
				"Prev Price 2",
				"Prev Price 3",
				"Prev Price 4",
				"Quote Update Type",
				"Region",
				"Session",
				"Session End",
				"Session Start",
				"Start Time",
				"Units"
			};
			// After sorting, "Ask" comes before "Ask Date" and "Ask Date Time Utc", though the
			// literal lists it after them.
			_groups["All Fields"].Sort();

			// "Open Interest" and "Settle Date" are in both Common and Options; Distinct keeps one
			// of each.
			var commonAndOptions = _groups["Common"].Concat(_groups["Options"]).Distinct();
			// Keeps each All Fields name found in neither list: "Tick Count" stays, "Delta" and
			// "Bid" are dropped.
			var allFieldsMinusCommonAndOptions = _groups["All Fields"].Except(commonAndOptions);
			_groups["Other"] = allFieldsMinusCommonAndOptions.ToList<string>();
			// Sorted again so Other keeps the same ordering as the other groups.
			_groups["Other"].Sort();
		}
	}
}
