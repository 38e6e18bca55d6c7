using QuadeRex;
using Xunit;

namespace Storm.Tests.QuadeRex
{
    public class FixedPointTests
    {
        [Fact]
        public void EqualValuesHashAlikeAndNegativeFractionsKeepTheirSign()
        {
            var half = FixedPoint.Fractional(3, 2);
            var sameHalf = FixedPoint.Fractional(6, 4);

            Assert.Equal(half, sameHalf);
            Assert.Equal(half.GetHashCode(), sameHalf.GetHashCode());
            Assert.Equal(half.GetHashCode(), FixedPoint.Decimal(3, 0.5).GetHashCode());
            Assert.Equal("-1'1", FixedPoint.Fractional(-33, 32).ToString());
            Assert.Equal("1'1", FixedPoint.Fractional(33, 32).ToString());
        }

        [Fact]
        public void GcdWithAZeroIsTheOtherNumber()
        {
            Assert.Equal(6, MathUtilities.GetGCD(0, -6));
            Assert.Equal(4, MathUtilities.GetGCD(4, 0));
        }

        [Fact]
        public void HalvingANegativeWholeRangeKeepsItsBounds()
        {
            Assert.Equal(ValueRanges.From(-3, -2), ValueRanges.From(-3, -2).Multiply(0.5));
        }
    }
}
