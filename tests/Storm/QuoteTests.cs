using Xunit;

namespace Storm.Tests.Storm
{
    public class QuoteTests
    {
        [Fact]
        public void ATopicSubscribedByAnAliasLeavesByThatAlias()
        {
            var quote = new Quote("CL.G27");
            var id = RequestID.Make(1);

            Assert.True(quote.AddSubscription(id, "Imp Vol"));
            Assert.NotEqual(ReturnCode.Error, quote.GetFieldValue("Imp Vol").RetCode);

            quote.RemoveSubscription(id, "Imp Vol");
            Assert.False(quote.HasSubscribers);
        }
    }
}
