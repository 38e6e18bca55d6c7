using System;
using System.Linq;
using Ellevo.Data.Curve;
using Xunit;

namespace Storm.Tests.EllevoData
{
    public class CurveFormulaParserTests
    {
        [Fact]
        public void CurveFormulaGivesItsTermsInterpolationAndTolerance()
        {
            var formula = CurveFormulaParser.Parse(
                "let c(current_date) = curve(CLF27, override_price(CLG27; 71.5), (CLH27; onpeak); linear; current_date; 0.25)");

            var terms = formula.Match(t => t, derived => null);
            Assert.NotNull(terms);
            Assert.Equal(CurveInterpolation.Linear, terms.Interpolation);
            Assert.Equal(0.25, terms.ErrorTolerance);
            Assert.Equal(new[] { "CLF27", "CLG27", "CLH27" },
                terms.Terms.Select(t => t.Match((name, _, _) => name, (name, _, _, _, _) => name, (name, _) => name)));
            Assert.Equal(71.5, terms.Terms.ElementAt(1).Match((_, _, price) => price, (_, _, _, _, price) => price, (_, _) => null));
            Assert.Equal(CurveIsoPeriod.OnPeak,
                terms.Terms.ElementAt(2).Match((_, _, _) => CurveIsoPeriod.Automatic, (_, _, iso, _, _) => iso, (_, _) => CurveIsoPeriod.Automatic));
        }

        [Fact]
        public void DerivedCurveFormulaGivesItsBodyWithEachUdfCallByName()
        {
            var formula = CurveFormulaParser.Parse("let c(current_date) = (\n    @Spread(current_date) * 2 + @Base(d)\n)".Replace("\n", Environment.NewLine));

            Assert.Equal("    @Spread * 2 + @Base(d)", formula.Match(terms => null, derived => derived));
        }

        [Theory]
        [InlineData("let c(current_date) = (@Spread(current_date) * 2)")]
        [InlineData("let c(current_date) = curve(CLF27; linear; current_date)")]
        [InlineData("let c(current_date) = curve(CLF27; sideways; current_date; 0.25)")]
        [InlineData("curve(CLF27; linear; current_date; 0.25)")]
        public void MalformedCurveFormulaIsRejected(string text)
        {
            Assert.False(CurveFormulaParser.TryParse(text, out var formula));
            Assert.Null(formula);
            Assert.ThrowsAny<Exception>(() => CurveFormulaParser.Parse(text));
        }
    }
}
