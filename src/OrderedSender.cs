/*
 * Sends JSON messages one at a time, in enqueue order, through a callback transport, and keeps
 * each at the head of a bounded queue until its completion reports success. Start must run first
 * and queues the hello, plus an optional replay, ahead of any Enqueue. Pump sends and Complete
 * advances. A failed or throwing send, an overflow or a throwing receipt closes the sender, which
 * reports _failed at most once and hands every still-queued receipt false.
 */
namespace RoR2ItemSync
{
    using System;
    using System.Collections.Generic;
    using System.Text;

    internal sealed class OrderedSender
    {
        private readonly Action<string, Action<bool>> _send;
        private readonly Action _failed;
        private readonly long _maxBytes;
        private readonly int _maxMessages;
        private readonly object _gate = new object();
        private readonly Queue<(string Json, long Bytes, Action<bool>? Delivered)> _queue =
            new Queue<(string, long, Action<bool>?)>();
        private long _bytes;
        private bool _started;
        private bool _closed;
        private bool _sending;
        private bool _pumping;

        public OrderedSender(Action<string, Action<bool>> send, Action failed,
            long maxBytes = 64L * 1024 * 1024, int maxMessages = 4096)
        {
            _send = send;
            _failed = failed;
            _maxBytes = maxBytes;
            _maxMessages = maxMessages;
        }

        public void Start(string hello, string? replay)
        {
            bool failed;
            lock (_gate)
            {
                if (_closed || _started) return;
                // && binds tighter than ||, so the replay is only added if the hello fit; _started
                // is set even on failure, so Start cannot run twice.
                failed = !Add(hello) || replay != null && !Add(replay);
                _started = true;
            }
            if (failed) Fail();
            else Pump();
        }

        public bool Enqueue(string json, Action<bool>? delivered = null)
        {
            bool accepted;
            lock (_gate)
            {
                if (_closed || !_started) return false;
                accepted = Add(json, delivered);
            }
            // Overflow closes the sender instead of dropping the message, so no later message is
            // sent after a lost one.
            if (!accepted)
            {
                Fail();
                return false;
            }
            Pump();
            return true;
        }

        private bool Add(string json, Action<bool>? delivered = null)
        {
            if (json == null)
                return false;
            // Charges the larger of the UTF-16 and UTF-8 sizes: "abc" costs 6 bytes, while three
            // euro signs cost 9.
            var bytes = Math.Max(json.Length * 2L, Encoding.UTF8.GetByteCount(json));
            if (_queue.Count >= _maxMessages || bytes > _maxBytes - _bytes)
                return false;
            _queue.Enqueue((json, bytes, delivered));
            _bytes += bytes;
            return true;
        }

        private void Pump()
        {
            lock (_gate)
            {
                // When _send completes synchronously, the nested Pump from Complete returns here,
                // and the outer loop sends the next message instead of recursing.
                if (_pumping || _closed) return;
                _pumping = true;
            }

            while (true)
            {
                string json;
                lock (_gate)
                {
                    // The head is peeked, not removed; it leaves the queue only in Complete, and
                    // _sending ends this loop while a send is in flight.
                    if (_closed || _sending || _queue.Count == 0)
                    {
                        _pumping = false;
                        return;
                    }
                    _sending = true;
                    json = _queue.Peek().Json;
                }
                try { _send(json, Complete); }
                catch { Fail(); }
            }
        }

        private void Complete(bool success)
        {
            if (!success)
            {
                Fail();
                return;
            }
            Action<bool>? delivered;
            lock (_gate)
            {
                if (_closed)
                    return;
                var sent = _queue.Dequeue();
                _bytes -= sent.Bytes;
                delivered = sent.Delivered;
                _sending = false;
            }
            try { delivered?.Invoke(true); }
            catch
            {
                Fail();
                return;
            }
            Pump();
        }

        private void Fail()
        {
            // Only the call that actually closes reports _failed, so it never follows an explicit
            // Close.
            if (Close()) _failed();
        }

        public bool Close()
        {
            var receipts = new List<Action<bool>>();
            lock (_gate)
            {
                if (_closed)
                    return false;
                _closed = true;
                foreach (var item in _queue)
                    if (item.Delivered != null)
                        receipts.Add(item.Delivered);
                _queue.Clear();
                _bytes = 0;
            }
            foreach (var item in receipts)
                try { item(false); } catch { }
            return true;
        }
    }
}
