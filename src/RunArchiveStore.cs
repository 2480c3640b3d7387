/*
 * Keeps an on-disk archive of runs: each run's entries go one JSON line apiece into <runId>.jsonl,
 * and a <runId>.json manifest records how many of those lines a capture covers. A single
 * background thread does every file operation in enqueue order, so Begin, Append, Capture,
 * Checkpoint and Finish only queue work. At startup the thread first reloads valid manifests,
 * prunes to the five newest and hands the newest to the published callback, and only then takes
 * jobs. Capture commits a record to the catalog that Find and List read, and RunArchiveTransfer
 * streams such a record to a peer.
 */
namespace RoR2ItemSync
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Threading;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    /// <summary>
    /// Manifest contents; TimelinePath is not serialized and is rebuilt from the directory and
    /// RunId when manifests are reloaded.
    /// </summary>
    internal sealed class RunArchiveRecord
    {
        public string RunId = null!;
        public int Revision;
        public long EntryCount;
        public DateTime CapturedAt;
        public JObject Capture = null!;
        [JsonIgnore]
        public string TimelinePath = null!;
    }

    /// <summary>
    /// Returned by Capture before its job runs; Ready is set when the job finishes or is rejected,
    /// and Record stays null unless the manifest was committed.
    /// </summary>
    internal sealed class RunArchiveTicket
    {
        public RunArchiveRecord Record = null!;
        public readonly ManualResetEventSlim Ready = new ManualResetEventSlim(false);
    }

    internal sealed class RunArchiveStore
    {
        private readonly string _directory;
        private readonly Action<RunArchiveRecord> _published;
        private readonly Action<string> _warn;
        /// <summary>
        /// TryAdd with no timeout returns false at once when 8192 jobs are waiting, which fails the
        /// run rather than blocking the caller.
        /// </summary>
        private readonly BlockingCollection<Action> _work = new BlockingCollection<Action>(8192);
        private readonly object _catalogGate = new object();
        private readonly Dictionary<string, RunArchiveRecord> _records = new Dictionary<string, RunArchiveRecord>();
        private readonly Thread _worker;
        /// <summary>
        /// Set and read by producer threads, so Appends are filtered against the newest Begin
        /// before any job runs.
        /// </summary>
        private volatile ActiveRun? _active;
        /// <summary>
        /// Only touched on the worker; it holds the writer to close when the next run begins or the
        /// worker exits.
        /// </summary>
        private ActiveRun? _openRun;
        private RunArchiveRecord? _latest;
        private const int RetainedRuns = 5;

        public RunArchiveStore(string directory, Action<RunArchiveRecord> published, Action<string> warn)
        {
            _directory = directory;
            _published = published;
            _warn = warn;
            _worker = new Thread(WorkLoop) { IsBackground = true, Name = "Run archive writer" };
            _worker.Start();
        }

        // TryAdd throws once _work.CompleteAdding() was called. The producers below use
        // this guard so a shutdown cannot turn a final run-end event into an unhandled exception.
        private bool Queue(Action action)
        {
            try { return _work.TryAdd(action); }
            catch (InvalidOperationException) { return false; }
        }

        public void Begin(string runId)
        {
            // Only ids that parse as a 32-digit or hyphenated GUID start a run; any other id
            // leaves _active unchanged.
            if (!Guid.TryParseExact(runId, "N", out _) && !Guid.TryParseExact(runId, "D", out _))
                return;
            var run = new ActiveRun { Id = runId };
            _active = run;
            if (!Queue(() =>
            {
                // The previous run's writer is closed on the worker, after all of its queued
                // writes.
                try { _openRun?.Writer?.Dispose(); } catch { }
                _openRun = run;
                try
                {
                    Directory.CreateDirectory(_directory);
                    // CreateNew throws if the timeline already exists, which fails the run instead
                    // of appending to an old file.
                    run.Writer = new StreamWriter(
                        new FileStream(PathFor(runId, ".jsonl"), FileMode.CreateNew, FileAccess.Write, FileShare.Read),
                        new UTF8Encoding(false)) { NewLine = "\n", AutoFlush = true };
                }
                catch (Exception e)
                {
                    FailRun(run);
                    _warn("Cannot create timeline: " + e.Message);
                }
            })) FailRun(run);
        }

        public void Append(string runId, object frozenEntry)
        {
            var run = _active;
            if (run == null || run.Id != runId || run.Failed)
                return;
            // Appends to a failed or inactive run are dropped; a rejected job fails the run, so no
            // later Capture can commit a timeline that lacks that entry.
            if (!Queue(() =>
            {
                if (run.Failed)
                    return;
                try
                {
                    if (run.Writer == null) throw new IOException("Timeline file is unavailable.");
                    run.Writer.WriteLine(JsonConvert.SerializeObject(frozenEntry, Formatting.None));
                    // Count changes only on the worker and equals the lines written, which Capture
                    // stores as EntryCount.
                    run.Count++;
                }
                catch (Exception e)
                {
                    FailRun(run);
                    _warn("Timeline write failed: " + e.Message);
                }
            })) { FailRun(run); _warn("Archive writer queue is full; this run will not be advertised as complete."); }
        }

        /// <summary>
        /// The job lands behind every Append already queued, so EntryCount covers exactly those
        /// entries; the caller can wait on ticket.Ready. If the id does not match the active run,
        /// nothing is queued, and Ready is set at once with Record null.
        /// </summary>
        public RunArchiveTicket Capture(string runId, int revision, object frozenCapture)
        {
            var ticket = new RunArchiveTicket();
            var capturedAt = DateTime.UtcNow;
            var run = _active;
            if (run == null || run.Id != runId || !Queue(() =>
            {
                try
                {
                    // The manifest is the checkpoint's commit point.
                    lock (run.ManifestGate)
                    {
                        if (run.Failed || run.Writer == null) throw new IOException("Full timeline is unavailable.");
                        // Flushed before the manifest is written, so the counted lines are on disk
                        // when the manifest names them.
                        run.Writer.Flush();
                        var record = new RunArchiveRecord
                        {
                            RunId = runId,
                            Revision = revision,
                            EntryCount = run.Count,
                            CapturedAt = capturedAt,
                            Capture = JObject.FromObject(frozenCapture),
                            TimelinePath = PathFor(runId, ".jsonl")
                        };
                        WriteManifest(record);
                        // Once in _records the run counts as committed: FailRun and Checkpoint
                        // both check this and leave its manifest alone.
                        lock (_catalogGate) { _records[runId] = record; _latest = record; }
                        ticket.Record = record;
                    }
                    // Prune and the published callback run outside ManifestGate, after the record
                    // is already in the catalog.
                    Prune();
                    _published(ticket.Record);
                }
                catch (Exception e)
                {
                    FailRun(run);
                    _warn("Run handoff could not be saved: " + e.Message);
                }
                finally { ticket.Ready.Set(); }
            })) { if (run != null && run.Id == runId) FailRun(run); ticket.Ready.Set(); }

            return ticket;
        }

        /// <summary>
        /// Writes a provisional Revision 1 manifest for a run with no committed capture, without
        /// adding it to the catalog, so it only surfaces through startup recovery. If the queue is
        /// full, the checkpoint is skipped silently.
        /// </summary>
        public void Checkpoint(string runId, object frozenCapture)
        {
            var capturedAt = DateTime.UtcNow;
            var run = _active;
            if (run == null || run.Id != runId) return;
            Queue(() =>
            {
                try
                {
                    // The manifest is the commit point and is always written after the JSONL flush.
                    lock (run.ManifestGate)
                    {
                        // A committed capture supersedes checkpoints, so a late checkpoint cannot
                        // overwrite its manifest.
                        lock (_catalogGate) if (_records.ContainsKey(runId)) return;
                        // FailRun runs again under the same gate, which Monitor allows
                        // re-entering, removing any manifest an earlier checkpoint wrote.
                        if (run.Failed) { FailRun(run); return; }
                        // Nothing is written for an empty timeline, just as recovery rejects an
                        // EntryCount below 1.
                        if (run.Writer == null || run.Count < 1) return;
                        run.Writer.Flush();
                        WriteManifest(new RunArchiveRecord
                        {
                            RunId = runId, Revision = 1, EntryCount = run.Count,
                            CapturedAt = capturedAt, Capture = JObject.FromObject(frozenCapture)
                        });
                    }
                }
                catch (Exception e)
                {
                    FailRun(run);
                    _warn("Run checkpoint could not be saved: " + e.Message);
                }
            });
        }

        /// <summary>
        /// Failed is set before taking the gate, so queued jobs for this run stop early. A
        /// committed run keeps its manifest; otherwise the manifest is deleted, and only if
        /// deletion throws is a &lt;runId&gt;.failed marker written, which recovery checks for
        /// interrupted captures.
        /// </summary>
        private void FailRun(ActiveRun run)
        {
            run.Failed = true;
            lock (run.ManifestGate)
            {
                lock (_catalogGate) if (_records.ContainsKey(run.Id)) return;
                // Under the same gate as Capture, so a manifest is either published first or removed here.
                try { File.Delete(PathFor(run.Id, ".json")); }
                catch (Exception e)
                {
                    // Leave a durable tombstone only in the exceptional deletion-failure case.
                    try { File.WriteAllText(PathFor(run.Id, ".failed"), ""); }
                    catch (Exception e2) { _warn("Cannot invalidate failed checkpoint: " + e.Message + "; " + e2.Message); }
                }
            }
        }

        /// <summary>
        /// Writes &lt;runId&gt;.json.tmp first and then replaces or moves it into place, so the
        /// .json file is switched whole rather than rewritten in place.
        /// </summary>
        private void WriteManifest(RunArchiveRecord record)
        {
            var final = PathFor(record.RunId, ".json");
            var temp = final + ".tmp";
            File.WriteAllText(temp, JsonConvert.SerializeObject(record), new UTF8Encoding(false));
            if (File.Exists(final))
                File.Replace(temp, final, null);
            else
                File.Move(temp, final);
        }

        /// <summary>
        /// Counts newline bytes in 64 KiB blocks, so a trailing line without its newline is not
        /// counted: the bytes a, LF, b, LF, c give 2.
        /// </summary>
        private static long CountCompleteLines(string path)
        {
            long lines = 0;
            var buffer = new byte[1 << 16];
            using (var file = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete))
            {
                int n;
                while ((n = file.Read(buffer, 0, buffer.Length)) > 0)
                    for (var i = 0; i < n; i++)
                        if (buffer[i] == 0x0A) lines++;
            }
            return lines;
        }

        public RunArchiveRecord? Find(string? runId = null)
        {
            // A null or empty id returns the newest committed record; the lock is needed because
            // the worker updates the catalog.
            lock (_catalogGate)
                return string.IsNullOrEmpty(runId) ? _latest : _records.TryGetValue(runId!, out var r) ? r : null;
        }

        public RunArchiveRecord[] List()
        {
            // Returns a snapshot array, newest capture first.
            lock (_catalogGate)
                return _records.Values.OrderByDescending(r => r.CapturedAt).ToArray();
        }

        public void Finish()
        {
            // Closing is queued, and a rejected job is ignored; _active is left pointing at this
            // run.
            var run = _active;
            // Queued so the close runs after the pending writes and before stop.
            if (run != null) Queue(() => { run.Writer?.Dispose(); run.Writer = null; });
        }

        public void Stop()
        {
            // The worker drains jobs already queued, then closes the open writer and exits;
            // afterwards Queue returns false.
            _work.CompleteAdding();
        }

        internal bool WaitForStop(int milliseconds)
        {
            // Returns false if the worker is still running when the timeout ends.
            return _worker.Join(milliseconds);
        }

        private string PathFor(string runId, string extension) => Path.Combine(_directory, runId + extension);

        private void WorkLoop()
        {
            try
            {
                Directory.CreateDirectory(_directory);
                // Recovery runs before any job, so jobs queued meanwhile wait until the catalog is
                // loaded.
                foreach (var manifest in Directory.EnumerateFiles(_directory, "*.json"))
                {
                    try
                    {
                        var record = JsonConvert.DeserializeObject<RunArchiveRecord>(File.ReadAllText(manifest));
                        // A manifest is kept only if its RunId is a GUID equal to its file name,
                        // its revision and entry count are at least 1, it has a capture, and its
                        // timeline exists.
                        if (record == null || !Guid.TryParse(record.RunId, out _) || record.Revision < 1 ||
                            record.EntryCount < 1 || record.Capture == null ||
                            Path.GetFileNameWithoutExtension(manifest) != record.RunId)
                            continue;
                        record.TimelinePath = PathFor(record.RunId, ".jsonl");
                        if (!File.Exists(record.TimelinePath)) continue;
                        // For an "interrupted" capture, a .failed marker discards the manifest,
                        // and EntryCount is raised to the complete lines on disk, so a saved 40
                        // with 55 full lines becomes 55.
                        if ((string?)record.Capture["reason"] == "interrupted")
                        {
                            if (File.Exists(PathFor(record.RunId, ".failed"))) continue;
                            record.EntryCount = Math.Max(record.EntryCount, CountCompleteLines(record.TimelinePath));
                        }
                        lock (_catalogGate)
                        {
                            _records[record.RunId] = record;
                            if (_latest == null || record.CapturedAt > _latest.CapturedAt) _latest = record;
                        }
                    }
                    catch (Exception e) { _warn("Cannot recover archive: " + e.Message); }
                }
                // The newest record is taken before Prune, which keeps it because Prune keeps the
                // five newest.
                var startup = Find();
                Prune();
                if (startup != null) _published(startup);
            }
            catch (Exception e) { _warn("Archive recovery failed: " + e.Message); }

            foreach (var job in _work.GetConsumingEnumerable())
            {
                // A failing job is logged, and the loop goes on with the next one.
                try { job(); }
                catch (Exception e) { _warn("Archive worker failed: " + e.Message); }
            }

            try { _openRun?.Writer?.Dispose(); } catch { }
        }

        private void Prune()
        {
            List<RunArchiveRecord> stale;
            lock (_catalogGate)
            {
                // Keeps the five newest by CapturedAt, so 7 records lose the 2 oldest; their files
                // are deleted unless they belong to the active run.
                stale = _records.Values.OrderByDescending(r => r.CapturedAt).Skip(RetainedRuns).ToList();
                foreach (var record in stale) _records.Remove(record.RunId);
            }
            foreach (var record in stale)
            {
                if (record.RunId == _active?.Id) continue;
                try { File.Delete(PathFor(record.RunId, ".json")); File.Delete(record.TimelinePath); }
                catch (Exception e) { _warn("Archive retention failed: " + e.Message); }
            }
        }

        /// <summary>
        /// Failed is volatile because producer threads read it in Append while the worker and
        /// FailRun set it. ManifestGate orders manifest writes against FailRun's deletion, which
        /// can run on a producer thread when the queue rejects a job.
        /// </summary>
        private sealed class ActiveRun
        {
            public string Id = null!;
            public volatile bool Failed;
            public long Count;
            public StreamWriter? Writer;
            public readonly object ManifestGate = new object();
        }
    }

    /// <summary>
    /// Streams one record as a run_archive_start message carrying the capture, run_archive_chunk
    /// messages carrying timeline entries, and a run_archive_end message with totals. Each send's
    /// completion schedules the next step, so one message is outstanding at a time, and a matching
    /// acknowledgement marks the transfer done.
    /// </summary>
    internal sealed class RunArchiveTransfer
    {
        private readonly RunArchiveRecord _record;
        private readonly Func<string, Action<bool>, bool> _send;
        private readonly Action<string> _failed;
        private readonly object _gate = new object();
        /// <summary>
        /// New for each transfer, so an acknowledgement meant for an earlier transfer of the same
        /// record does not match.
        /// </summary>
        private readonly string _transferId = Guid.NewGuid().ToString("N");
        private StreamReader? _reader;
        private long _entries;
        private int _chunks;
        private bool _started;
        private bool _endQueued;
        private bool _cancelled;
        private bool _acknowledged;

        public RunArchiveTransfer(RunArchiveRecord record, Func<string, Action<bool>, bool> send, Action<string> failed)
        {
            _record = record;
            _send = send;
            _failed = failed;
        }

        public bool Matches(RunArchiveRecord record)
        {
            return _record.RunId == record.RunId && _record.Revision == record.Revision;
        }

        public bool IsNewerThan(RunArchiveRecord record)
        {
            // Across runs the later capture wins; within a run the higher revision wins.
            return _record.RunId != record.RunId ? _record.CapturedAt > record.CapturedAt :
                _record.Revision > record.Revision;
        }

        public bool Acknowledged { get { lock (_gate) return _acknowledged; } }

        public void Start() { Schedule(true); }

        private void Schedule(bool success)
        {
            if (!success)
            {
                Cancel();
                return;
            }
            // Never do file IO on the Unity main thread or the network callback thread.
            ThreadPool.QueueUserWorkItem(_ => Next());
        }

        /// <summary>
        /// Can be repeated; afterwards Next returns at once and Acknowledge fails.
        /// </summary>
        public void Cancel()
        {
            lock (_gate)
            {
                _cancelled = true;
                _reader?.Dispose();
                _reader = null;
            }
        }

        public bool Acknowledge(string runId, int? revision, string? transferId, long? entryCount, int? chunkCount)
        {
            lock (_gate)
            {
                // Every field must echo this transfer's totals after the end message was queued; a
                // null field never matches.
                if (!_cancelled && _endQueued && runId == _record.RunId && revision == _record.Revision &&
                    transferId == _transferId && entryCount == _entries && chunkCount == _chunks)
                {
                    _acknowledged = true;
                    return true;
                }
                return false;
            }
        }

        private Dictionary<string, object> Envelope(string type)
        {
            var envelope = Plugin.NewEnvelope(type);
            envelope["run_id"] = _record.RunId;
            envelope["revision"] = _record.Revision;
            envelope["transfer_id"] = _transferId;
            return envelope;
        }

        private void Next()
        {
            string? error = null;
            lock (_gate)
            {
                // The lock is held for the whole step, so Cancel cannot dispose the reader in the
                // middle of a read.
                if (_cancelled || _endQueued) return;
                try
                {
                    Dictionary<string, object> chunk;
                    if (!_started)
                    {
                        _reader = new StreamReader(new FileStream(_record.TimelinePath, FileMode.Open, FileAccess.Read,
                            FileShare.ReadWrite | FileShare.Delete), Encoding.UTF8);
                        _started = true;
                        chunk = Envelope("run_archive_start");
                        chunk["entry_count"] = _record.EntryCount;
                        chunk["captured_at"] = _record.CapturedAt.ToString("o");
                        chunk["capture"] = _record.Capture;
                    }
                    else if (_entries < _record.EntryCount)
                    {
                        var entries = new JArray();
                        var bytes = 0;
                        // A chunk holds at most 64 entries and stops once its line characters
                        // reach 128 K, so one large line can exceed that; 150 small entries give
                        // chunks of 64, 64 and 22, a chunk_count of 3. Lines past EntryCount are
                        // never read.
                        while (entries.Count < 64 && bytes < 128 * 1024 && _entries < _record.EntryCount)
                        {
                            var line = _reader!.ReadLine();
                            // A timeline with fewer lines than EntryCount, or an unparsable line,
                            // reaches the catch and fails the transfer.
                            if (line == null) throw new IOException("Timeline ended before the saved entry count.");
                            entries.Add(JObject.Parse(line));
                            bytes += line.Length;
                            _entries++;
                        }
                        chunk = Envelope("run_archive_chunk");
                        chunk["chunk_index"] = _chunks++;
                        chunk["entries"] = entries;
                    }
                    else
                    {
                        chunk = Envelope("run_archive_end");
                        chunk["entry_count"] = _entries;
                        chunk["chunk_count"] = _chunks;
                        chunk["timeline_complete"] = true;
                        _reader!.Dispose();
                        _reader = null;
                        _endQueued = true;
                    }
                    // A send the transport refuses cancels without calling _failed, which is only
                    // called for exceptions, after the lock is released.
                    if (!_send(JsonConvert.SerializeObject(chunk), Schedule)) Cancel();
                }
                catch (Exception e)
                {
                    Cancel();
                    error = e.Message;
                }
            }
            if (error != null) _failed(error);
        }
    }
}
