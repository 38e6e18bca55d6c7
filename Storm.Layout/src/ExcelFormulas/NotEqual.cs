namespace Storm.Layout.ExcelFormulas
{
    /// <summary>
    /// The spreadsheet "a &lt;&gt; b" comparison.
    /// </summary>
    public sealed class NotEqual : ExcelNotEqualFormula
    {
        public NotEqual(WithValue formula, string other) : base(formula, other)
        {
        }
    }
}
