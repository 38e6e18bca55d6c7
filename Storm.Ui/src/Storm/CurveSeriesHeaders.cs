using System;
using System.Globalization;

namespace Storm
{
    /// <summary>
    /// What the headers of a curve series table tell its marker (the value of <c>GvCurveSeriesHeaders</c>): the latest
    /// update time of its curves and whether a curve date taken from a cell has changed. Written as "ticks;flag".
    /// </summary>
    public sealed class CurveSeriesHeaders
    {
        public CurveSeriesHeaders(DateTime mostRecentUpdate, bool curveDateChanged)
        {
            MostRecentUpdate = mostRecentUpdate;
            CurveDateChanged = curveDateChanged;
        }

        public DateTime MostRecentUpdate { get; }

        public bool CurveDateChanged { get; }

        public string Serialize()
        {
            return MostRecentUpdate.Ticks.ToString(CultureInfo.InvariantCulture) + ";" + (CurveDateChanged ? "1" : "0");
        }

        public static bool TryParse(string text, out CurveSeriesHeaders headers)
        {
            headers = null;
            var parts = text?.Split(';');
            if (parts == null || parts.Length != 2 || !long.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var ticks)
                || ticks < DateTime.MinValue.Ticks || ticks > DateTime.MaxValue.Ticks)
                return false;

            headers = new CurveSeriesHeaders(new DateTime(ticks), parts[1] == "1");
            return true;
        }
    }
}
