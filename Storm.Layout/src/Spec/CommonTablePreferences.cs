/*
 * Init-only table display preferences: quote direction, header display, time zone display and an
 * empty line under the header.
 */
namespace Storm.Layout.Spec
{
    public class CommonTablePreferences
    {
        public QuotesDirection Direction { get; init; }

        public ColumnDisplay HeadersDisplay { get; init; }

        public TimeZoneDisplay TimeZone { get; init; }

        public bool ShowEmptyLineBelowHeader { get; init; }
    }
}
