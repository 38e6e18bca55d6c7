using System.Linq;
using QuadeRex;
using Storm.DataSource.Series;
using Xunit;

namespace Storm.Tests.Storm
{
    public class SeriesSubscribersTests
    {
        [Fact]
        public void SubscribersBetweenTwoDatesLeaveOutTheFirstLaterOne()
        {
            using var subscribers = new SeriesSubscribers();
            subscribers.AddSubscribers(new[] { new DailySubscriber(new Date(2026, 12, 1), 1), new DailySubscriber(new Date(2026, 12, 10), 2) });

            var between = subscribers.GetSubscribersBetween(new Date(2026, 11, 1), new Date(2026, 12, 5));

            Assert.Equal(new[] { 1 }, between.Select(s => s.SubscriberId).ToArray());
        }

        [Fact]
        public void AnAddedSubscriberOfAnExistingDateCanBeRemovedAgain()
        {
            using var subscribers = new SeriesSubscribers();
            subscribers.AddSubscribers(new[] { new DailySubscriber(new Date(2026, 12, 1), 5), new DailySubscriber(new Date(2026, 12, 2), 1) });
            subscribers.AddSubscribers(new[] { new DailySubscriber(new Date(2026, 12, 1), 7) });

            Assert.Equal(2, subscribers.RemoveSubscriber(new DailySubscriber(new Date(2026, 12, 1), 7)));
            Assert.Equal(1, subscribers.RemoveSubscriber(new DailySubscriber(new Date(2026, 12, 2), 1)));
        }
    }
}
