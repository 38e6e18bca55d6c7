using System;

namespace QuadeRex.Diagnostics;

/// <summary>
/// Text layout helpers for trace output.
/// </summary>
public static class TextUtilities
{
	static readonly string[] __newLines = { "\r\n", "\n", "\r" };

	/// <summary>
	/// Puts the indent before every line of the text.
	/// </summary>
	public static string Indent(string text, string indent)
	{
		if (text == null)
			return null;

		return indent + string.Join(Environment.NewLine + indent, text.Split(__newLines, StringSplitOptions.None));
	}

	/// <summary>
	/// Puts the text on one line: every line break becomes the replacement.
	/// </summary>
	public static string Flatten(string text, string replacement)
	{
		if (text == null)
			return null;

		return string.Join(replacement, text.Split(__newLines, StringSplitOptions.None));
	}
}
