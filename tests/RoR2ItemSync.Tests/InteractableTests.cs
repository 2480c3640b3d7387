/*
 * Drives a hosted game through text commands and checks the JSON messages a connected client
 * receives when players use chests, shops, printers, lunar pods, drones, newt altars and shrines.
 * Every test starts the same way: Start runs a two-player game and waits for the first
 * stage_changed, so later commands act on a live stage. Spawn commands return an id that later use
 * commands and the expected source_id strings refer to. Client.Expect waits for a message of a
 * type, optionally one matching a predicate, which lets tests skip inventory_update snapshots
 * until the world reaches the state under test.
 */
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace RoR2ItemSync.Tests
{
    public class InteractableTests
    {
        /// <summary>
        /// Returns both objects for the caller to dispose; the stage_changed wait comes after the
        /// run command so no spawn is issued before the stage exists.
        /// </summary>
        private static async Task<(GameHost host, Client client)> Start()
        {
            var host = new GameHost();
            var client = await host.Connect();
            host.Run("run players=Alice,Bob");
            await client.Expect("stage_changed");
            return (host, client);
        }

        [Fact]
        public async Task AChestOpensOnlyForABuyerWhoCanPayAndItsDropIsTracedBack()
        {
            var (host, client) = await Start();
            using (host) using (client)
            {
                // The trailing argument targets the second player, who gets only 10 gold, below
                // the small chest's cost of 25.
                host.Run("money 10 2");
                host.Run("money 100");
                var chest = host.Run("spawn chest Chest1 Syringe");
                // This attempt by the second player must be refused: 10 gold cannot pay 25, and
                // the checks below show his gold still at 10 and no chest_opened for him.
                host.Run($"use {chest} 2");
                host.Run($"use {chest}");
                var opened = await client.Expect("chest_opened");
                Assert.Equal("Alice", (string)opened["player"]["display_name"]);
                Assert.Equal(new JObject { ["kind"] = "small", ["cost"] = 25, ["tier"] = "Tier1" }, opened["chest"], JToken.EqualityComparer);
                // Alice pays the chest's cost, so 100 − 25 = 75 is left.
                Assert.Equal(75, (int)opened["balances_after"]["gold"]);
                Assert.Equal("Syringe", (string)opened["pickup"]["id"]);
                Assert.Equal($"chest:{chest}", (string)opened["source_id"]);
                // The drop lands on the ground rather than in an inventory, so wait for a snapshot
                // that lists a ground item.
                var ground = await client.Expect("inventory_update", m => m["world"]["ground_items"].Any());
                Assert.Equal(10, (int)ground["players"][1]["gold"]);
                // Picking up the dropped item keeps the chest as its source, so the grant can be
                // traced to the chest that produced it.
                Assert.Equal("ok", host.Run("pickup Syringe"));
                var granted = await client.Expect("pickup_granted");
                Assert.Equal($"chest:{chest}", (string)granted["source_id"]);
                // Only the one paid opening produced a chest_opened; the refused attempt left none
                // behind.
                Assert.Empty(client.Seen("chest_opened"));
            }
        }

        [Fact]
        public async Task PurchasesNameTheirSourceAndCurrency()
        {
            var (host, client) = await Start();
            using (host) using (client)
            {
                host.Run("money 200");
                host.Run("lunar 5");
                host.Run("give ScrapWhite 1");
                var shop = host.Run("spawn shop Hoof");
                // The ? prefix hides that slot's item, which is listed as ??? below, though
                // Feather still drops when that terminal is bought.
                var multishop = host.Run("spawn multishop Crowbar ?Feather Bandolier");
                var printer = host.Run("spawn printer Mushroom");
                var pod = host.Run("spawn lunarpod LunarDagger");
                var drone = host.Run("spawn drone Drone1Master");
                // Wait for the snapshot that already counts the spawned interactables; earlier
                // updates may predate them.
                var update = await client.Expect("inventory_update", m => m["world"]["shops_remaining"].Value<int>() == 1);
                Assert.Equal(new[] { "Crowbar", "???", "Bandolier" }, update["world"]["shop_items"].Select(i => (string)i["name"]));
                Assert.Equal(new JObject { ["body_name"] = "Drone1Body", ["name"] = "Gunner Drone", ["cost"] = 40 }, update["world"]["drones"].Single(), JToken.EqualityComparer);
                Assert.Equal(1, (int)update["world"]["specials"]["printers"]);

                host.Run($"use {shop}");
                Assert.Equal("shop", (string)(await client.Expect("purchase_made"))["purchase"]["source"]);
                // The multishop spawn answers with several space-separated ids; index 1 is the
                // hidden Feather terminal, as the final ground item list shows.
                host.Run($"use {multishop.Split(' ')[1]}");
                var bought = await client.Expect("purchase_made");
                Assert.Equal(new JObject { ["source"] = "multishop", ["cost"] = 25, ["currency"] = "gold" }, bought["purchase"], JToken.EqualityComparer);
                host.Run($"use {printer}");
                var printed = await client.Expect("purchase_made");
                // The printer is paid with one item, the ScrapWhite given earlier, which is why it
                // is missing from the inventory later.
                Assert.Equal(new JObject { ["source"] = "printer", ["cost"] = 1, ["currency"] = "items" }, printed["purchase"], JToken.EqualityComparer);
                host.Run($"use {pod}");
                var lunar = await client.Expect("purchase_made");
                // Two of the five lunar coins pay for the pod.
                Assert.Equal(new JObject { ["source"] = "lunar_pod", ["cost"] = 2, ["currency"] = "lunar" }, lunar["purchase"], JToken.EqualityComparer);
                host.Run($"use {drone}");
                var summoned = await client.Expect("purchase_made");
                Assert.Equal("Gunner Drone", (string)summoned["purchase"]["name"]);
                Assert.Equal("Drone1Body", (string)summoned["purchase"]["body_name"]);
                // 200 − 25 (shop) − 25 (multishop) − 40 (drone) = 110; the printer and pod are
                // paid in other currencies and leave gold alone.
                Assert.Equal(110, (int)summoned["balances_after"]["gold"]);

                var after = await client.Expect("inventory_update", m => m["world"]["minions"]["total"].Value<int>() == 1);
                Assert.Equal(0, (int)after["world"]["shops_remaining"]);
                Assert.Equal("Alice", (string)after["world"]["minions"]["by_owner"][0]["owner_display_name"]);
                Assert.Equal("Drone1Body", (string)after["world"]["minions"]["by_owner"][0]["bots"][0]["body_name"]);
                Assert.DoesNotContain(after["players"][0]["items"], i => (string)i["id"] == "ScrapWhite");
                // Every bought item lands on the ground in purchase order, while the drone appears
                // only as a minion owned by Alice.
                Assert.Equal(new[] { "Hoof", "Feather", "Mushroom", "LunarDagger" }, after["world"]["ground_items"].Select(i => (string)i["id"]));
            }
        }

        [Fact]
        public async Task TheNewtAltarIsReported()
        {
            var (host, client) = await Start();
            using (host) using (client)
            {
                var newt = host.Run("spawn newt");
                host.Run($"use {newt}");
                // Unpaid: a fresh scan after the use still finds the altar, and no event came.
                await client.Send(new { type = "request_world_state" });
                await client.Expect("inventory_update", m => m["world"]["specials"]["newt_altars"].Value<int>() == 1);
                Assert.Empty(client.Seen("newt_altar_used"));
                // With one lunar coin the second use is accepted and reported for Alice.
                host.Run("lunar 1");
                host.Run($"use {newt}");
                Assert.Equal("Alice", (string)(await client.Expect("newt_altar_used"))["player"]["display_name"]);
            }
        }

        [Fact]
        public async Task ShrinesReportEachUse()
        {
            var (host, client) = await Start();
            using (host) using (client)
            {
                host.Run("money 100");
                host.Run("lunar 1");
                var chance = host.Run("spawn shrine chance");
                // The extra arguments pick the first player and force a failed roll; a failure is
                // still reported, with its cost of 17.
                host.Run($"use {chance} 1 fail");
                var failed = await client.Expect("shrine_used");
                Assert.Equal(new JObject { ["kind"] = "chance", ["cost"] = 17, ["outcome"] = "fail" }, failed["shrine"], JToken.EqualityComparer);
                // A second use costs 23, more than the first; 17 + 23 = 40 of the 100 gold covers
                // both.
                host.Run($"use {chance}");
                var won = await client.Expect("shrine_used");
                Assert.Equal("success", (string)won["shrine"]["outcome"]);
                Assert.Equal(23, (int)won["shrine"]["cost"]);
                Assert.Equal($"shrine:{chance}", (string)won["source_id"]);
                Assert.Equal("Tier1", (string)won["pickup"]["tier"]);
                // Spawn and use in one line: the inner Run returns the new shrine's id.
                host.Run($"use {host.Run("spawn shrine blood")}");
                var blood = await client.Expect("shrine_used");
                Assert.Equal("blood", (string)blood["shrine"]["kind"]);
                Assert.Equal(110, (int)blood["shrine"]["gold_gained"]);
                // Each of these kinds reports a shrine_used whose kind echoes the spawn argument.
                foreach (var kind in new[] { "combat", "order", "woods", "compulsion", "descent", "malice", "endowment" })
                {
                    var shrine = host.Run("spawn shrine " + kind);
                    host.Run($"use {shrine}");
                    Assert.Equal(kind, (string)(await client.Expect("shrine_used"))["shrine"]["kind"]);
                }
                // The mountain shrine gets its own event type carrying a stack count instead of a
                // shrine_used.
                host.Run($"use {host.Run("spawn shrine mountain")}");
                Assert.Equal(1, (int)(await client.Expect("shrine_mountain_activated"))["stack_count"]);
                // Shrine payments never show up as purchases.
                Assert.Empty(client.Seen("purchase_made"));
            }
        }

        [Fact]
        public async Task TheWorldBlockCountsWhatIsLeftAndANewStageClearsIt()
        {
            var (host, client) = await Start();
            using (host) using (client)
            {
                host.Run("money 100");
                // Five chest spawns, one of them an equipment barrel; together with the void
                // cradle the world counts six kinds but five chests remaining, and the barrel also
                // in its own count.
                foreach (var chest in new[] { "Chest1", "Chest2", "GoldChest", "LunarChest", "EquipmentBarrel" }) host.Run($"spawn chest {chest}");
                host.Run("spawn voidcradle");
                host.Run("spawn scrapper");
                host.Run("spawn command Tier3");
                host.Run("spawn newt");
                host.Run("spawn shrine cleanse");
                var woods = host.Run("spawn shrine woods");
                // Using woods once leaves it one use, while the cleanse shrine reports null uses
                // left; the predicate waits until both shrines are in the snapshot.
                host.Run($"use {woods}");
                await client.Send(new { type = "request_world_state" });
                var world = (await client.Expect("inventory_update", m => m["world"]["shrines"].Count() == 2))["world"];
                Assert.Equal(5, (int)world["chests_remaining"]);
                Assert.Equal(1, (int)world["equipment_barrels_remaining"]);
                Assert.Equal(new JObject { ["small"] = 1, ["large"] = 1, ["legendary"] = 1, ["lunar"] = 1, ["equipment"] = 1, ["void"] = 1 }, world["chests_by_kind"], JToken.EqualityComparer);
                Assert.Equal(new JObject { ["newt_altars"] = 1, ["lunar_pods"] = 1, ["scrappers"] = 1, ["void_cradles"] = 1, ["printers"] = 0 }, world["specials"], JToken.EqualityComparer);
                Assert.Equal("Tier3", (string)world["command_items"].Single()["tier"]);
                Assert.Equal(JTokenType.Null, world["shrines"].First(s => (string)s["kind"] == "cleanse")["uses_left"].Type);
                Assert.Equal(1, (int)world["shrines"].First(s => (string)s["kind"] == "woods")["uses_left"]);

                // A new stage must empty the world block; the delay lets the stage switch land
                // before the fresh request, and the predicate skips any stage 1 snapshot still
                // arriving.
                host.Run("stage blackbeach");
                await Task.Delay(100);
                await client.Send(new { type = "request_world_state" });
                var cleared = (await client.Expect("inventory_update", m => (int)m["stage"]["number"] == 2 && !m["world"]["shrines"].Any()))["world"];
                Assert.Equal(0, (int)cleared["chests_remaining"]);
                Assert.Empty(cleared["chests_by_kind"]);
                Assert.Empty(cleared["command_items"]);
            }
        }
    }
}
