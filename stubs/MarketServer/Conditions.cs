// Stand-in for the market-data server's condition reader: "gv.a='x',gv.b>=2||(..)" as the client in Ellevo.Connectivity.IpcClient writes it.
using System.Globalization;
using System.Text;

namespace MarketServer;

public sealed record Term(string Field, string Op, string Value);

/// <summary>
/// A condition string: terms joined by "," (and) and "||" (or), with parentheses. Terms name a
/// field without "gv."; a term whose field a row does not hold is a parameter of the request and
/// does not filter.
/// </summary>
public sealed class Conditions
{
    private readonly List<List<object>> _or; // each item a Term or a nested Conditions
    public readonly List<Term> Terms = new();

    private Conditions(List<List<object>> or) => _or = or;

    public static Conditions Parse(string text)
    {
        var at = 0;
        var result = ParseOr(text ?? string.Empty, ref at);
        return result;
    }

    private static Conditions ParseOr(string s, ref int at)
    {
        var or = new List<List<object>> { new() };
        var all = new List<Term>();
        while (at < s.Length)
        {
            var c = s[at];
            if (char.IsWhiteSpace(c) || c == ',') { at++; continue; }
            if (c == ')') { at++; break; }
            if (c == '|' && at + 1 < s.Length && s[at + 1] == '|') { at += 2; or.Add(new()); continue; }
            if (c == '(')
            {
                at++;
                var inner = ParseOr(s, ref at);
                or[^1].Add(inner);
                all.AddRange(inner.Terms);
                continue;
            }
            var term = ParseTerm(s, ref at);
            or[^1].Add(term);
            all.Add(term);
        }
        var conditions = new Conditions(or);
        conditions.Terms.AddRange(all);
        return conditions;
    }

    private static Term ParseTerm(string s, ref int at)
    {
        var start = at;
        while (at < s.Length && "=<>!~".IndexOf(s[at]) < 0) at++;
        var field = s.Substring(start, at - start).Trim();
        if (field.StartsWith("gv.", StringComparison.OrdinalIgnoreCase)) field = field.Substring(3);
        start = at;
        while (at < s.Length && "=<>!~".IndexOf(s[at]) >= 0) at++;
        var op = s.Substring(start, at - start);
        while (at < s.Length && s[at] == ' ') at++;
        string value;
        if (at < s.Length && s[at] == '\'')
        {
            var b = new StringBuilder();
            for (at++; at < s.Length; at++)
            {
                if (s[at] == '\'') { if (at + 1 < s.Length && s[at + 1] == '\'') { b.Append('\''); at++; } else { at++; break; } }
                else b.Append(s[at]);
            }
            value = b.ToString();
        }
        else
        {
            start = at;
            while (at < s.Length && s[at] != ',' && s[at] != ')' && s[at] != '|') at++;
            value = s.Substring(start, at - start).Trim();
        }
        return new Term(field.ToLowerInvariant(), op, value);
    }

    /// <summary>The value of the first "field=value" term, or null.</summary>
    public string Get(string field) => Terms.FirstOrDefault(t => t.Field == field && t.Op == "=")?.Value;

    public IEnumerable<string> All(string field) => Terms.Where(t => t.Field == field && t.Op == "=").Select(t => t.Value);

    public double? Number(string field) => double.TryParse(Get(field), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null;

    public DateTime? Date(string field) => ParseDate(Get(field));

    public static DateTime? ParseDate(string text)
        => DateTime.TryParseExact(text, new[] { "yyyy/MM/dd HH:mm:ss", "yyyy/MM/dd", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd", "MM/dd/yyyy", "MM/dd/yyyy HH:mm:ss" },
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;

    /// <summary>True when the row passes every term on a field the row holds (the others are parameters).</summary>
    public bool Matches(IReadOnlyDictionary<string, object> row, ISet<string> parameters = null)
        => _or.Any(and => and.All(item => item is Conditions inner ? inner.Matches(row, parameters)
            : Test((Term)item, row, parameters)));

    private static bool Test(Term term, IReadOnlyDictionary<string, object> row, ISet<string> parameters)
    {
        if (parameters != null && parameters.Contains(term.Field)) return true;
        if (!row.TryGetValue(term.Field, out var value)) return true;
        int cmp;
        switch (value)
        {
            case null: return term.Op == "!=" ? term.Value.Length > 0 : term.Value.Length == 0;
            case double d:
                if (!double.TryParse(term.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var x)) return false;
                cmp = d.CompareTo(x); break;
            case long l:
                if (!double.TryParse(term.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var y)) return false;
                cmp = ((double)l).CompareTo(y); break;
            case DateOnly date:
                if (ParseDate(term.Value) is not DateTime dd) return false;
                cmp = date.CompareTo(DateOnly.FromDateTime(dd)); break;
            case DateTime dt:
                if (ParseDate(term.Value) is not DateTime dx) return false;
                cmp = dt.CompareTo(dx); break;
            default:
                var text = Convert.ToString(value, CultureInfo.InvariantCulture);
                if (term.Op == "~") return text.Contains(term.Value, StringComparison.OrdinalIgnoreCase);
                if (term.Op == "!~") return !text.Contains(term.Value, StringComparison.OrdinalIgnoreCase);
                cmp = string.Compare(text, term.Value, StringComparison.OrdinalIgnoreCase); break;
        }
        return term.Op switch
        {
            "=" => cmp == 0, "!=" => cmp != 0, "<" => cmp < 0, ">" => cmp > 0, "<=" => cmp <= 0, ">=" => cmp >= 0, _ => false,
        };
    }
}
