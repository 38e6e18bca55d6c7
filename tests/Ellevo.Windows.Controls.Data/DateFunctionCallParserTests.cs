using System;
using Ellevo.Windows.Controls.Data;
using Xunit;

namespace Storm.Tests.EllevoWindowsControlsData
{
    public class DateFunctionCallParserTests
    {
        [Fact]
        public void DateFunctionIsEvaluatedOnTheDateAndPlainFormulaStaysAsWritten()
        {
            var function = DateFunctionCallParser.Parse(" let f(d) = Close(@CL, d) + d2 ");
            Assert.True(function.IsDateFunctionCall);
            Assert.Equal("=Close(@CL, \"2024-03-05\") + d2", function.BuildDateFunctionCallInlineFormula(new DateTime(2024, 3, 5)));

            var plain = DateFunctionCallParser.Parse("@CL * 2");
            Assert.False(plain.IsDateFunctionCall);
            Assert.Equal("=@CL * 2", plain.BuildDateFunctionCallInlineFormula(new DateTime(2024, 3, 5)));
        }
    }
}
