/*
 * End-to-end tests of the plugin's per-run journal files and of its archive handoff to companions.
 * Each test starts a fresh host and drives it through console commands and WebSocket messages.
 * They cover journal naming, contents and pruning, and check that turning off export and handoff
 * writes nothing. They also cover the archive catalog, the chunked transfer and its exact-receipt
 * rule, recovery of archives after a killed process, and how quit waits for a receipt or gives up
 * on it. Several steps poll the file system or wait for console lines, because the plugin writes
 * and prunes files in the background.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace RoR2ItemSync.Tests
{
    public class HandoffTests
    {
        /// <summary>
        /// Reads a JSON Lines file, parsing each line as its own object in file order. A blank or
        /// non-object line throws.
        /// </summary>
        private static JObject[] Lines(string file) => File.ReadAllLines(file).Select(JObject.Parse).ToArray();

        /// <summary>
        /// Builds an acknowledgement that matches the given end message exactly, by copying its run
        /// id, revision, transfer id and both counts. Tests change one field to make a wrong
        /// receipt.
        /// </summary>
        private static JObject Receipt(JObject end) => new JObject
        {
            ["type"] = "ack_run_archive", ["run_id"] = end["run_id"], ["revision"] = end["revision"],
            ["transfer_id"] = end["transfer_id"], ["entry_count"] = end["entry_count"], ["chunk_count"] = end["chunk_count"]
        };

        [Fact]
        public async Task EachRunIsJournaledToItsOwnFileAndOldFilesArePruned()
        {
            // retain_runs = 1 keeps a single journal file. The 5 s snapshot interval lets a timed
            // snapshot arrive within the 15 s polls.
            using var host = new GameHost("[Run Journal]\nretain_runs = 1\nsnapshot_interval_seconds = 5\n");
            var journals = Path.Combine(host.PluginDir, "RunJournals");
            // Counts snapshot inventory updates across all journal files by raw line prefix, which
            // relies on the type key being written first in each line.
            int Snapshots() => Directory.Exists(journals) ? Directory.GetFiles(journals).Sum(f => File.ReadAllLines(f)
                .Count(l => l.StartsWith("{\"type\":\"inventory_update\"") && l.Contains("\"severity\":\"snapshot\""))) : 0;
            host.Run("run");
            host.Run("give Syringe");
            // One boundary snapshot at each stage start, then one every 5 s.
            async Task AwaitSnapshots(int count)
            {
                var deadline = DateTime.UtcNow.AddSeconds(15);
                while (Snapshots() < count)
                {
                    Assert.True(DateTime.UtcNow < deadline, "Fewer than " + count + " snapshots");
                    await Task.Delay(250);
                }
            }
            // The first snapshot is the boundary snapshot at the first stage's start.
            await AwaitSnapshots(1);
            host.Run("stage blackbeach");
            // Waiting for three gives both stages a snapshot before the run ends, which the
            // distinct-stage check below needs.
            await AwaitSnapshots(3);
            host.Run("end");
            // The close line shows that the journal is complete before it is read.
            host.WaitFor(l => l.Contains("[Journal] Closed run journal"));
            var first = Directory.GetFiles(journals).Single();
            Assert.Matches(@"run_\d{8}_\d{6}_[0-9a-f]{8}\.jsonl$", first);
            var entries = Lines(first);
            var runId = (string)entries[0]["run_id"];
            Assert.Equal("run_started", (string)entries[0]["type"]);
            // The hex group starts at character 20: 'run_' is 4 characters, then 8 digits, an
            // underscore, 6 digits and an underscore. It must begin with the first 8 characters of
            // the run id.
            Assert.StartsWith(runId.Substring(0, 8), Path.GetFileName(first).Substring(20));
            Assert.All(entries, e => Assert.Equal(runId, (string)e["run_id"]));
            Assert.Contains(entries, e => (string)e["type"] == "pickup_granted");
            // The snapshots must come from exactly two distinct stage numbers, the first stage and
            // blackbeach.
            Assert.Equal(2, entries.Where(e => (string)e["type"] == "inventory_update" && (string)e["severity"] == "snapshot")
                .Select(e => (int)e["stage"]["number"]).Distinct().Count());
            Assert.Contains(entries, e => (string)e["type"] == "run_summary" && (string)e["severity"] == "snapshot");
            // run_summary entries may come after run_ended, so the last other entry must be
            // run_ended, with outcome quit for the end command.
            var ended = entries.Last(e => (string)e["type"] != "run_summary");
            Assert.Equal("run_ended", (string)ended["type"]);
            Assert.Equal("quit", (string)ended["outcome"]);

            // Waits just over a second so the second run begins in a later second than the first.
            await Task.Delay(1100);
            host.Run("run");
            host.Run("end");
            // after skips past the first close line, so only the second run's close satisfies the
            // wait.
            host.WaitFor(l => l.Contains("[Journal] Closed run journal"), after: Array.FindIndex(host.Lines, l => l.Contains("[Journal] Closed run journal")) + 1);
            // Pruning follows the close.
            for (var i = 0; i < 20 && Directory.GetFiles(journals).Length > 1; i++) await Task.Delay(100);
            // With retain_runs = 1 only one journal remains, and it must be the new one.
            var second = Directory.GetFiles(journals).Single();
            Assert.NotEqual(first, second);
        }

        [Fact]
        public void WithExportAndHandoffOffNothingIsWritten()
        {
            // Turns off both journal export to disk and the run handoff.
            using var host = new GameHost("[Run Journal]\nexport_to_disk = false\n[Run Handoff]\nenabled = false\n");
            host.Run("run");
            host.Run("give Syringe");
            host.Run("gameover MainEnding");
            host.Run("end");
            Assert.Equal(0, host.Quit());
            // Passes when the journal folder is absent or empty. The archive folder must not exist
            // at all.
            Assert.False(Directory.Exists(Path.Combine(host.PluginDir, "RunJournals")) && Directory.EnumerateFiles(Path.Combine(host.PluginDir, "RunJournals")).Any());
            Assert.False(Directory.Exists(Path.Combine(host.PluginDir, "RunArchives")));
        }

        [Fact]
        public async Task AGameOverIsHandedOffAndOnlyAnExactReceiptIsAccepted()
        {
            using var host = new GameHost();
            using var client = await host.Connect();
            host.Run("run");
            host.Run("give Syringe");
            host.Run("gameover MainEnding");
            // A catalog can arrive empty on connect, so the wait takes the first catalog that
            // lists an archive.
            var catalog = await client.Expect("run_archives_available", m => m["archives"].Any());
            var listed = catalog["archives"].Single();
            Assert.Equal("game_over", (string)listed["reason"]);
            // The transfer runs as a start carrying counts and the capture, then chunks of
            // entries, then an end. The first chunk begins with run_started.
            var start = await client.Expect("run_archive_start");
            Assert.Equal("completed", (string)start["capture"]["outcome"]);
            Assert.True((bool)start["capture"]["summary"]["final"]);
            var chunk = await client.Expect("run_archive_chunk");
            Assert.Equal("run_started", (string)chunk["entries"][0]["type"]);
            var end = await client.Expect("run_archive_end");
            Assert.Equal((long)start["entry_count"], (long)end["entry_count"]);
            // The archive is also saved on disk as RunArchives/<run_id>.json.
            Assert.True(File.Exists(Path.Combine(host.PluginDir, "RunArchives", (string)end["run_id"] + ".json")));

            var receipt = Receipt(end);
            var wrong = Receipt(end);
            // Only chunk_count differs, and that alone gets the receipt refused with
            // invalid_archive_ack.
            wrong["chunk_count"] = 7;
            await client.Send(wrong.ToString());
            Assert.Equal("invalid_archive_ack", (string)(await client.Expect("error"))["error"]);
            await client.Send(receipt.ToString());

            // A random id names no archive.
            await client.Send(new { type = "request_run_archive", run_id = Guid.NewGuid().ToString("N") });
            Assert.Equal("archive_not_found", (string)(await client.Expect("error"))["error"]);
            await Task.Delay(1100);
            // An acknowledged archive can still be requested by id. It is sent again as a new
            // transfer with a fresh transfer_id.
            await client.Send(new { type = "request_run_archive", run_id = (string)end["run_id"] });
            var again = await client.Expect("run_archive_start");
            Assert.NotEqual((string)start["transfer_id"], (string)again["transfer_id"]);
            await client.Send(new { type = "request_run_archives" });
            var requested = await client.Expect("run_archives_available", m => m["archives"].Any());
            Assert.Equal((string)end["run_id"], (string)requested["archives"][0]["run_id"]);
            // The exact receipt and the valid requests left no unclaimed error.
            Assert.Empty(client.Seen("error"));
        }

        [Fact]
        public async Task ARestartRecoversTheArchivesKeepsFiveAndOffersTheNewest()
        {
            // Not disposed, so its game directory survives for the second host, which owns cleanup
            // through using.
            var first = new GameHost();
            // Six complete runs, each of which should leave one .json archive.
            for (var i = 0; i < 6; i++)
            {
                host(first, "run");
                host(first, "give Syringe");
                host(first, "end");
            }
            // A seventh run that the game never closes: only its rolling checkpoint is saved.
            host(first, "run");
            host(first, "give Hoof");
            var archives = Path.Combine(first.PluginDir, "RunArchives");
            // Polls for up to 10 s until all six archives are written.
            for (var i = 0; i < 100 && Directory.GetFiles(archives, "*.json").Length < 6; i++) await Task.Delay(100);
            // Kill skips all shutdown code, so the unfinished run is left with only what was saved
            // while it was running.
            first.Kill();
            // Exactly six .json archives exist, and the unfinished run adds none.
            Assert.Equal(6, Directory.GetFiles(archives, "*.json").Length);

            // Reuses the directory and its config, so the port and the files are the first host's.
            using var second = new GameHost(gameDir: first.GameDir);
            using var client = await second.Connect();
            var catalog = (await client.Expect("run_archives_available"))["archives"];
            // After recovery the catalog holds five archives, the newest first. That first one is
            // the interrupted run.
            Assert.Equal(5, catalog.Count());
            Assert.Equal("interrupted", (string)catalog[0]["reason"]);
            var offer = await client.Expect("run_archive_start");
            Assert.Equal((string)catalog[0]["run_id"], (string)offer["run_id"]);
            // Files beyond the five kept archives are removed from disk as well.
            Assert.Equal(5, Directory.GetFiles(archives, "*.json").Length);
            // The offered entry count equals the number of lines in the run's .jsonl file beside
            // the archive.
            Assert.Equal(Lines(Path.Combine(archives, (string)offer["run_id"] + ".jsonl")).Length, (long)offer["entry_count"]);

            // Each command must answer ok.
            static void host(GameHost h, string command) => Assert.Equal("ok", h.Run(command));
        }

        [Fact]
        public async Task QuitWaitsForTheReceiptOfTheFinalCapture()
        {
            // With a 4 s wait limit, finishing sooner shows that the wait ended on the receipt and
            // not on the limit.
            using var host = new GameHost("[Run Handoff]\nshutdown_wait_ms = 4000\n");
            using var client = await host.Connect();
            host.Run("run");
            host.Run("give Syringe");
            var clock = Stopwatch.StartNew();
            // Uses Send rather than Quit, so the test can answer the final transfer while the host
            // waits.
            host.Send("quit");
            // The final capture arrives as a normal transfer, and its end message supplies the
            // receipt fields.
            var end = await client.Expect("run_archive_end", m => true);
            await client.Send(Receipt(end).ToString());
            host.WaitFor(l => l.Contains("[Archive] Final capture saved; connected companions acknowledged or disconnected."));
            Assert.True(clock.ElapsedMilliseconds < 4000);
            // Quitting mid-run also journals a final run_summary.
            Assert.Contains(host.Lines, l => l.Contains("[Journal] Game quitting mid-run; journaled final run_summary"));
        }

        [Fact]
        public void QuitGivesUpWaitingAfterShutdownWait()
        {
            // The connected socket below never acknowledges anything, and the wait limit is 1.5 s.
            var clientless = new GameHost("[Run Handoff]\nshutdown_wait_ms = 1500\n");
            using (clientless)
            {
                // .Result blocks, because this test is not async.
                using var socket = clientless.Connect().Result;
                clientless.Run("run");
                var clock = Stopwatch.StartNew();
                Assert.Equal(0, clientless.Quit());
                // Quit takes at least about the 1.5 s wait, with 100 ms of slack, and stays well
                // under 10 s.
                Assert.InRange(clock.ElapsedMilliseconds, 1400, 10000);
                // Once the wait runs out, the archive stays saved locally with the receipt still
                // pending.
                Assert.Contains(clientless.Lines, l => l.Contains("[Archive] Saved locally; companion receipt pending"));
            }
        }
    }
}
