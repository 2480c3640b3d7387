/*
 * Sends the client's request messages to a hosted game and checks each reply: the run summary,
 * player loadouts, challenges, the filtered run journal and the batched list of modded items. Each
 * test builds its own host and client with using declarations, so both are disposed when the test
 * returns. Game state is set up through host commands, and replies are read with client.Expect,
 * which waits for a message of the named type, optionally matching a predicate.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace RoR2ItemSync.Tests
{
    public class RequestTests
    {
        [Fact]
        public async Task RunSummaryCountsWhatTheGameDidAndIsFinalAfterGameOver()
        {
            using var host = new GameHost();
            using var client = await host.Connect();
            host.Run("run players=Alice,Bob");
            // The expected totals trace back to these commands: 60 gold collected, three items
            // (Syringe twice, Clover once) split as Tier1 2 and Tier3 1, four kills worth 400
            // damage, one purchase, and one death of the second player.
            host.Run("money 60");
            host.Run("give Syringe 2");
            host.Run("give Clover");
            host.Run("kill 4");
            host.Run($"use {host.Run("spawn chest Chest1")}");
            host.Run("die 2 LemurianBody");
            host.Run("stage blackbeach");
            // Reaching stage 2 completes one stage, giving stage_clear_count 1 and
            // stages_completed 1.
            await client.Expect("stage_changed", m => (int)m["stage"]["number"] == 2);
            await client.Send(new { type = "request_run_summary" });
            var summary = await client.Expect("run_summary");
            // While the run is live the figures come from the stat sheet.
            Assert.Equal("stat_sheet", (string)summary["source"]);
            Assert.Equal(1, (int)summary["stage_clear_count"]);
            Assert.Equal(new JObject { ["Tier1"] = 2, ["Tier3"] = 1 }, summary["items_by_tier"], JToken.EqualityComparer);
            Assert.Equal(1, (int)summary["total_deaths"]);
            Assert.Equal(1, (int)summary["deaths_by_player"]["76561198000000002"]);
            var alice = summary["players"][0];
            Assert.True((bool)alice["stats_known"]);
            Assert.Equal(4, (int)alice["kills"]);
            Assert.Equal(400, (int)alice["damage_dealt"]);
            Assert.Equal(3, (int)alice["items_collected"]);
            Assert.Equal(60, (int)alice["gold_collected"]);
            Assert.Equal(1, (int)alice["purchases"]);
            Assert.Equal(1, (int)alice["stages_completed"]);
            // Time alive depends on wall-clock time, so it is only bounded.
            Assert.InRange((double)alice["time_alive"], 0.01, 60);
            Assert.Equal(1, (int)summary["players"][1]["deaths"]);

            // Game over pushes a run_summary by itself; that one is consumed first, and after a
            // pause a requested summary is marked final and comes from the run report.
            host.Run("gameover MainEnding");
            await client.Expect("run_summary");
            await Task.Delay(600);
            await client.Send(new { type = "request_run_summary" });
            var final = await client.Expect("run_summary");
            Assert.Equal("run_report", (string)final["source"]);
            Assert.True((bool)final["final"]);
        }

        [Fact]
        public async Task LoadoutListsEachPlayersFourSkills()
        {
            using var host = new GameHost();
            using var client = await host.Connect();
            host.Run("run players=Alice,Bob");
            await client.Expect("stage_changed");
            // The second slot of player 0 and all four slots of player 1 are checked; each skill
            // carries id, name and variant index.
            await client.Send(new { type = "request_loadout" });
            var players = (await client.Expect("loadout_response"))["players"];
            Assert.Equal(new JObject { ["id"] = "FireFMJ", ["name"] = "Phase Round", ["variant_index"] = 0 }, players[0]["skills"]["secondary"], JToken.EqualityComparer);
            Assert.Equal(new[] { "HuntressPrimary", "HuntressSecondary", "HuntressBlink", "HuntressArrowRain" },
                new[] { "primary", "secondary", "utility", "special" }.Select(s => (string)players[1]["skills"][s]["id"]));
        }

        [Fact]
        public async Task ChallengesComeFromTheLocalProfile()
        {
            using var host = new GameHost();
            using var client = await host.Connect();
            // No run is started here, yet the request is still answered.
            await client.Send(new { type = "request_challenges" });
            var challenges = (await client.Expect("challenges"))["challenges"];
            Assert.Equal(new JObject { ["id"] = "KillEliteMonster", ["name"] = "Elite Slayer", ["description"] = "Defeat an Elite monster.", ["unlocked"] = true }, challenges[0], JToken.EqualityComparer);
            Assert.False((bool)challenges.First(c => (string)c["id"] == "Discover10UniqueTier1")["unlocked"]);
        }

        [Fact]
        public async Task RunJournalFiltersItsEntries()
        {
            // The config text given to the host sets the journal's snapshot interval to 5 seconds.
            using var host = new GameHost("[Run Journal]\nsnapshot_interval_seconds = 5\n");
            using var client = await host.Connect();
            host.Run("run");
            host.Run("give Syringe");
            host.Run("give Clover");
            host.Run("stage blackbeach");
            host.Run("give Hoof");
            // The Hoof grant comes from the last command, so waiting for it means the earlier
            // ones, including the stage change, have run; the delay leaves time for the journal to
            // record them.
            await client.Expect("pickup_granted", m => (string)m["item"]["id"] == "Hoof");
            await Task.Delay(600);

            // Sends one request, takes its reply, then pauses 1.1 seconds before the next request.
            async Task<JObject> Journal(object request)
            {
                await client.Send(request);
                var reply = await client.Expect("run_journal_response");
                await Task.Delay(1100);
                return reply;
            }

            var all = await Journal(new { type = "request_run_journal", request_id = "all" });
            Assert.Equal("all", (string)all["request_id"]);
            // Without include_snapshots, snapshot entries are left out.
            Assert.DoesNotContain(all["entries"], e => (string)e["severity"] == "snapshot");
            var firstSequence = (long)all["entries"][0]["sequence"];
            // since_sequence is exclusive: starting from the first entry's sequence drops exactly
            // that entry, so one fewer matches.
            var since = await Journal(new { type = "request_run_journal", since_sequence = firstSequence });
            Assert.Equal((int)all["matched_count"] - 1, (int)since["matched_count"]);
            // matched_count counts all four major entries while limit returns only the first two,
            // oldest first, and has_more reports the rest.
            var majors = await Journal(new { type = "request_run_journal", severities = new[] { "major" }, limit = 2 });
            Assert.Equal(new[] { "run_started", "stage_changed" }, majors["entries"].Select(e => (string)e["type"]));
            Assert.Equal(4, (int)majors["matched_count"]);
            Assert.True((bool)majors["has_more"]);
            // Filters combine: only stage 2 entries of the two named types, with snapshots
            // included so inventory_update entries can appear.
            var stageTwo = await Journal(new { type = "request_run_journal", stage_number = 2, event_types = new[] { "pickup_granted", "inventory_update" }, include_snapshots = true });
            Assert.Equal(new[] { "inventory_update", "pickup_granted" }, stageTwo["entries"].Select(e => (string)e["type"]).Distinct().OrderBy(t => t));
            Assert.All(stageTwo["entries"], e => Assert.Equal(2, (int)e["stage"]["number"]));
            // A negative limit returns no entries but still reports the full match count.
            var none = await Journal(new { type = "request_run_journal", limit = -5 });
            Assert.Empty(none["entries"]);
            Assert.Equal((int)all["matched_count"], (int)none["matched_count"]);
        }

        [Fact]
        public async Task ModdedItemsComeAsOneBatchWithIconsAndModVersions()
        {
            using var host = new GameHost();
            using var client = await host.Connect();
            await client.Send(new { type = "request_modded_items" });
            // The batch is bracketed: a start message with the total and per-mod counts, one
            // modded_item per item, then an end message with the number sent.
            var start = await client.Expect("modded_items_start");
            Assert.Equal(4, (int)start["count"]);
            Assert.Equal(new JObject { ["id"] = "ancient_relics", ["name"] = "Ancient Relics", ["version"] = "1.4.2", ["count"] = 4 }, start["mods"].Single(), JToken.EqualityComparer);
            var items = new JObject[4];
            for (var i = 0; i < 4; i++) items[i] = (JObject)(await client.Expect("modded_item"))["item"];
            Assert.Equal(new[] { "item_relic_of_force", "item_relic_of_time", "item_relic_shard", "equipment_relic_lantern" }, items.Select(i => (string)i["id"]));
            Assert.Equal(new[] { "Found in the ruins.", "It hums when held." }, items[0]["lore"].Values<string>());
            Assert.Equal("Ancient Relic", (string)items[1]["rarity"]);
            Assert.Equal("#ADBDFF", (string)items[1]["rarity_color"]);
            // Under the PNG format the file starts with the 0x89 P N G signature, and bytes 19 and
            // 23 are the low bytes of the IHDR width and height, so the icon is 48 by 48.
            var png = Convert.FromBase64String((string)items[2]["image_base64"]);
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png.Take(4));
            Assert.Equal(48, png[19]);
            Assert.Equal(48, png[23]);
            var end = await client.Expect("modded_items_end");
            Assert.True((bool)end["ok"]);
            Assert.Equal(4, (int)end["sent"]);
        }
    }
}
