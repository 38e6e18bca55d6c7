using System.Collections.Immutable;
using System.Linq;
using QuadeRex.Parsing;
using Xunit;

namespace Storm.Tests.QuadeRex
{
    public class MarketScriptParserTests
    {
        [Fact]
        public void ParsesOperatorsByPrecedence()
        {
            var result = MarketScriptParser.Parse("close + 2 * avg(high, 10)");

            Assert.True(result.Success);
            var expected = new BinaryOp(BinaryOperatorType.Add,
                new Identifier("close"),
                new BinaryOp(BinaryOperatorType.Multiply,
                    new IntConstant(2),
                    new FunctionCall(new Identifier("avg"), new IExpr[] { new Identifier("high"), new IntConstant(10) }.ToImmutableArray())));
            var statement = Assert.IsType<Statement>(result.Value);
            Assert.True(expected.Equals(statement.Expression));
            Assert.Equal(1, statement.StartPos.Col);
            Assert.Equal(26, statement.EndPos.Col);
        }

        [Fact]
        public void ParsesOperatorsOfOnePrecedenceLeftToRight()
        {
            var tenLessTwo = new BinaryOp(BinaryOperatorType.Substract, new IntConstant(10), new IntConstant(2));
            Assert.True(new BinaryOp(BinaryOperatorType.Add, tenLessTwo, new IntConstant(3)).Equals(MarketScriptParser.ParseOrThrow("10-2+3")));
            var eightByFour = new BinaryOp(BinaryOperatorType.Divide, new IntConstant(8), new IntConstant(4));
            Assert.True(new BinaryOp(BinaryOperatorType.Multiply, eightByFour, new IntConstant(2)).Equals(MarketScriptParser.ParseOrThrow("8/4*2")));
            Assert.True(new BinaryOp(BinaryOperatorType.LessThanEqual, new Identifier("a"), new Identifier("b")).Equals(MarketScriptParser.ParseOrThrow("a <= b")));
        }

        [Fact]
        public void ReportsASyntaxErrorWithItsPosition()
        {
            var result = MarketScriptParser.Parse("avg(high, 10");

            Assert.False(result.Success);
            Assert.Equal(1, result.Error.ErrorPos.Line);
            Assert.Equal(13, result.Error.ErrorPos.Col);
        }

        [Theory]
        [InlineData("CL.F27 - CL.G27)")]
        [InlineData("2 * CL.F27 ]")]
        [InlineData("CL.F27 - CL.G27 x")]
        public void ReportsAStrayLastCharacterAsASyntaxError(string formula)
        {
            var result = MarketScriptParser.Parse(formula);

            Assert.False(result.Success);
            Assert.Equal("Syntax Error", result.Error.Message);
        }

        [Fact]
        public void ValidFromDateThatCannotBeReadIsASyntaxError()
        {
            var statement = Assert.IsType<Statement>(MarketScriptParser.Parse("close; [validfrom:\"2024-01-31\"]").Value);

            Assert.Equal(new System.DateTime(2024, 1, 31), Assert.IsType<ValidFromUntilAttribute>(Assert.Single(statement.Attributes)).Value);
            Assert.False(MarketScriptParser.Parse("close; [validfrom:\"31st of Jan\"]").Success);
        }

        [Fact]
        public void ParsesAStatementInCSVUpToACommaButNotAStrayCharacter()
        {
            Assert.True(MarketScriptParser.ParseStatementInCSV("CL.F27 - CL.G27, CL.H27").Success);
            Assert.False(MarketScriptParser.ParseStatementInCSV("CL.F27 - CL.G27)").Success);
        }
    }
}
