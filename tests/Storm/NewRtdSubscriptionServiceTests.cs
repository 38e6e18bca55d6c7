using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ellevo.Data;
using QuadeRex;
using Storm.NewRtd;
using Xunit;

namespace Storm.Tests.Storm
{
    public class NewRtdSubscriptionServiceTests
    {
        private static readonly DateTime Day = new DateTime(2026, 12, 1);

        [Fact]
        public async Task TopicsOfOneSeriesShareItGetTheirBarsAndFreeItWhenGone()
        {
            var (service, storage, cleanup, updates) = Make(new Resolver());

            service.Subscribe(1, "CL", 5, "close", Day.AddHours(1), MissingBarOptions.LeaveBlank, false);
            service.Subscribe(2, "CL", 5, "close", Day.AddHours(2), MissingBarOptions.LeaveBlank, false);

            Assert.Equal("Close@01:00", (await updates.Next()).Value.Value);
            Assert.Equal("Close@02:00", (await updates.Next()).Value.Value);
            var series = Assert.Single(storage.Made);
            Assert.Equal("CL/5", series.Key);
            Assert.Equal(new[] { 1, 2 }, series.Subs.Select(s => s.TopicId));

            cleanup.Unregister(1);
            cleanup.Unregister(2);
            // the cleanup runs every 50 ms on its own context; a loaded machine may take longer
            for (var until = DateTime.UtcNow.AddSeconds(10); (series.Subs.Count > 0 || storage.Removed.Count == 0) && DateTime.UtcNow < until;)
                await Task.Delay(50);
            Assert.Empty(series.Subs);
            Assert.Equal(new[] { "CL/5" }, storage.Removed);
        }

        [Fact]
        public async Task AFieldTheServerCannotResolveGivesTheTopicItsError()
        {
            var (service, storage, _, updates) = Make(new Resolver { Fails = true });

            service.Subscribe(7, "CL", 5, "close", Day, MissingBarOptions.LeaveBlank, false);

            var (id, value) = await updates.Next();
            Assert.Equal(7, id.ID);
            Assert.Equal(new UpdateValue("no fields for CL", ReturnCode.Error), value);
            Assert.Empty(storage.Made);
        }

        private static (SubscriptionService<string, DateTime, IntradaySubscriber, Series, string, Storage, Helper, Resolver>, Storage, SubscriptionCleanupService, Updates)
            Make(Resolver resolver)
        {
            var context = new ThreadPoolSynchronizationContext();
            var cleanup = new SubscriptionCleanupService(context);
            var updates = new Updates();
            var settings = new IntradaySeriesStorage(context, cleanup, updates.Add, null, TimeSpan.FromMilliseconds(50), 3);
            var storage = new Storage();
            return (new SubscriptionService<string, DateTime, IntradaySubscriber, Series, string, Storage, Helper, Resolver>(settings, storage, resolver, new Helper()),
                storage, cleanup, updates);
        }

        private sealed class Updates
        {
            private readonly Queue<(RequestID, UpdateValue)> _received = new();

            public void Add(RequestID id, UpdateValue value)
            {
                lock (_received)
                    _received.Enqueue((id, value));
            }

            public async Task<(RequestID Id, UpdateValue Value)> Next()
            {
                for (var i = 0; i < 100; i++)
                {
                    lock (_received)
                        if (_received.Count > 0)
                            return _received.Dequeue();
                    await Task.Delay(50);
                }
                throw new TimeoutException();
            }
        }

        private sealed class Resolver : IFieldResolver<string>
        {
            public bool Fails;

            public ValueTask<string> ResolveFieldAsync(string symbol, string fieldName)
                => Fails ? throw new SynchronizationStatusErrorException($"no fields for {symbol}") : new ValueTask<string>("Close");
        }

        private sealed class Helper : ISubHelper<IntradaySubscriber, DateTime>
        {
            public Func<int, object, (RequestID, UpdateValue)> ValueTransformer { get; } = (id, value) => (RequestID.Make(id), new UpdateValue(value));
            public Func<int, Exception, (RequestID, UpdateValue)> ErrorTransformer { get; } = (id, error) => (RequestID.Make(id), UpdateValue.MakeError(error.Message));
            public IntradaySubscriber MakeSub(int topicId, DateTime args) => new IntradaySubscriber(args, topicId);
            public RefDateTime GetReferenceDate(DateTime args) => RefDateTime.Now;
            public int GetId(IntradaySubscriber sub) => sub.TopicId;
            public (IntradaySubscriber from, IntradaySubscriber to) MakeBoundarySubs(int offsetFrom, int offsetTo, DateTime dateFrom, DateTime dateTo)
                => (new IntradaySubscriber(dateFrom, int.MinValue), new IntradaySubscriber(dateTo, int.MaxValue));
        }

        private sealed class Storage : IIntradayStorage<string, string, Series>
        {
            public readonly List<Series> Made = new();
            public readonly List<string> Removed = new();

            public IEnumerable<Series> AllSeries => Made;
            public string MakeSeriesKey(string symbol, int compression, MissingBarOptions missingBarOptions) => $"{symbol}/{compression}";
            public Series GetOrAdd(string key)
            {
                var series = Made.FirstOrDefault(s => s.Key == key) ?? new Series(key);
                if (!Made.Contains(series))
                    Made.Add(series);
                return series;
            }
            public bool Remove(string key)
            {
                Removed.Add(key);
                return true;
            }
        }

        /// <summary>A series whose bar at a time is "field@time".</summary>
        private sealed class Series : IIntradaySubscriberHost<IntradaySubscriber>
        {
            public readonly string Key;
            public readonly SortedSet<IntradaySubscriber> Subs = new();

            public Series(string key) => Key = key;

            public bool HasUsers => Subs.Count > 0;

            public RefDateTime Subscribe(RefDateTime refDate, IReadOnlyList<(string FieldName, SortedSet<IntradaySubscriber> Subscribers)> subscribers, bool isStatic)
            {
                foreach (var (_, subs) in subscribers)
                    Subs.UnionWith(subs);
                return refDate;
            }

            public bool Unsubscribe(in IntradaySubscriber sub, RefDateTime refDate, string field) => Subs.Remove(sub);

            public async IAsyncEnumerable<T> TransformStaticSubscribersAsync<T>(Func<int, object, T> transformer, Func<int, Exception, T> errorTransformer)
            {
                await Task.Yield();
                yield break;
            }

            public async IAsyncEnumerable<T> TransformSubscribersAsync<T>(RefDateTime refDate, string field, IntradaySubscriber from, IntradaySubscriber to,
                Func<int, object, T> transformer, Func<int, Exception, T> errorTransformer, bool isStatic)
            {
                await Task.Yield();
                foreach (var sub in Subs.GetViewBetween(from, to))
                    yield return transformer(sub.TopicId, $"{field}@{sub.Date:HH:mm}");
            }
        }
    }
}
