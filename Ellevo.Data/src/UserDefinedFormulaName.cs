/*
 * Represents a user defined formula name of the form @[namespace]name followed by optional
 * parameters, parsed by a compiled regular expression and rebuilt by ToString. Parsing extracts
 * the three parts and hands them to the private constructor, which normalizes them. The Substitute
 * methods and the multi-argument factories replace single parts by building new values. The
 * default value has a null Name and serves as Empty.
 */
using System;
using System.Diagnostics;
using System.Text.RegularExpressions;
using QuadeRex;
using QuadeRex.Text;

namespace Ellevo.Data
{
	[DebuggerDisplay("{ToDebugString()}")]
	public struct UserDefinedFormulaName : IEquatable<UserDefinedFormulaName>
	{
		#region Consts

		private const string SymbolAdorn = "@";
		private const char NamespaceStart = '[';
		private const char NamespaceEnd = ']';

		#endregion

		public string Name { get; }

		public string Namespace { get; }

		public string Parameters { get; }

		/// <summary>
		/// Name is required, the namespace loses its surrounding square brackets and becomes null
		/// when empty, and parameters are trimmed with empty turned into null, so namespaces
		/// written as "[ns]" and "ns" give equal values.
		/// </summary>
		private UserDefinedFormulaName(string nameSpace, string unadornedSymbolName, string parameters)
		{
			if (unadornedSymbolName == null)
				throw new ArgumentNullException(nameof(unadornedSymbolName));

			this.Name = unadornedSymbolName;
			this.Namespace = StripNamespaceAdornment(nameSpace).NullIfEmpty().InternSafe();
			this.Parameters = parameters?.Trim().NullIfEmpty();
		}

		public static class RegexParsing
		{
			#region Consts

			public const string NamespaceGroupName = "nameSpace";
			public const string SymbolNameGroupName = "symbolName";
			public const string ParametersGroupName = "parameters";

			/// <summary>
			/// Requires a leading @, then an optional bracketed namespace of word characters, then
			/// the word-character name, then a parameters group: an optional parenthesized list
			/// followed by an optional [...] or &lt;...&gt; suffix. For "@[public]Spread(1,2)" the
			/// groups are public, Spread and (1,2).
			/// </summary>
			public const string FormulaNameRegexPattern = @"^@(\[(?<" + NamespaceGroupName + @">\w+){1}\])?(?<" + SymbolNameGroupName + @">\w+){1}(?<" + ParametersGroupName + @">(\(.*\))?((\[.*\])|(\<.*\>))?)?$";

			#endregion

			/// <summary>
			/// ExplicitCapture keeps only the named groups, and Singleline lets the parameter
			/// wildcards span line breaks.
			/// </summary>
			private static readonly Regex __fullNameRegex = new Regex(FormulaNameRegexPattern, RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.Compiled | RegexOptions.Singleline);

			/// <summary>
			/// Trims the input and gives null instead of a Match when the input is null or no
			/// longer than the @ sign, so callers test for null as well as Success.
			/// </summary>
			private static Match Match(string symbolName)
			{
				string trimmed = symbolName?.Trim();

				return trimmed != null && trimmed.Length > SymbolAdorn.Length
					? __fullNameRegex.Match(trimmed)
					: null;
			}

			/// <summary>
			/// Throws ArgumentNullException for null and ArgumentException for text that does not
			/// match, while TryParse returns null in the same cases.
			/// </summary>
			public static UserDefinedFormulaName Parse(string symbolName)
			{
				if (symbolName == null)
					throw new ArgumentNullException(SymbolNameGroupName);

				if (Match(symbolName) is { Success: true } match)
				{
					string unadornedSymbolName = match.Groups[SymbolNameGroupName]?.Value.NullIfEmpty();

					if (unadornedSymbolName == null)
						throw new ArgumentException("Missing formula symbol name.", SymbolNameGroupName);
					
					return NameFromMatch(match, unadornedSymbolName);
				}

				throw new ArgumentException("Invalid user defined formula name.", SymbolNameGroupName);
			}

			public static UserDefinedFormulaName? TryParse(string symbolName)
			{
				if (Match(symbolName) is { Success: true } match)
				{
					string unadornedSymbolName = match.Groups[SymbolNameGroupName]?.Value.NullIfEmpty();

					if (unadornedSymbolName == null)
						return null;

					return NameFromMatch(match, unadornedSymbolName);
				}

				return null;

			}

			private static UserDefinedFormulaName NameFromMatch(Match match, string unadornedSymbolName)
			{
				string nameSpace = match.Groups[NamespaceGroupName]?.Value.NullIfEmpty();
				string parameters = match.Groups[ParametersGroupName]?.Value.NullIfEmpty();

				return new UserDefinedFormulaName(nameSpace, unadornedSymbolName, parameters);
			}

			/// <summary>
			/// Yields only the bare name and ignores any namespace or parameters in the text; for
			/// "@[ns]Spread(1)" it returns Spread.
			/// </summary>
			public static string TryExtractUnadornedSymbolName(string symbolName)
			{
				return Match(symbolName) is { Success: true } match
					? match.Groups[SymbolNameGroupName]?.Value.NullIfEmpty()
					: null;
			}
		}

		public static UserDefinedFormulaName? TryParse(string symbolName)
			=> RegexParsing.TryParse(symbolName);

		/// <summary>
		/// The namespace parsed from symbolName is replaced by nameSpace, while the name and
		/// parameters come from the text.
		/// </summary>
		public static UserDefinedFormulaName? TryParse(string symbolName, string nameSpace)
			=> RegexParsing.TryParse(symbolName) is { } definitionName
				? definitionName.SubstituteNamespace(nameSpace)
				: (UserDefinedFormulaName?)null;

		/// <summary>
		/// Only the name is taken from symbolName; its namespace and parameters are discarded in
		/// favor of the arguments.
		/// </summary>
		public static UserDefinedFormulaName? TryParse(string symbolName, string nameSpace, string parameters)
			=> RegexParsing.TryExtractUnadornedSymbolName(symbolName) is { } unadornedSymbolName 
				? new UserDefinedFormulaName(nameSpace, unadornedSymbolName, parameters)
				: (UserDefinedFormulaName?)null;

		public static UserDefinedFormulaName From(string symbolName)
			=> RegexParsing.Parse(symbolName);

		public static UserDefinedFormulaName From(string symbolName, string nameSpace)
			=> RegexParsing.Parse(symbolName).SubstituteNamespace(nameSpace);

		/// <summary>
		/// An unparsable symbolName yields a null name, which makes the constructor throw
		/// ArgumentNullException.
		/// </summary>
		public static UserDefinedFormulaName From(string symbolName, string nameSpace, string parameters)
			=> new UserDefinedFormulaName(nameSpace, RegexParsing.TryExtractUnadornedSymbolName(symbolName), parameters);

		public readonly string SymbolName
			=> Name != null ? SymbolAdorn + Name : null;

		/// <summary>
		/// Keeps the namespace but omits parameters, for example @[public]Spread.
		/// </summary>
		public string QualifiedSymbolName
			=> ToString(allowNamespace: true, allowParameters: false);

		public UserDefinedFormulaName SubstituteSymbolName(string symbolName)
			=> RegexParsing.TryExtractUnadornedSymbolName(symbolName) is { } unadornedSymbolName 
				? new UserDefinedFormulaName(Namespace, unadornedSymbolName, Parameters)
				: throw new ArgumentException("Invalid user defined formula name.", nameof(symbolName));

		public UserDefinedFormulaName SubstituteNamespace(string nameSpace = null)
			=> new UserDefinedFormulaName(nameSpace.NullIfEmpty(), Name, Parameters);

		public UserDefinedFormulaName SubstituteParameters(string parameters = null)
			=> new UserDefinedFormulaName(Namespace, Name, parameters.NullIfEmpty());

		public readonly bool IsEmpty => this.Name == null;

		public string ToString(bool allowNamespace, bool allowParameters)
		{
			if (Name == null)
				return null;

			return allowNamespace && Namespace != null
				? allowParameters && Parameters != null
					? SymbolAdorn + NamespaceStart + Namespace + NamespaceEnd + Name + Parameters
					: SymbolAdorn + NamespaceStart + Namespace + NamespaceEnd + Name
				: allowParameters && Parameters != null
					? SymbolAdorn + Name + Parameters
					: SymbolAdorn + Name;
		}

		public string ToString(bool allowParameters)
			=> ToString(allowNamespace: true, allowParameters);


		public override string ToString()
			=> ToString(allowNamespace: true, allowParameters: true);

		private string ToDebugString()
			=> ToString() ?? "empty";

		public static UserDefinedFormulaName Empty { get; } = default;

		public override bool Equals(object obj)
			=> obj is UserDefinedFormulaName other && this.Equals(other);

		public bool Equals(UserDefinedFormulaName other)
			=> String.Equals(Name, other.Name) &&
			   String.Equals(Namespace, other.Namespace) &&
			   String.Equals(Parameters, other.Parameters);

		public override int GetHashCode()
			=> HashCodeUtils.Combine(Name, Namespace, Parameters);

		public static bool operator ==(UserDefinedFormulaName x, UserDefinedFormulaName y)
			=> x.Equals(y);

		public static bool operator !=(UserDefinedFormulaName x, UserDefinedFormulaName y)
			=> !x.Equals(y);

		/// <summary>
		/// Text that fails to parse converts to Empty instead of throwing.
		/// </summary>
		public static implicit operator UserDefinedFormulaName(string symbolName)
			=> TryParse(symbolName) is { } parsed ? parsed : Empty;

		/// <summary>
		/// Trims, then removes every leading [ and every trailing ] independently and leaves inner
		/// brackets alone: "[[ns]" becomes ns and "a[b]c" is returned unchanged. Input made only of
		/// brackets, such as "[]", gives null; null stays null and whitespace-only input becomes
		/// empty.
		/// </summary>
		public static string StripNamespaceAdornment(string nameSpace)
		{
			string trimmed = nameSpace?.Trim();

			if (trimmed?.Length > 0)
			{
				// Strip leading square bracket adornment.

				int strippedLeftAdornmentStart = 0;
				int strippedRightAdornmentEnd;

				for (int i = 0; i < trimmed.Length; i++)
				{
					if (trimmed[i] != NamespaceStart)
						break;

					strippedLeftAdornmentStart++;
				}

				// Strip trailing square bracket adornment.

				strippedRightAdornmentEnd = trimmed.Length - 1;

				// The loop stops before the leading brackets already counted; for "[[[" the left
				// index is 3, the loop does not run, and the length is 2 - 3 + 1 = 0.
				for (int i = trimmed.Length - 1; i >= strippedLeftAdornmentStart; i--)
				{
					if (trimmed[i] != NamespaceEnd)
						break;

					strippedRightAdornmentEnd--;
				}

				int lengthSansAdornments = (strippedRightAdornmentEnd - strippedLeftAdornmentStart) + 1;

				if (lengthSansAdornments == trimmed.Length)
					return trimmed;

				return lengthSansAdornments > 0
					? trimmed.Substring(strippedLeftAdornmentStart, lengthSansAdornments)
					: null;
			}

			return trimmed;
		}

		/// <summary>
		/// Adds whichever bracket is missing, so "ns", "[ns" and "ns]" all give "[ns]". Null throws
		/// ArgumentNullException, and whitespace-only input or "[]" throws ArgumentException.
		/// </summary>
		public static string EnsureNamespaceAdornment(string nameSpace)
		{
			if (nameSpace is null)
				throw new ArgumentNullException(nameof(nameSpace));

			string trimmed = nameSpace.Trim();

			if (trimmed.Length <= 0)
				throw new ArgumentException("Invalid namespace (empty string).", nameof(nameSpace));

			bool leadingAdorn = trimmed[0] == NamespaceStart;
			bool trailingAdorn = trimmed[trimmed.Length - 1] == NamespaceEnd;

			if (leadingAdorn)
			{
				if (trailingAdorn)
				{
					if (trimmed.Length <= 2)
						throw new ArgumentException("Invalid namespace (empty string).", nameof(nameSpace));

					return trimmed;
				}

				return trimmed + NamespaceEnd;
			}
			else if (trailingAdorn)
			{
				return NamespaceStart + trimmed;
			}

			return NamespaceStart + trimmed + NamespaceEnd;
		}
	}
}
