using Ellevo.Presentation;
using Xunit;

namespace Storm.Tests.EllevoPresentation
{
    public class ColorConverterHelpersTests
    {
        [Fact]
        public void AlphaIsReadAsByteValueOrAsFraction()
        {
            Assert.Equal((byte)128, ColorConverterHelpers.TryGetAlpha(0.5));
            Assert.Equal((byte)200, ColorConverterHelpers.TryGetAlpha(200.0));
            Assert.Equal((byte)255, ColorConverterHelpers.TryGetAlpha(300));
            Assert.Equal((byte)0, ColorConverterHelpers.TryGetAlpha(-5));
            Assert.Equal((byte)64, ColorConverterHelpers.TryGetAlpha("0.25"));
            Assert.Equal((byte)128, ColorConverterHelpers.TryGetAlpha(" 128"));
            Assert.Null(ColorConverterHelpers.TryGetAlpha(double.NaN));
            Assert.Null(ColorConverterHelpers.TryGetAlpha("half"));
        }
    }
}
