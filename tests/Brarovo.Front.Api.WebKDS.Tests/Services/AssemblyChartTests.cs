/*
 * Unit tests for AssemblyChartService, AssemblyChartCache and AssemblyChartSingleFlight. The
 * clock, the chart source and the recipes flag are lambdas over local variables, so a test can
 * move time forward or back, make the source fail and count source calls without any real host.
 * Screen notifications go to a stub that does nothing.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Host;
using Brarovo.Front.Api.WebKDS.Models;
using Brarovo.Front.Api.WebKDS.Services;
using Xunit;

namespace Brarovo.Front.Api.WebKDS.Tests.Services
{
    public class AssemblyChartTests
    {
        public AssemblyChartTests()
        {
            // xUnit makes a new instance for every test, so each test gets its own TestHost
            // context.
            TestHost.NewContext();
        }

        /// <summary>
        /// A screen service with an empty order cache and no-op notifications, for services that
        /// need one but are not under test here.
        /// </summary>
        private sealed class NoScreens : IScreenUpdateService
        {
            public ConcurrentDictionary<string, WebKDSScreen> CachedOrders { get; } = new ConcurrentDictionary<string, WebKDSScreen>();
            public void UpdateScreen(string eventName, Guid kitchenOrderId, string screenCode = null) { }
            public void ForceNotifyScreen(string eventName, string screenCode) { }
        }

        private static HostProduct Product(string name) => new HostProduct { Id = Guid.NewGuid(), Name = name };

        /// <summary>
        /// Each chart is valid from one day ago, and each ingredient's sort order is its position
        /// in the argument list.
        /// </summary>
        private static HostAssemblyChart Chart(HostProduct product, params HostProduct[] ingredients) => new HostAssemblyChart
        {
            Product = product, DateFrom = DateTime.Now.AddDays(-1),
            Items = ingredients.Select((p, i) => new HostAssemblyChartItem { Product = p, SortOrder = i }).ToList()
        };

        [Fact]
        public async Task ChartsAreCachedServedStaleOnFailureAndOnlyWithRecipes()
        {
            var now = DateTime.UtcNow;
            HostProduct soup = Product("Soup"), stock = Product("Stock"), salt = Product("Salt");
            // Stock's chart contains soup again, so soup → stock → soup is a cycle. Salt has no
            // entry, so looking it up throws KeyNotFoundException inside the source lambda after
            // the call is counted.
            var charts = new Dictionary<Guid, IReadOnlyList<IAssemblyChart>>
            {
                [soup.Id] = new[] { Chart(soup, stock, salt) },
                [stock.Id] = new[] { Chart(stock, soup) }
            };
            var calls = 0;
            Exception failure = null;
            var recipes = true;
            // The test controls each argument: a source that counts calls and throws any set
            // failure, a lambda returning null, the recipes flag, a 30-minute lifetime and the
            // mutable clock.
            var service = new AssemblyChartService(new NoScreens(), p =>
            {
                calls++;
                if (failure != null) throw failure;
                return charts[p.Id];
            }, c => null, () => recipes, TimeSpan.FromMinutes(30), () => now);

            var context = new AssemblyChartRefreshContext();
            var dto = await service.GetOrBuildChartDtoAsync(soup, context);
            var first = await service.GetAssemblyChartsAsync(soup);
            // The second lookup adds no source call and returns the exact list the source gave, so
            // the build already cached soup. The soup under stock is not expanded again, salt gets
            // no sub-chart, and the context is flagged partial.
            Assert.Equal(3, calls);
            Assert.Same(charts[soup.Id], first);
            Assert.Null(dto.Items[0].SubChart.Items[0].SubChart);
            Assert.Null(dto.Items[1].SubChart);
            Assert.True(context.IsPartial);

            // Thirty-one minutes later the entry is past its 30-minute lifetime and the source
            // fails. The stale list is still returned and the context records the error code,
            // while a product never loaded has nothing to fall back on and throws.
            now = now.AddMinutes(31);
            failure = new InvalidOperationException("source down");
            context = new AssemblyChartRefreshContext();
            Assert.Same(first, await service.GetAssemblyChartsAsync(soup, context));
            Assert.Equal(AssemblyChartUnavailableException.ErrorCode, context.RefreshError);
            await Assert.ThrowsAsync<AssemblyChartUnavailableException>(() => service.GetAssemblyChartsAsync(Product("Never loaded")));

            failure = null;
            now = now.AddMinutes(-31);
            // With the clock back and the source healthy, ResetCache empties the cache, so the
            // next lookup has to call the source exactly once.
            service.ResetCache();
            calls = 0;
            await service.GetAssemblyChartsAsync(soup);
            Assert.Equal(1, calls);

            // With recipes unavailable, the result is empty and flagged in the context without
            // touching the source, so the call count stays at 1.
            recipes = false;
            context = new AssemblyChartRefreshContext();
            Assert.Empty(await service.GetAssemblyChartsAsync(stock, context));
            Assert.False(context.RecipesApiAvailable);
            Assert.Equal(1, calls);
        }

        [Fact]
        public void TheCacheEvictsTheLeastRecentlyUsedAndKeepsExpiredEntriesAsLastKnown()
        {
            var now = DateTime.UtcNow;
            // Capacity 3 and a 10-minute lifetime. Keys a, b and c are added at minutes 0, 1 and
            // 2, and the clock then reads minute 3.
            var cache = new AssemblyChartCache<string>(3, TimeSpan.FromMinutes(10), () => now);
            Guid a = Guid.NewGuid(), b = Guid.NewGuid(), c = Guid.NewGuid(), d = Guid.NewGuid();
            foreach (var key in new[] { a, b, c })
            {
                cache.AddOrUpdate(key, key.ToString());
                now = now.AddMinutes(1);
            }
            // Reading a at minute 3 makes b the least recently used entry, so adding d at minute 4
            // evicts b completely, with no last-known value left.
            cache.TryGet(a);
            now = now.AddMinutes(1);
            cache.AddOrUpdate(d, "d");

            Assert.Null(cache.GetLastKnown(b));
            Assert.Equal(3, cache.Count);

            // The invalidated copy treats every entry as expired but still offers it as last
            // known, and the original cache keeps serving d.
            var invalidated = cache.CreateInvalidatedCopy();
            Assert.Null(invalidated.TryGet(d));
            Assert.Equal("d", invalidated.GetLastKnown(d));
            Assert.Equal("d", cache.TryGet(d));

            // The clock is now minute 14, exactly ten minutes after d was stored. That already
            // counts as expired for TryGet, but GetLastKnown still returns the value until
            // AddOrUpdate stores a fresh one.
            now = now.AddMinutes(10);
            Assert.Null(cache.TryGet(d));
            Assert.Equal("d", cache.GetLastKnown(d));
            cache.AddOrUpdate(d, "d2");
            Assert.Equal("d2", cache.TryGet(d));
        }

        [Fact]
        public async Task ConcurrentLoadsOfAKeyShareOneCallWithinEightSlots()
        {
            // Every load blocks on the gate, so all calls stay in flight until the test releases
            // it.
            var flight = new AssemblyChartSingleFlight<int>(TimeSpan.FromSeconds(10));
            var gate = new ManualResetEventSlim();
            var loads = 0;
            Func<int> load = () => { Interlocked.Increment(ref loads); gate.Wait(); return 7; };
            var key = Guid.NewGuid();

            // The first two callers share key and generation and so share one load. The third uses
            // a new generation and runs its own load, and seven more keys add seven loads: nine
            // loads in all, with only eight allowed to run at once.
            var callers = new List<Task<int>> { flight.RunAsync(key, load), flight.RunAsync(key, load), flight.RunAsync(key, load, generation: Guid.NewGuid()) };
            callers.AddRange(Enumerable.Range(0, 7).Select(_ => flight.RunAsync(Guid.NewGuid(), load)));
            PluginFixture.WaitUntil(() => loads == 8, "eight source calls running");
            Assert.Equal(2, flight.ParticipantCount(key));
            // A joiner with a 50 ms limit times out while the shared load is blocked. With every
            // slot busy, a new key with a zero limit times out at once. Neither adds a load.
            await Assert.ThrowsAsync<TimeoutException>(() => flight.RunAsync(key, load, TimeSpan.FromMilliseconds(50)));
            await Assert.ThrowsAsync<TimeoutException>(() => flight.RunAsync(Guid.NewGuid(), load, TimeSpan.Zero));

            gate.Set();
            // After the release, all ten callers get 7. The ninth load ran once a slot was free,
            // and nothing stays in flight.
            Assert.All(await Task.WhenAll(callers), result => Assert.Equal(7, result));
            Assert.Equal(9, loads);
            Assert.Equal(0, flight.InFlightCount);

            // The failing load sleeps first so the second caller joins it and receives the same
            // exception. The failure is not kept, so the next call runs a fresh load and returns
            // 7.
            var failing = flight.RunAsync(key, () => { Thread.Sleep(50); throw new InvalidOperationException("down"); });
            var joiner = flight.RunAsync(key, load);
            await Assert.ThrowsAsync<InvalidOperationException>(() => joiner);
            await Assert.ThrowsAsync<InvalidOperationException>(() => failing);
            Assert.Equal(7, await flight.RunAsync(key, load));
        }
    }
}
