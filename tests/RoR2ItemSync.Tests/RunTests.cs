/*
 * End-to-end tests that drive a GameHost with text commands through Run and check the JSON
 * messages its connected clients receive. Each test makes its own host, connects a client, issues
 * commands, then awaits a message type with Expect. Some Expect calls pass a predicate, which
 * skips frames until one matches, because inventory_update frames may be sent before the last
 * command has taken effect. Spawn commands return an identifier that later pickup, scrap and
 * defeat commands take, and Run returning "ok" marks a command as accepted. The host and every
 * client are disposed by using declarations when each test ends.
 */
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace RoR2ItemSync.Tests
{
    public class RunTests
    {
        /// <summary>
        /// First throws when no player has the name, so a missing player fails the test here rather
        /// than later.
        /// </summary>
        private static JObject Player(JObject inventory, string name) => (JObject)inventory["players"].First(p => (string)p["display_name"] == name);
        /// <summary>
        /// Unlike Player, this returns null when no item has the id, so a missing item fails at the
        /// indexer that follows the call.
        /// </summary>
        private static JToken Item(JObject player, string id) => player["items"].FirstOrDefault(i => (string)i["id"] == id);

        [Fact]
        public async Task LobbyThenRunStartsWithItsSettings()
        {
            using var host = new GameHost();
            Assert.Equal("ok", host.Run("lobby"));
            // Off the main thread, the state is the one the last poll tick saw.
            await Task.Delay(700);
            using var client = await host.Connect();
            Assert.Equal("pregame", (string)(await client.Expect("hello"))["state"]);
            // One command sets every run option, and the checks trace them through: seed 42 comes
            // back as the string "42", Eclipse3 as the name "Eclipse (3)" with eclipse_level 3,
            // and two names as player_count 2.
            Assert.Equal("ok", host.Run("run players=Alice,Bob difficulty=Eclipse3 artifacts=Command seed=42"));
            var started = await client.Expect("run_started");
            Assert.Equal("42", (string)started["seed"]);
            Assert.Equal("ClassicRun", (string)started["game_mode"]);
            Assert.Equal("Eclipse (3)", (string)started["difficulty"]["name"]);
            Assert.Equal(3, (int)started["eclipse_level"]);
            Assert.Equal("Command", (string)started["artifacts"][0]["id"]);
            Assert.Equal(2, (int)started["player_count"]);
            // Only the length of run_id is checked, not its characters.
            Assert.Equal(32, ((string)started["run_id"]).Length);
            Assert.Equal("golemplains", (string)(await client.Expect("stage_changed"))["stage"]["scene_name"]);

            // A client joining mid-run gets the last inventory frame right after hello.
            await client.Expect("inventory_update");
            using var late = await host.Connect();
            Assert.Equal("in_run", (string)(await late.Expect("hello"))["state"]);
            // Next is used instead of Expect because the replay must be the very message after
            // hello, not any later one.
            var replay = await late.Next();
            Assert.Equal("inventory_update", (string)replay["type"]);
            // A matching run_id ties the replayed frame to this run.
            Assert.Equal((string)started["run_id"], (string)replay["run_id"]);
        }

        [Fact]
        public async Task LiveStateShowsEachPlayersInventoryStatsAndBuffs()
        {
            using var host = new GameHost();
            using var client = await host.Connect();
            host.Run("run players=Alice,Bob difficulty=Hard artifacts=Sacrifice");
            host.Run("give Behemoth 2");
            // The trailing "1 temp" yields temporary stacks on Alice, checked below as permanent 0
            // and temp 3.
            host.Run("give Syringe 3 1 temp");
            host.Run("equip Fruit");
            host.Run("equip Meteor");
            // The trailing 2 targets the second listed player, so the 120 gold shows up on Bob.
            host.Run("money 120 2");
            // Of the three buffs applied here, only bdWarbanner is expected in Alice's buff list
            // below.
            host.Run("buff bdWarbanner 2");
            host.Run("buff bdHiddenInvincibility 1");
            host.Run("buff bdCloakSpeed 1");
            // The predicate skips frames sent before the buff commands took effect.
            var update = await client.Expect("inventory_update", m => ((JArray)m["players"][0]["buffs"]).Count > 0);
            var alice = Player(update, "Alice");
            // Items are expected first, followed by both equipment, with Meteor listed ahead of
            // Fruit although Fruit was equipped first.
            Assert.Equal(new[] { "Behemoth", "Syringe", "Meteor", "Fruit" }, alice["items"].Select(i => (string)i["id"]));
            Assert.Equal(2, (int)Item(alice, "Behemoth")["count"]);
            var syringe = Item(alice, "Syringe");
            Assert.Equal(0, (int)syringe["permanent"]);
            Assert.Equal(3, (int)syringe["temp"]);
            // temp_decay is checked only as a range, not an exact value.
            Assert.InRange((float)syringe["temp_decay"], 0.5f, 1f);
            Assert.Equal("LunarEquipment", (string)Item(alice, "Meteor")["tier"]);
            Assert.Equal("bdWarbanner", (string)alice["buffs"].Single()["id"]);
            // Alice, the first listed player, is the local one; her survivor is Commando and Bob's
            // is Huntress.
            Assert.True((bool)alice["is_local"]);
            Assert.Equal("Commando", (string)alice["survivor"]["name"]);
            Assert.Equal(110f, (float)alice["stats"]["max_health"]);
            var bob = Player(update, "Bob");
            Assert.Equal(120, (int)bob["gold"]);
            Assert.Equal("Huntress", (string)bob["survivor"]["name"]);
            // The command said Hard, while the update reports the name Monsoon.
            Assert.Equal("Monsoon", (string)update["difficulty"]["name"]);
            Assert.Equal("Sacrifice", (string)update["artifacts"][0]["id"]);
            Assert.Equal(1, (int)update["stage"]["number"]);
            Assert.True((float)update["timer"]["run_seconds"] > 0);
        }

        [Fact]
        public async Task PickingUpAndGivingGrantPickups()
        {
            using var host = new GameHost();
            using var client = await host.Connect();
            host.Run("run players=Alice,Bob");
            // Each spawn returns an identifier that the pickup commands below refer to.
            var hoof = host.Run("spawn pickup Hoof");
            var fruit = host.Run("spawn pickup Fruit");
            // Waiting until both pickups are on the ground ensures they exist before they are
            // picked up.
            await client.Expect("inventory_update", m => m["world"]["ground_items"].Count() == 2);
            Assert.Equal("ok", host.Run($"pickup {hoof}"));
            var picked = await client.Expect("pickup_granted");
            Assert.Equal("pickup", (string)picked["source"]);
            Assert.Equal("Hoof", (string)picked["item"]["id"]);
            Assert.Equal("minor", (string)picked["severity"]);
            // The extra 2 makes the second player, Bob, pick up the equipment.
            Assert.Equal("ok", host.Run($"pickup {fruit} 2"));
            var equipment = await client.Expect("pickup_granted");
            Assert.True((bool)equipment["item"]["is_equipment"]);
            Assert.Equal("Bob", (string)equipment["player"]["display_name"]);
            // With no player given, the item goes to Alice, as the final item list confirms.
            Assert.Equal("ok", host.Run("give Clover"));
            var given = await client.Expect("pickup_granted");
            Assert.Equal("give_item", (string)given["source"]);
            Assert.Equal("major", (string)given["severity"]);
            Assert.Equal("legendary_pickup", (string)given["highlight_reason"]);
            // Fruit went to Bob, so once the ground is empty Alice holds exactly Hoof and Clover.
            var update = await client.Expect("inventory_update", m => m["world"]["ground_items"].Count() == 0 && m["players"][0]["items"].Count() == 2);
            Assert.Equal(new[] { "Hoof", "Clover" }, Player(update, "Alice")["items"].Select(i => (string)i["id"]));
        }

        [Fact]
        public async Task DeathsSayWhoKilledThePlayerAndRespawnsFollow()
        {
            using var host = new GameHost();
            using var client = await host.Connect();
            host.Run("run players=Alice,Bob");
            // The arguments give player 1, the killer body and an elite flag, all of which
            // reappear in killed_by.
            host.Run("die 1 LemurianBody elite");
            var died = await client.Expect("player_died");
            Assert.Equal("Alice", (string)died["player"]["display_name"]);
            // JToken equality compares the whole object, so any extra or missing field fails.
            Assert.Equal(new JObject { ["kind"] = "monster", ["body_name"] = "LemurianBody", ["name"] = "Lemurian", ["is_elite"] = true }, died["killed_by"], JToken.EqualityComparer);
            host.Run("die 2 fall");
            Assert.Equal("fall", (string)(await client.Expect("player_died"))["killed_by"]["kind"]);
            host.Run("respawn 1");
            Assert.Equal("Alice", (string)(await client.Expect("player_respawned"))["player"]["display_name"]);
            host.Run("respawn 2");
            Assert.Equal("Bob", (string)(await client.Expect("player_respawned"))["player"]["display_name"]);
            // A second number names a killing player instead of a monster; Bob's body is
            // HuntressBody.
            Assert.Equal("ok", host.Run("die 1 2"));
            var byPlayer = await client.Expect("player_died");
            Assert.Equal("player", (string)byPlayer["killed_by"]["kind"]);
            Assert.Equal("HuntressBody", (string)byPlayer["killed_by"]["body_name"]);
        }

        [Fact]
        public async Task TransformingAndScrappingMoveItems()
        {
            using var host = new GameHost();
            using var client = await host.Connect();
            host.Run("run");
            host.Run("give Syringe 5");
            // Two of the five Syringes are transformed, leaving three.
            Assert.Equal("ok", host.Run("transform Syringe Crowbar 2"));
            var transformed = await client.Expect("item_transformed");
            Assert.Equal("Syringe", (string)transformed["original_item"]["id"]);
            Assert.Equal(2, (int)transformed["original_item"]["count"]);
            Assert.Equal("Crowbar", (string)transformed["transformed_item"]["id"]);
            Assert.Equal("Common", (string)transformed["transformed_item"]["rarity"]);
            var scrapper = host.Run("spawn scrapper");
            // Scrapping takes the remaining three: 5 - 2 = 3 Syringes become 3 ScrapWhite.
            Assert.Equal("ok", host.Run($"scrap {scrapper} Syringe"));
            var scrapped = await client.Expect("scrapper_used");
            Assert.Equal(3, (int)scrapped["item"]["count"]);
            Assert.Equal("ScrapWhite", (string)scrapped["scrap"]["id"]);
            Assert.Equal(3, (int)scrapped["scrap"]["count"]);
            // The predicate waits for a frame that counts the scrapper and already holds the
            // scrap.
            var update = await client.Expect("inventory_update", m => m["world"]["specials"]["scrappers"].Value<int>() == 1
                && m["players"][0]["items"].Any(i => (string)i["id"] == "ScrapWhite"));
            // No Syringe remains after transforming two and scrapping three.
            Assert.Equal(new[] { "Crowbar", "ScrapWhite" }, update["players"][0]["items"].Select(i => (string)i["id"]));
        }

        [Fact]
        public async Task StagesLoopsTeleporterAndBossAreReported()
        {
            using var host = new GameHost();
            using var client = await host.Connect();
            host.Run("run");
            host.Run("teleporter start");
            await client.Expect("teleporter_activated");
            // The fraction given here is read back as charge_fraction with the state Charging.
            host.Run("teleporter 0.5");
            var boss = host.Run("spawn boss TitanBody elite");
            // The predicate waits for the first frame that has a boss.
            var update = await client.Expect("inventory_update", m => m["world"]["boss"].Type != JTokenType.Null);
            Assert.Equal("Charging", (string)update["world"]["teleporter"]["state"]);
            Assert.Equal(0.5f, (float)update["world"]["teleporter"]["charge_fraction"]);
            Assert.Equal("Stone Titan", (string)update["world"]["boss"]["name"]);
            Assert.Equal("Crisis Vaccine", (string)update["world"]["boss"]["subtitle"]);
            Assert.Equal("TitanBody", (string)update["world"]["boss"]["body_name"]);
            host.Run($"defeat {boss}");
            var defeated = await client.Expect("boss_defeated");
            // A single entry is expected for one elite TitanBody.
            Assert.Equal(new JObject { ["body_name"] = "TitanBody", ["count"] = 1, ["is_elite"] = true }, defeated["bosses"].Single(), JToken.EqualityComparer);
            host.Run("teleporter charged");
            await client.Expect("teleporter_charged");
            // Five stage commands after the first stage reach stage number 6, which is reported as
            // loop 1.
            foreach (var scene in new[] { "blackbeach", "goolake", "frozenwall", "dampcavesimple", "golemplains" }) host.Run("stage " + scene);
            var sixth = await client.Expect("stage_changed", m => (int)m["stage"]["number"] == 6);
            Assert.Equal(1, (int)sixth["stage"]["loop"]);
            Assert.Equal(1, (int)(await client.Expect("loop_started"))["loop"]);
            host.Run("stage bazaar");
            // The bazaar is reported as an interstitial stage.
            Assert.True((bool)(await client.Expect("stage_changed", m => (string)m["stage"]["scene_name"] == "bazaar"))["stage"]["is_interstitial"]);
        }

        [Fact]
        public async Task GameOverThenEndGivesTheOutcomeAndTheFinalSummary()
        {
            using var host = new GameHost();
            using var client = await host.Connect();
            host.Run("run players=Alice,Bob");
            host.Run("give Syringe 2");
            // The seven kills are credited to the first player, checked below.
            host.Run("kill 7");
            host.Run("die 2 LemurianBody");
            // gameover alone already sends a summary marked final, before end is run.
            host.Run("gameover StandardLoss");
            var report = await client.Expect("run_summary");
            Assert.Equal("run_report", (string)report["source"]);
            Assert.True((bool)report["final"]);
            var bob = report["players"].First(p => (string)p["display_name"] == "Bob");
            Assert.True((bool)bob["is_dead"]);
            // In the summary, killed_by is a plain display name, unlike the object in player_died.
            Assert.Equal("Lemurian", (string)bob["killed_by"]);
            Assert.Equal(7, (int)report["players"][0]["kills"]);
            host.Run("end");
            // end sends another final summary before run_ended.
            var final = await client.Expect("run_summary");
            Assert.True((bool)final["final"]);
            var ended = await client.Expect("run_ended");
            Assert.Equal("defeated", (string)ended["outcome"]);
            Assert.Equal(new JObject { ["name"] = "StandardLoss", ["is_win"] = false, ["text"] = "The planet has killed you." }, ended["ending"], JToken.EqualityComparer);
            // After the run ends, a journal request filtered to inventory_update matches nothing.
            await client.Send(new { type = "request_run_journal", event_types = new[] { "inventory_update" } });
            Assert.Equal(0, (int)(await client.Expect("run_journal_response"))["matched_count"]);
            // The wait lets a tick record the menu state before the pong reports it.
            await Task.Delay(700);
            await client.Send(new { type = "ping" });
            Assert.Equal("menu", (string)(await client.Expect("pong"))["state"]);
        }
    }
}
