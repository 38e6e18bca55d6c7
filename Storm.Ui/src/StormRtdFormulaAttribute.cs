using System;

namespace Storm.Ui
{
    /// <summary>
    /// Marks a worksheet function of <c>ExcelMacros</c> that the add-in exposes to Excel.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    public sealed class StormRtdFormulaAttribute : Attribute
    {
    }
}
