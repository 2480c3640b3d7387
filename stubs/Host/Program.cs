// Stand-in for the game's executable. It does what BepInEx, Unity and the player do for the plugin:
// loads the plugins in DIR/BepInEx/plugins, runs the frames on one main thread, and turns each line typed
// on standard input into the player's action, printing one line of result. `quit` or the end of input
// closes the game.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using RoR2;
using UnityEngine;

internal static class Program
{
    private static int Main(string[] args)
    {
        string gameDir = null, content = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "content.json");
        for (var i = 0; i + 1 < args.Length; i += 2)
        {
            if (args[i] == "--game-dir") gameDir = args[i + 1];
            else if (args[i] == "--content") content = args[i + 1];
        }
        if (gameDir == null)
        {
            Console.Error.WriteLine("usage: mono Host.exe --game-dir DIR [--content FILE]");
            return 2;
        }
        Paths.SetGameRoot(gameDir);
        GameContent.Load(content);
        Chainloader.Start();

        var lines = new BlockingCollection<string>();
        new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null) lines.Add(line);
            lines.Add("quit");
        }) { IsBackground = true }.Start();

        while (true)
        {
            Engine.RunFrame();
            while (lines.TryTake(out var line))
            {
                if (line.Trim() == "quit")
                {
                    // Only the loaded plugins hear OnApplicationQuit and have their objects
                    // destroyed before the process exits, unlike Unity, which sends it to every
                    // active behaviour and then destroys every object.
                    foreach (var plugin in Chainloader.Plugins) Engine.Message(plugin, "OnApplicationQuit");
                    foreach (var plugin in Chainloader.Plugins) UnityEngine.Object.Destroy(plugin.gameObject);
                    Console.WriteLine("ok");
                    Environment.Exit(0);
                }
                if (line.Trim().Length == 0) continue;
                string result;
                try { result = Commands.Run(line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)); }
                catch (Exception e) { result = "error: " + e.Message; }
                Console.WriteLine(result);
            }
            Thread.Sleep(16);
        }
    }
}

/// <summary>The player's actions. Each calls the game's own logic and returns one line.</summary>
internal static class Commands
{
    public static string Run(string[] t)
    {
        var rest = t.Skip(1).ToArray();
        var ints = rest.Where(IsInt).Select(int.Parse).ToArray();
        var words = rest.Where(w => !IsInt(w)).ToArray();
        int P(int at = 0) => ints.Length > at ? ints[at] : 1;
        switch (t[0])
        {
            case "lobby":
                PreGameController.Open();
                return "ok";
            case "run":
                var opts = rest.Select(a => a.Split('=')).ToDictionary(a => a[0], a => a.Length > 1 ? a[1] : "");
                RoR2.Run.Begin(
                    opts.TryGetValue("players", out var names) ? names.Split(',') : new[] { "Player1" },
                    opts.TryGetValue("difficulty", out var d) ? (DifficultyIndex)Enum.Parse(typeof(DifficultyIndex), d, true) : DifficultyIndex.Normal,
                    opts.TryGetValue("artifacts", out var a) ? a.Split(',').Select(n => ArtifactCatalog.FindArtifactDef(n) ?? throw new ArgumentException("unknown artifact " + n)) : new ArtifactDef[0],
                    opts.TryGetValue("seed", out var seed) ? ulong.Parse(seed) : (ulong)new System.Random().Next());
                return "ok";
            case "stage":
                CurrentRun().AdvanceStage(SceneCatalog.FindSceneDef(Arg(t, 1)) ?? throw new ArgumentException("unknown scene " + t[1]));
                return "ok";
            case "gameover":
                CurrentRun().BeginGameOver(GameEndingCatalog.FindGameEndingDef(Arg(t, 1)) ?? throw new ArgumentException("unknown ending " + t[1]));
                return "ok";
            case "end":
                CurrentRun().EndRun();
                return "ok";
            case "give":
                var item = Item(Arg(t, 1));
                if (words.Contains("temp")) Master(P(1)).inventory.GiveItemTemp(item, ints.Length > 0 ? ints[0] : 1);
                else Master(P(1)).inventory.GiveItem(item, ints.Length > 0 ? ints[0] : 1);
                return "ok";
            case "equip":
                var equipment = EquipmentCatalog.FindEquipmentIndex(Arg(t, 1));
                if (equipment == EquipmentIndex.None) throw new ArgumentException("unknown equipment " + t[1]);
                Master(P()).inventory.SetEquipmentIndex(equipment);
                return "ok";
            case "money":
                Master(P(1)).GiveMoney((uint)ints[0]);
                return "ok";
            case "lunar":
                Master(P(1)).playerCharacterMasterController.networkUser.lunarCoins += (uint)ints[0];
                return "ok";
            case "buff":
                var buff = BuffCatalog.FindBuffIndex(Arg(t, 1));
                if (buff == BuffIndex.None) throw new ArgumentException("unknown buff " + t[1]);
                Body(P(1)).SetBuffCount(buff, ints[0]);
                return "ok";
            case "kill":
                Master(P(1)).GetComponent<RoR2.Stats.PlayerStatsComponent>().RecordKills(ints[0], 100, false);
                return "ok";
            case "die":
                CharacterBody attacker = null;
                var killer = words.FirstOrDefault(w => w != "fall" && w != "elite");
                if (ints.Length > 1) attacker = Body(ints[1]);
                else if (killer != null) attacker = InteractableSpawner.Monster(BodyPrefab(killer), words.Contains("elite"));
                Body(P()).healthComponent.Kill(attacker, words.Contains("fall"));
                return "ok";
            case "respawn":
                return Master(P()).Respawn().gameObject.GetInstanceID().ToString();
            case "transform":
                var from = Item(Arg(t, 1));
                var to = Item(Arg(t, 2));
                var moved = new Inventory.ItemTransformation { originalItemIndex = from, newItemIndex = to, maxToTransform = ints.Length > 0 ? ints[0] : 1 }
                    .TryTransform(Master(P(1)).inventory, out _);
                return moved ? "ok" : "error: nothing to transform";
            case "spawn":
                CurrentRun();
                var spawned = Spawn(Arg(t, 1), t.Skip(2).ToArray());
                // A multishop is used through its terminals, so their ids are what it prints.
                var shop = spawned.GetComponent<MultiShopController>();
                return shop != null ? string.Join(" ", shop.terminalGameObjectsList.Select(g => g.GetInstanceID())) : spawned.GetInstanceID().ToString();
            case "use":
                var go = Find(ints[0]);
                var purchase = go.GetComponent<PurchaseInteraction>() ?? throw new ArgumentException("nothing to use");
                if (words.Contains("fail")) go.GetComponent<ShrineChanceBehavior>()?.FailNextRoll();
                purchase.OnInteractionBegin(Body(P(1)).GetComponent<Interactor>());
                return "ok";
            case "pickup":
                // By id, or the newest pickup of that item on the ground.
                var pickup = IsInt(Arg(t, 1)) ? Find(ints[0]).GetComponent<GenericPickupController>()
                    : InstanceTracker.GetInstancesList<GenericPickupController>().LastOrDefault(p => PickupCatalog.GetPickupDef(p.pickupIndex)?.internalName == t[1]);
                if (pickup == null) throw new ArgumentException("no such pickup");
                pickup.AttemptGrant(Body(P(IsInt(t[1]) ? 1 : 0)));
                return "ok";
            case "scrap":
                var scrapper = Find(ints[0]).GetComponent<ScrapperController>() ?? throw new ArgumentException("not a scrapper");
                scrapper.Interact(Body(P(1)).GetComponent<Interactor>());
                scrapper.BeginScrapping(new UniquePickup(Pickup(words[0])));
                return "ok";
            case "teleporter":
                var tp = TeleporterInteraction.instance ?? throw new InvalidOperationException("no teleporter on this stage");
                if (Arg(t, 1) == "start") tp.BeginCharging();
                else tp.SetCharge(t[1] == "charged" ? 1f : float.Parse(t[1], CultureInfo.InvariantCulture));
                return "ok";
            case "defeat":
                (Find(ints[0]).GetComponent<BossGroup>() ?? throw new ArgumentException("not a boss group")).Defeat();
                return "ok";
            default:
                return "error: unknown command " + t[0];
        }
    }

    private static GameObject Spawn(string kind, string[] a)
    {
        switch (kind)
        {
            case "chest": return InteractableSpawner.Chest(Arg(a, 0), a.Length > 1 ? Pickup(a[1]) : PickupIndex.none);
            case "shop": return InteractableSpawner.Shop(Pickup(Arg(a, 0)));
            case "multishop": return InteractableSpawner.MultiShop(a.Select(n => (Pickup(n.TrimStart('?')), n.StartsWith("?"))));
            case "printer": return InteractableSpawner.Printer(Pickup(Arg(a, 0)));
            case "lunarpod": return InteractableSpawner.LunarPod(Pickup(Arg(a, 0)));
            case "drone": return InteractableSpawner.Drone(MasterCatalog.FindMasterPrefab(Arg(a, 0)) ?? throw new ArgumentException("unknown master " + a[0]));
            case "scrapper": return InteractableSpawner.Scrapper();
            case "shrine": return InteractableSpawner.Shrine(Arg(a, 0));
            case "newt": return InteractableSpawner.NewtAltar();
            case "voidcradle": return InteractableSpawner.VoidCradle();
            case "command": return InteractableSpawner.Command((ItemTier)Enum.Parse(typeof(ItemTier), Arg(a, 0), true));
            case "pickup": return InteractableSpawner.Pickup(Pickup(Arg(a, 0)));
            case "boss": return InteractableSpawner.Boss(BodyPrefab(Arg(a, 0)), a.Contains("elite"));
            default: throw new ArgumentException("unknown kind " + kind);
        }
    }

    private static bool IsInt(string s) => int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out _);
    private static string Arg(string[] t, int i) => t.Length > i ? t[i] : throw new ArgumentException("missing argument");
    private static RoR2.Run CurrentRun() => RoR2.Run.instance ?? throw new InvalidOperationException("no run");

    private static CharacterMaster Master(int player)
    {
        var players = PlayerCharacterMasterController.instances;
        if (player < 1 || player > players.Count) throw new ArgumentException("no player " + player);
        return players[player - 1].master;
    }

    private static CharacterBody Body(int player) => Master(player).GetBody() ?? throw new InvalidOperationException("player " + player + " has no body");

    private static ItemIndex Item(string name)
    {
        var item = ItemCatalog.FindItemIndex(name);
        return item != ItemIndex.None ? item : throw new ArgumentException("unknown item " + name);
    }

    private static PickupIndex Pickup(string name)
    {
        var pickup = PickupCatalog.FindPickupIndex(name);
        return pickup.isValid ? pickup : throw new ArgumentException("unknown item or equipment " + name);
    }

    private static GameObject BodyPrefab(string name) => BodyCatalog.FindBodyPrefab(name) ?? throw new ArgumentException("unknown body " + name);

    private static GameObject Find(int id)
    {
        var o = UnityEngine.Object.FindByInstanceID(id);
        return o as GameObject ?? (o as Component)?.gameObject ?? throw new ArgumentException("no object " + id);
    }
}
