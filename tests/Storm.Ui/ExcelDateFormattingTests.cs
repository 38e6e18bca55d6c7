using System.Globalization;
using Microsoft.Office.Interop.Excel;
using Storm.Ui;
using Xunit;

namespace Storm.Tests.StormUi
{
    public class ExcelDateFormattingTests
    {
        [Theory]
        [InlineData("dd.MM.yyyy", ".", "dd.mm.yyyy")]
        [InlineData("M/d/yy", "/", "m/d/yy")]
        [InlineData("yyyy-MM-dd", "-", "yyyy-mm-dd")]
        public void ShortDateFormatFollowsExcelsInternationalSettings(string pattern, string separator, string expected)
        {
            var saved = CultureInfo.CurrentCulture;
            var culture = (CultureInfo)CultureInfo.InvariantCulture.Clone();
            culture.DateTimeFormat.ShortDatePattern = pattern;
            culture.DateTimeFormat.DateSeparator = separator;
            try
            {
                CultureInfo.CurrentCulture = culture;

                Assert.Equal(expected, ExcelDateFormatting.GetLocalShortDateFormat(new ApplicationClass()));
            }
            finally
            {
                CultureInfo.CurrentCulture = saved;
            }
        }
    }
}
