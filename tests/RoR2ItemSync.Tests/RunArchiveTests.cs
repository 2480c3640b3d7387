/*
 * Tests RunArchiveStore, which keeps each run's journal entries in a .jsonl file beside a .json
 * manifest, and RunArchiveTransfer, which sends an archived run in chunks and waits for a matching
 * acknowledgement. Each test gets its own temporary directory, deleted in Dispose. Store work
 * finishes asynchronously, so tests call Drain before reading files or listings, and wait on a
 * capture ticket's Ready event before reading its record. Published records and warnings are
 * gathered through the callbacks passed to the constructor.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace RoR2ItemSync.Tests
{
    public sealed class RunArchiveTests : IDisposable
    {
        private readonly string _dir = Directory.CreateTempSubdirectory("archives").FullName;
        private readonly List<RunArchiveRecord> _published = new List<RunArchiveRecord>();
        private readonly List<string> _warnings = new List<string>();

        /// <summary>
        /// The callbacks lock their lists because they may run on a thread other than the test's.
        /// </summary>
        private RunArchiveStore Store() => new RunArchiveStore(_dir, r => { lock (_published) _published.Add(r); }, w => { lock (_warnings) _warnings.Add(w); });

        /// <summary>
        /// Stops the store and waits up to five seconds for its queued work to finish.
        /// </summary>
        private static void Drain(RunArchiveStore store)
        {
            store.Stop();
            Assert.True(store.WaitForStop(5000));
        }

        private static object Entry(int sequence) => new Dictionary<string, object> { ["type"] = "pickup_granted", ["sequence"] = sequence };
        private static object Capture(string reason) => new Dictionary<string, object> { ["reason"] = reason };

        /// <summary>
        /// Begin, append, then Capture; the ticket's record is read only after Ready is set.
        /// </summary>
        private static RunArchiveRecord Archive(RunArchiveStore store, string runId, int entries, string reason = "game_over")
        {
            store.Begin(runId);
            for (var i = 0; i < entries; i++) store.Append(runId, Entry(i));
            var ticket = store.Capture(runId, 1, Capture(reason));
            Assert.True(ticket.Ready.Wait(5000));
            return ticket.Record;
        }

        [Fact]
        public void OnlyGuidRunIdsAreArchived()
        {
            var store = Store();
            // Not a GUID, so refused: the ticket is ready at once with no record and no file is
            // written.
            store.Begin("../escape");
            store.Append("../escape", Entry(1));
            var ticket = store.Capture("../escape", 1, Capture("game_over"));
            Assert.True(ticket.Ready.IsSet);
            Assert.Null(ticket.Record);
            Drain(store);
            Assert.Empty(Directory.GetFiles(_dir));
        }

        [Fact]
        public void CaptureCommitsTheManifestAndLaterCheckpointsLeaveIt()
        {
            var store = Store();
            var id = Guid.NewGuid().ToString("N");
            var record = Archive(store, id, 3);
            Assert.Equal(3, record.EntryCount);
            // One line per appended entry.
            Assert.Equal(3, File.ReadAllLines(Path.Combine(_dir, id + ".jsonl")).Length);
            Assert.Same(record, store.Find(null));
            // A checkpoint after capture must not replace the committed manifest, whose reason
            // stays game_over.
            store.Checkpoint(id, Capture("interrupted"));
            Drain(store);
            Assert.Contains(record, _published);
            Assert.Equal("game_over", (string)JObject.Parse(File.ReadAllText(Path.Combine(_dir, id + ".json")))["Capture"]["reason"]);
        }

        [Fact]
        public void AnInterruptedCheckpointIsRecoveredWithItsCompleteLinesUnlessMarkedFailed()
        {
            var store = Store();
            var id = Guid.NewGuid().ToString("N");
            store.Begin(id);
            store.Append(id, Entry(1));
            store.Append(id, Entry(2));
            // The checkpoint writes a manifest counting the two entries so far; entry 3 comes
            // after it.
            store.Checkpoint(id, Capture("interrupted"));
            store.Append(id, Entry(3));
            Drain(store);
            // Leaves a torn last line behind the three complete ones.
            File.AppendAllText(Path.Combine(_dir, id + ".jsonl"), "{\"partial\":");
            Assert.Equal(2, (long)JObject.Parse(File.ReadAllText(Path.Combine(_dir, id + ".json")))["EntryCount"]);

            var recovered = Store();
            Drain(recovered);
            // Recovery counts the three complete lines and ignores the partial one.
            Assert.Equal(3, recovered.Find(id).EntryCount);

            // A .failed marker makes recovery drop the run.
            File.WriteAllText(Path.Combine(_dir, id + ".failed"), "");
            var tombstoned = Store();
            Drain(tombstoned);
            Assert.Null(tombstoned.Find(id));
        }

        [Fact]
        public void AFailedRunLosesItsUnpublishedCheckpoint()
        {
            var store = Store();
            var id = Guid.NewGuid().ToString("N");
            store.Begin(id);
            store.Append(id, Entry(1));
            store.Checkpoint(id, Capture("interrupted"));
            // Appending after Finish fails the timeline write, so the capture yields no record and
            // the checkpoint manifest is gone.
            store.Finish();
            store.Append(id, Entry(2));
            var ticket = store.Capture(id, 1, Capture("run_ended"));
            Assert.True(ticket.Ready.Wait(5000));
            Assert.Null(ticket.Record);
            Drain(store);
            Assert.False(File.Exists(Path.Combine(_dir, id + ".json")));
            Assert.Contains(_warnings, w => w.StartsWith("Timeline write failed"));
        }

        [Fact]
        public void RecoverySkipsBadManifestsAndOnlyTheNewestFiveAreKept()
        {
            var store = Store();
            var ids = Enumerable.Range(0, 7).Select(_ => Guid.NewGuid().ToString("N")).ToArray();
            // Of seven runs only the newest five stay, listed newest first; the oldest run's files
            // are deleted.
            foreach (var id in ids) Archive(store, id, 1);
            Drain(store);
            Assert.Equal(ids.Skip(2).Reverse(), store.List().Select(r => r.RunId));
            Assert.False(File.Exists(Path.Combine(_dir, ids[0] + ".jsonl")));

            // One unreadable manifest and one copy of the newest manifest under another name: the
            // bad one is warned about once, the copy adds no second entry, and the newest run is
            // published last.
            File.WriteAllText(Path.Combine(_dir, Guid.NewGuid().ToString("N") + ".json"), "{not json");
            File.Copy(Path.Combine(_dir, ids[6] + ".json"), Path.Combine(_dir, Guid.NewGuid().ToString("N") + ".json"));
            var recovered = Store();
            Drain(recovered);
            Assert.Equal(ids.Skip(2).Reverse(), recovered.List().Select(r => r.RunId));
            Assert.Equal(ids[6], _published.Last().RunId);
            Assert.Single(_warnings, w => w.StartsWith("Cannot recover archive"));
        }

        [Fact]
        public void ATransferSendsChunksOf64AndOnlyAnExactReceiptAcknowledgesIt()
        {
            var store = Store();
            var record = Archive(store, Guid.NewGuid().ToString("N"), 130);
            Drain(store);
            var sent = new BlockingCollection<JObject>();
            // The fake transport completes each send at once and reports it accepted.
            var transfer = new RunArchiveTransfer(record, (json, done) => { sent.Add(JObject.Parse(json)); done(true); return true; }, _ => { });
            // Nothing can be acknowledged before Start.
            Assert.False(transfer.Acknowledge(record.RunId, 1, null, 0, 0));
            transfer.Start();
            var messages = new List<JObject>();
            while (messages.LastOrDefault()?["type"]?.ToString() != "run_archive_end")
            {
                Assert.True(sent.TryTake(out var m, 5000));
                messages.Add(m);
            }
            // 130 entries go out as 64 + 64 + 2 across three chunks.
            Assert.Equal(new[] { 64, 64, 2 }, messages.Where(m => (string)m["type"] == "run_archive_chunk").Select(m => m["entries"].Count()));
            var end = messages.Last();
            Assert.Equal(130, (long)end["entry_count"]);
            Assert.Equal(3, (int)end["chunk_count"]);
            var transferId = (string)end["transfer_id"];
            // An acknowledgement must match the run id, the value Archive passed to Capture, the
            // transfer id, the entry count and the chunk count; changing any one of them is
            // refused.
            Assert.False(transfer.Acknowledge(record.RunId, 2, transferId, 130, 3));
            Assert.False(transfer.Acknowledge(record.RunId, 1, transferId, 129, 3));
            Assert.False(transfer.Acknowledged);
            Assert.True(transfer.Acknowledge(record.RunId, 1, transferId, 130, 3));
            Assert.True(transfer.Acknowledged);
        }

        public void Dispose()
        {
            try { Directory.Delete(_dir, true); } catch { }
        }
    }
}
