using System.Collections.Generic;

namespace Storm.Ui.VeldeliaConversion
{
    /// <summary>
    /// One converted range of a sheet: what it became, where it starts, the models it used and the issues met.
    /// </summary>
    public class ConversionInfo
    {
        private readonly List<string> _issues = new List<string>();

        public ConversionInfo(ConversionTypes type, string workSheet, int row, int column, string models)
        {
            Type = type;
            WorkSheet = workSheet;
            Row = row;
            Column = column;
            Models = models;
        }

        public ConversionTypes Type { get; }

        public string WorkSheet { get; }

        public int Row { get; }

        public int Column { get; }

        public string Models { get; }

        public IReadOnlyList<string> Issues => _issues;

        public void AddIssues(IEnumerable<string> issues)
        {
            if (issues != null)
                _issues.AddRange(issues);
        }
    }
}
