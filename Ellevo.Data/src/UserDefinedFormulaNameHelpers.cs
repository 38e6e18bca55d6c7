/*
 * Extension methods that turn a UserDefinedFormulaName into a symbol entity or an unqualified
 * string, test for its optional parts, and build a name from formula info.
 */
using System;

namespace Ellevo.Data
{
	public static class UserDefinedFormulaNameHelpers
	{
		public static SingleSymbolEntity ToSymbolEntity(this UserDefinedFormulaName name)
			=> name.IsEmpty ? null : new SingleSymbolEntity(name.ToString());

		public static bool HasNamespace(this UserDefinedFormulaName name)
			=> !String.IsNullOrEmpty(name.Namespace);

		public static bool HasParameters(this UserDefinedFormulaName name)
			=> !String.IsNullOrEmpty(name.Parameters);

		public static string GetUnqualifiedExpression(this UserDefinedFormulaName name)
			=> name.ToString(allowNamespace: false, allowParameters: true);

		/// <summary>
		/// Null info gives null. Otherwise the name comes from info.Symbol, the namespace from
		/// info.Namespace and the parameters from the argument, so any parameters written in
		/// info.Symbol are dropped.
		/// </summary>
		public static UserDefinedFormulaName? ToFormulaName(this UserDefinedFormulaInfo info, string parameters = null)
			=> info is { } ? UserDefinedFormulaName.TryParse(info.Symbol, info.Namespace, parameters) : (UserDefinedFormulaName?)null;
	}
}
