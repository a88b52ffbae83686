/*
 * Exercises KitchenOrderProcessingQueue directly, with a delegate that records every batch it is
 * given. Events are queued before Start so that they are seen together. PluginFixture.WaitUntil
 * polls until the expected number of batches has arrived, and only then are the batches inspected.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using Brarovo.Front.Api.WebKDS.Services;
using Xunit;

namespace Brarovo.Front.Api.WebKDS.Tests.Services
{
    public class ProcessingQueueTests
    {
        public ProcessingQueueTests()
        {
            // xUnit builds the class anew for each fact, so every test gets a fresh TestHost
            // context.
            TestHost.NewContext();
        }

        [Fact]
        public void EventsQueuedTogetherBecomeOneBatchThatAFullRefreshSupersedes()
        {
            var batches = new ConcurrentQueue<ProcessingBatch>();
            using (var queue = new KitchenOrderProcessingQueue(batches.Enqueue))
            {
                Guid a = Guid.NewGuid(), b = Guid.NewGuid(), c = Guid.NewGuid();
                // Five events: two changes of a, one change of b and two identical screen updates.
                // They must merge into one batch that keeps both updates, counts 5 and takes its
                // Source from the first event.
                queue.EnqueueOrderChanged(a, "first");
                queue.EnqueueOrderChanged(a, "again");
                queue.EnqueueOrderChanged(b, "other");
                queue.EnqueueScreenOrderUpdate(a, "HOT", "bump");
                queue.EnqueueScreenOrderUpdate(a, "HOT", "bump");
                queue.Start();
                PluginFixture.WaitUntil(() => batches.Count == 1, "first batch");

                // Changes queued around two full refreshes: the second batch is a full refresh
                // with no changed ids, and "culture" is recorded as collapsed into it.
                queue.EnqueueOrderChanged(a, "before");
                queue.EnqueueFullRefresh("settings");
                queue.EnqueueFullRefresh("culture");
                queue.EnqueueOrderChanged(c, "after");
                PluginFixture.WaitUntil(() => batches.Count == 2, "second batch");
                // A full refresh queued after the previous one has run is not merged into it, so
                // it yields a third batch.
                queue.EnqueueFullRefresh("later");
                PluginFixture.WaitUntil(() => batches.Count == 3, "a new full refresh after the last one ran");

                var batch = batches.ToArray();
                // OrderBy(id => id == b) puts a before b whatever order the batch uses, since
                // false sorts before true.
                Assert.Equal(new[] { a, b }, batch[0].ChangedOrderIds.OrderBy(id => id == b));
                Assert.Equal(2, batch[0].ScreenOrderUpdates.Count);
                Assert.Equal(5, batch[0].CoalescedCount);
                Assert.Equal("first", batch[0].Source);
                Assert.False(batch[0].RequiresFullRefresh);

                Assert.True(batch[1].RequiresFullRefresh);
                Assert.Empty(batch[1].ChangedOrderIds);
                Assert.Equal(new[] { "culture" }, batch[1].CollapsedFullRefreshSources);
                Assert.Equal(3, batch[1].CoalescedCount);
                Assert.True(batch[2].RequiresFullRefresh);
                Assert.Equal(3, queue.ProcessedBatchCount);
            }
        }

        [Fact]
        public void ABatchHoldsAtMost500EventsAndAFailingProcessorDoesNotStopTheLoop()
        {
            var sizes = new ConcurrentQueue<int>();
            // The processor throws on every batch; both batches must still arrive, so one failure
            // cannot stop the loop.
            var queue = new KitchenOrderProcessingQueue(batch =>
            {
                sizes.Enqueue(batch.CoalescedCount);
                throw new InvalidOperationException("processor failed");
            });
            for (var i = 0; i < 600; i++)
                queue.EnqueueOrderChanged(Guid.NewGuid(), "load");
            queue.Start();
            PluginFixture.WaitUntil(() => sizes.Count == 2, "two batches");

            // 600 events split into batches of 500 and 100, so a batch never holds more than 500.
            Assert.Equal(new[] { 500, 100 }, sizes);
            Assert.Equal(600, queue.ProcessedEventCount);

            // After Dispose, new events are not processed: the pause gives a running loop time to
            // act, and the count must stay at 2.
            queue.Dispose();
            queue.EnqueueFullRefresh("after dispose");
            System.Threading.Thread.Sleep(100);
            Assert.Equal(2, sizes.Count);
        }
    }
}
