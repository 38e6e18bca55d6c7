using System.Collections.Generic;
using System.Linq;
using Storm.NewRtd;
using Xunit;

namespace Storm.Tests.Storm
{
    public class SortedSubscribersTests
    {
        [Fact]
        public void AnUnsortedRangeIsAddedInOrder()
        {
            var subs = new SortedSubscribers<int>();

            Assert.Equal(3, subs.AddRange(new List<int> { 5, 1, 3 }));
            Assert.Equal(new[] { 1, 3, 5 }, subs.ToArray());
        }

        [Fact]
        public void AnElementAlreadyPresentIsNotAddedTwice()
        {
            var subs = new SortedSubscribers<int>();
            subs.AddRange(new SortedSet<int> { 1, 3 });

            Assert.Equal(1, subs.AddRange(new SortedSet<int> { 3, 4 }));
            Assert.Equal(3, subs.Count);
            Assert.Equal(new[] { 1, 3, 4 }, subs.ToArray());
        }
    }
}
