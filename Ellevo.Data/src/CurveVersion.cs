/*
 * Identifies a version of a curve by label, field and modification time, and can parse one from
 * three raw strings. Equality compares the label exactly, the field case-insensitively and the
 * time exactly. The hash lowercases the field, so values that differ only in field case hash
 * alike.
 */
#nullable enable

using System;
using System.Globalization;
using QuadeRex;

namespace Ellevo.Data;

public partial class CurveVersion : IEquatable<CurveVersion>
{
#region Constructors

    /// <summary>
    /// The label passes through CurveVersionLabel, which trims spaces and double quotes; the field
    /// is stored as given.
    /// </summary>
    public CurveVersion(string?  label, string? field, DateTime modifiedDate)
    {
        Label        = new(label);
        Field        = field;
        ModifiedDate = modifiedDate;
    }

#endregion

#region Public Properties

    public const    string    DefaultLabel = CurveVersionLabel.FinalName;
    public          CurveVersionLabel       Label        { get; }
    public          string?   Field        { get; }
    public          DateTime  ModifiedDate { get; }

#endregion

#region Operators

    public static bool operator==(CurveVersion? first, CurveVersion? second) => first is not null ? first.Equals(second) : second is null;
    public static bool operator!=(CurveVersion? first, CurveVersion? second) => first is not null ? !first.Equals(second) : second is not null;

#endregion

#region Public methods: TryParse()

    /// <summary>
    /// Fails when the label is null or the date text does not match yyyy-MM-ddTHH:mm:ss in the
    /// invariant culture. Surrounding whitespace is allowed, and the text is read as UTC. A null
    /// field is accepted and kept as null, and label and field are both trimmed.
    /// </summary>
    public static bool TryParse(string? rawLabel, string? rawField, string? rawDateTime, out CurveVersion? curveVersion)
    {
        if (rawLabel is null || !DateTime.TryParseExact(rawDateTime, __modifiedDateFormat, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AllowLeadingWhite | DateTimeStyles.AllowTrailingWhite, out DateTime modifiedDate))
        {
            curveVersion = null;
            return false;
        }

        curveVersion = new CurveVersion(rawLabel.Trim(), rawField?.Trim(), modifiedDate);
        return true;
    }

    private static bool TextMatch(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Two null fields match, because string.Equals treats two nulls as equal, while a null field
    /// and a non-null field do not.
    /// </summary>
    private bool EqualsSafe(CurveVersion other) => Label.Equals(other.Label) && TextMatch(Field!, other.Field!) && ModifiedDate == other.ModifiedDate;

#endregion

    #region Private constants

    private const string __modifiedDateFormat = "yyyy-MM-ddTHH:mm:ss";

#endregion

    #region Implementation of IEquatable<CurveVersion>

    public bool Equals(CurveVersion? other) => other is not null && EqualsSafe(other);

#endregion

    /// <summary>
    /// A null field prints as &lt;null&gt;, and any other field prints in single quotes.
    /// </summary>
    public override string ToString() => $"{Label} ({ModifiedDate.ToString(__modifiedDateFormat)} - {(Field is null ? "<null>" : $"'{Field}'")})";

    public override bool Equals(object? obj) => obj is CurveVersion other && EqualsSafe(other);

    public override int GetHashCode() => HashCodeUtils.Combine(Label.GetHashCode(), Field?.ToLower().GetHashCode() ?? 0, ModifiedDate.GetHashCode());
}
