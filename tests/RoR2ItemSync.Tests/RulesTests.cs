/*
 * Unit-tests the rule classes behind request handling: RequestBudget's token bucket, per-type
 * intervals, in-flight cap, error throttling and Close; OrderedSender's one-at-a-time queue with
 * limits and receipts; and BoundedQueue's capacity. Times go in as seconds, so the tests drive the
 * clock directly. OrderedSender is fed a fake transport that records each message and holds its
 * completion callback, letting a test decide when and whether each send succeeds.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace RoR2ItemSync.Tests
{
    public class RequestBudgetTests
    {
        [Fact]
        public void TokenBucketHolds64AndRefills32ASecond()
        {
            var budget = new RequestBudget();
            // Consume takes the current time in seconds; 64 tokens at time 0 empty the bucket.
            for (var i = 0; i < 64; i++) Assert.True(budget.Consume(0));
            Assert.False(budget.Consume(0));
            // Half a second later 32 × 0.5 = 16 tokens have refilled, and no more.
            for (var i = 0; i < 16; i++) Assert.True(budget.Consume(0.5));
            Assert.False(budget.Consume(0.5));
        }

        [Fact]
        public void SameTypeInsideItsIntervalIsRefusedWithTheTimeLeft()
        {
            var budget = new RequestBudget();
            Assert.True(budget.Allow("request_challenges", 5, 10.0, out _));
            // Retry is in milliseconds: the window opened at 10.0 and lasts 5, so (15.0 − 12.3) ×
            // 1000 = 2700.
            Assert.False(budget.Allow("request_challenges", 5, 12.3, out var retry));
            Assert.Equal(2700, retry);
            // Intervals are kept per request type.
            Assert.True(budget.Allow("request_loadout", 0.5, 12.3, out _));
            // A refused request does not push the window out.
            Assert.True(budget.Allow("request_challenges", 5, 15.0, out _));
        }

        [Fact]
        public void AtMost16RequestsInFlight()
        {
            var budget = new RequestBudget();
            for (var i = 0; i < 16; i++) Assert.True(budget.Reserve());
            Assert.False(budget.Reserve());
            // Release frees one slot, so the next Reserve succeeds again.
            budget.Release();
            Assert.True(budget.Reserve());
        }

        [Fact]
        public void EachErrorCodeAtMostOnceHalfASecond()
        {
            var budget = new RequestBudget();
            Assert.True(budget.ReportError("bad_json", 1.0));
            // 0.4 s after the last report is too soon; 1.5 is exactly 0.5 s on and is allowed, and
            // other codes keep their own timers.
            Assert.False(budget.ReportError("bad_json", 1.4));
            Assert.True(budget.ReportError("unknown_request", 1.4));
            Assert.True(budget.ReportError("bad_json", 1.5));
        }

        [Fact]
        public void EverythingIsRefusedAfterClose()
        {
            var budget = new RequestBudget();
            budget.Close();
            Assert.False(budget.Consume(10));
            Assert.False(budget.Allow("request_world_state", 1, 10, out _));
            Assert.False(budget.Reserve());
            Assert.False(budget.ReportError("bad_json", 10));
        }
    }

    public class OrderedSenderTests
    {
        /// <summary>
        /// Messages handed to the fake transport, in order.
        /// </summary>
        private readonly List<string> _sent = new List<string>();
        /// <summary>
        /// Completion callbacks held back so each test decides when a send finishes and whether it
        /// succeeded.
        /// </summary>
        private readonly Queue<Action<bool>> _pending = new Queue<Action<bool>>();
        /// <summary>
        /// Times the failure callback ran; the tests expect at most one per sender.
        /// </summary>
        private int _failures;

        private OrderedSender Sender(long maxBytes = 1 << 20, int maxMessages = 16) =>
            new OrderedSender((json, done) => { _sent.Add(json); _pending.Enqueue(done); }, () => _failures++, maxBytes, maxMessages);

        [Fact]
        public void SendsOneAtATimeInOrderHelloAndReplayFirst()
        {
            var sender = Sender();
            // Nothing is accepted before Start, which sends hello and then the replay ahead of any
            // later message.
            Assert.False(sender.Enqueue("early"));
            sender.Start("hello", "replay");
            Assert.True(sender.Enqueue("a"));
            // Only one send is outstanding: until hello completes, nothing else reaches the
            // transport.
            Assert.Equal(new[] { "hello" }, _sent);
            while (_pending.Count > 0) _pending.Dequeue()(true);
            Assert.Equal(new[] { "hello", "replay", "a" }, _sent);
        }

        [Fact]
        public void BreakingTheMessageOrByteLimitFailsOnceAndDropsReceipts()
        {
            // With hello in flight and a queued, b goes past the two-message limit, failing the
            // sender once and answering a's receipt with false.
            var sender = Sender(maxMessages: 2);
            sender.Start("hello", null);
            var receipts = new List<bool>();
            Assert.True(sender.Enqueue("a", receipts.Add));
            Assert.False(sender.Enqueue("b"));
            Assert.Equal(1, _failures);
            Assert.Equal(new[] { false }, receipts);
            // After a failure, further messages are refused without another failure report.
            Assert.False(sender.Enqueue("c"));
            Assert.Equal(1, _failures);

            var small = Sender(maxBytes: 20);
            // hello plus the 24-character replay is 29 bytes, over 20, so Start fails and this
            // sender sends nothing; _sent still holds only the first sender's hello.
            small.Start("hello", "more than ten characters");
            Assert.Equal(2, _failures);
            Assert.Equal(new[] { "hello" }, _sent);
        }

        [Fact]
        public void AFailedSendIsReportedOnce()
        {
            var sender = Sender();
            sender.Start("hello", null);
            sender.Enqueue("a");
            // Completing the pending send as failed reports one failure; afterwards Enqueue is
            // refused, Close returns false and no second failure is reported.
            _pending.Dequeue()(false);
            Assert.Equal(1, _failures);
            Assert.False(sender.Enqueue("b"));
            Assert.False(sender.Close());
            Assert.Equal(1, _failures);
        }

        [Fact]
        public void ReceiptsAreTrueWhenSentAndFalseOnClose()
        {
            var sender = Sender();
            var receipts = new List<(string, bool)>();
            sender.Start("hello", null);
            sender.Enqueue("a", ok => receipts.Add(("a", ok)));
            sender.Enqueue("b", ok => receipts.Add(("b", ok)));
            // These complete hello and then a; b is sent but still pending when Close runs, so its
            // receipt is false while Close itself returns true.
            _pending.Dequeue()(true);
            _pending.Dequeue()(true);
            Assert.True(sender.Close());
            Assert.Equal(new[] { ("a", true), ("b", false) }, receipts);
            Assert.Equal(0, _failures);
        }
    }

    public class BoundedQueueTests
    {
        [Fact]
        public void RefusesWhenFullAndKeepsOrder()
        {
            var queue = new BoundedQueue<int>(2);
            Assert.True(queue.TryEnqueue(1));
            Assert.True(queue.TryEnqueue(2));
            Assert.False(queue.TryEnqueue(3));
            Assert.True(queue.TryDequeue(out var first));
            Assert.Equal(1, first);
            Assert.True(queue.TryEnqueue(3));
            Assert.Equal(2, queue.Count);
        }
    }
}
