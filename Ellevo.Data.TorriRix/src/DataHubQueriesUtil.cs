/*
 * String helpers that turn raw Data Hub query values into model values.
 */
using System;

namespace Ellevo.Data.TorriRix
{
	/// <summary>Namespace for helpers used in conjunction with the Data Hub queries</summary>
	internal static class DataHubQueriesUtil
	{
		public static string FallbackIfNullOrEmpty(this string str, string fallbackValue)
		{
			if (!String.IsNullOrEmpty(str))
			{
				return str;
			}
			return fallbackValue;
		}

		public static LocalSymbolsAccessPermission.AccessPermission ParsePermission(string permission)
		{
			// Text that is not an integer gives NoAccess. So does an integer that matches no
			// declared member, such as a flag combination without a name of its own.
			if (Int32.TryParse(permission, out int p) && Enum.IsDefined(typeof(LocalSymbolsAccessPermission.AccessPermission), p))
			{
				return (LocalSymbolsAccessPermission.AccessPermission)p;
			}
			return LocalSymbolsAccessPermission.AccessPermission.NoAccess;
		}

		public static DataHubNodeType ParseNodeType(string type)
		{
			// Only "chain", in any case and with surrounding spaces ignored, gives Chain; any
			// other text gives Symbol, and a null argument throws at Trim.
			return "CHAIN".Equals(type.Trim(), StringComparison.OrdinalIgnoreCase) ? DataHubNodeType.Chain : DataHubNodeType.Symbol;
		}
	}
}
