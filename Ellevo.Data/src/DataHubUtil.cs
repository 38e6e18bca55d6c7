/*
 * Splits and builds search text of the form ![namespace]symbol. Text without the ![ prefix is
 * treated as a plain symbol name. For example, "![ns]abc" gives namespace ns and name abc.
 */
namespace Ellevo.Data;

public static class DataHubUtil
{
    /// <summary>
    /// The flag is true when the closing bracket is missing, or when the caret is at or before it,
    /// as measured in the trimmed text. For example, "![ns" gives namespace ns, no name, and true.
    /// </summary>
    public static (string? Namespace, string? SymbolName, bool matchSymbolName) DisectSearchText(string? text, int caretIndex)
    {
        if (text is null) return (null, null, false);

        text = text.Trim();

        if (!text.StartsWith("![")) return (null, text, false);

        int closeIndex = text.IndexOf(']');

        if (closeIndex == -1) return (text.Substring(2), null, true);

        int nsLength = closeIndex - 2;

        return (text.Substring(2, nsLength), text.Substring(closeIndex + 1), (caretIndex <= closeIndex));
    }

    public static string Format(string symbolName, string symbolNamespace) => "![" + symbolNamespace + "]" + symbolName;

    public static (string? Namespace, string? SymbolName) DisectSearchText(string? text)
    {
        var (ns, name, _) = DisectSearchText(text, default);

        return (ns, name);
    }

    /// <summary>
    /// Checks only for a leading !, not for the full ![ prefix.
    /// </summary>
    public static bool IsDataHubSymbol(string? text) => text?.TrimStart().StartsWith("!") == true;
}
