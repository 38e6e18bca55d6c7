using System;
using System.Linq;
using System.Text;
using Ellevo.Connectivity.IpcClient;
using QuadeRex.Authentication;
using Xunit;

namespace Storm.Tests.IpcClient
{
    public class QueryTextTests
    {
        [Fact]
        public void LinqPredicateBecomesConditionString()
        {
            var condition = QueryUtilities.ExpressionToConditionString<KnownFields>(row =>
                row.PriceSymbol == "O'Neil" && (row.Close > 1.5 || row.TradeDateTimeUtc >= new DateTime(2024, 1, 2, 3, 4, 5)), 3);

            Assert.Equal("gv.pricesymbol='O''Neil',(gv.close>1.5||gv.tradedatetimegmt>='2024/01/02 03:04:05'),gv.queryversion=3", condition);
        }

        [Fact]
        public void EmptyStringIsQuotedAndNullValueMeansNotSet()
        {
            Assert.Equal("gv.pricesymbol=''", QueryUtilities.ExpressionToConditionString<KnownFields>(row => row.PriceSymbol == ""));

            string symbol = null;
            Assert.Equal("gv.pricesymbol~", QueryUtilities.ExpressionToConditionString<KnownFields>(row => row.PriceSymbol == symbol));
        }

        [Fact]
        public void StringConditionAfterVersionedPredicateCarriesTheVersionOnce()
        {
            var query = new AsyncQueryWithPredicateCondition<KnownFields>(null, "Quote", "GET_DAILY", row => row.PriceSymbol == "CL", queryVersion: 3);
            Assert.Equal("gv.pricesymbol='CL',gv.close>1,gv.queryversion=3", query.Where("gv.close>1").GetConditionString());

            var live = new LiveCollectionQueryWithPredicateCondition<KnownFields>(null, "Quote", "ADVISE_QUOTE", "UNADVISE_QUOTE", row => row.PriceSymbol == "CL", queryVersion: 3);
            Assert.Equal("gv.pricesymbol='CL',gv.close>1,gv.queryversion=3", live.Where("gv.close>1").GetConditionString());
        }

        [Fact]
        public void LoginConditionsCarryCredentialsOrToken()
        {
            using var credentials = SecureCredentials.TryMake("bob", "x");
            Assert.Equal("gv.password='78',gv.login='626f62',gv.useragent='ua',gv.agentparams='p',gv.environment='prod'",
                LoginRequestConditionBuilder.Build(credentials, "ua", "p", null, "prod", null, false, null));

            using var token = new BearerToken("t0k");
            Assert.Equal("gv.token='t0k',gv.useragent='ua',gv.agentparams='p',gv.impersonatedlogin='eve'",
                LoginRequestConditionBuilder.Build(token, "ua", "p", null, null, null, false, "eve"));
        }

        [Fact]
        public void RequestFrameReadsBackThroughTheFraming()
        {
            var frame = ServerMessageCodec.WriteRequest(7, "Quote", "ADVISE_QUOTE", "close", "gv.pricesymbol='CL'",
                QueryUtilities.ToGv5Block(new FieldValue[,] { { "CL", 1.25 } }));
            var stream = new System.IO.MemoryStream(frame.Array, frame.Offset, frame.Count);

            var reader = BigEndianReader.BeginRead(stream, new byte[64], out var size);
            Assert.Equal(frame.Count, size);
            Assert.Equal(7, reader.ReadInt32());
            Assert.Equal("Quote", reader.ReadString(reader.ReadByte(), Encoding.UTF8));
            Assert.Equal("ADVISE_QUOTE", reader.ReadString(reader.ReadByte(), Encoding.UTF8));
            Assert.Equal("close", reader.ReadString(reader.ReadUInt16(), Encoding.UTF8));
            Assert.Equal("gv.pricesymbol='CL'", reader.ReadString(reader.ReadUInt16(), Encoding.UTF8));
            var block = Gv5Serializer.ReadTable(ref reader, withColumnNames: false);
            Assert.Equal(0, reader.BytesRemaining);
            Assert.Equal(new[] { new FieldValue("CL"), new FieldValue(1.25) }, block.Data);
        }

        [Fact]
        public void UnreadBytesAreSkippedOnAStreamThatDeliversInPieces()
        {
            var first = ServerMessageCodec.WriteRequest(7, "Quote", "ADVISE_QUOTE", "close", "gv.pricesymbol='CL'", default);
            var second = ServerMessageCodec.WriteRequest(8, "Quote", "ADVISE_QUOTE", "close", "", default);
            var stream = new PiecemealStream(first.Concat(second).ToArray());

            var reader = BigEndianReader.BeginRead(stream, new byte[64], out _);
            Assert.Equal(7, reader.ReadInt32());
            reader.ReadRemainingBytes();

            var next = BigEndianReader.BeginRead(stream, new byte[64], out _);
            Assert.Equal(8, next.ReadInt32());
        }

        [Fact]
        public void SelectorWithConversionsInvocationAndArrayEqualsItsOwnCopy()
        {
            static System.Linq.Expressions.Expression<Func<int, object[]>> Make() =>
                x => new object[] { -x, (long)x, ((Func<int, int>)(y => y * 2))(x), new[] { 1 }.AsQueryable().Count(v => v > x) };

            Assert.True(ExpressionComparer.Instance.Equals(Make(), Make()));
        }

        private sealed class PiecemealStream : System.IO.MemoryStream
        {
            public PiecemealStream(byte[] bytes) : base(bytes) { }

            public override int Read(byte[] buffer, int offset, int count) => base.Read(buffer, offset, Math.Min(count, 3));
        }
    }
}
