using System.Globalization;
using Ellevo.Presentation;
using Xunit;

namespace Storm.Tests.EllevoPresentation
{
    public class HsbColorTests
    {
        [Fact]
        public void RgbColorIsWrittenAsHsbTextAndReadBack()
        {
            var red = HsbColor.FromArgb(255, 255, 0, 0);
            var halfTransparent = HsbColor.FromAhsb(128, 120, 0.5, 1);

            Assert.Equal("hsb#0;100;100", HsbColorHelpers.ToStringInvariant(red));
            Assert.Equal("hsb#[128]120;50;100", HsbColorHelpers.ToStringInvariant(halfTransparent));
            Assert.Equal(halfTransparent, HsbColorHelpers.FromInvariantString("hsb#[128]120;50;100"));
        }

        [Fact]
        public void ParsingWrapsHueAndRejectsComponentsOutOfRange()
        {
            Assert.Equal(90, HsbColor.TryParse("hsb#450;100;100", true, CultureInfo.InvariantCulture).Value.H, 1);
            Assert.Null(HsbColor.TryParse("hsb#0;101;100", true, CultureInfo.InvariantCulture));
            Assert.Null(HsbColor.TryParse("hsb#0;0.5;2", false, CultureInfo.InvariantCulture));
            Assert.Null(HsbColor.TryParse("hsb#", true, CultureInfo.InvariantCulture));
        }
    }
}
