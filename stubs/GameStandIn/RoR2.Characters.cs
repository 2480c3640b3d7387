// Stand-in for the game's runs and characters: the lobby, the run and its stages, players, masters,
// bodies, inventories, deaths, the run report and the player stat sheets. Plain state and the direct
// effects the plugin reads; no physics, AI or rendering.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using MonoMod.RuntimeDetour;
using RoR2.Skills;
using RoR2.Stats;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    /// <summary>
    /// Run.Begin must run first, since CharacterMaster.Spawn and CharacterBody.Spawn build on
    /// Run.instance. Player masters made in Begin last from stage to stage, while ClearStage
    /// destroys every stage object on AdvanceStage or EndRun. Masters, player controllers and stat
    /// components join static lists in Awake and leave them in OnDestroy, and RunReport and the
    /// stat pushes read those lists.
    /// </summary>
    public static class InstanceTracker
    {
        private static class Of<T> { public static readonly List<T> List = new List<T>(); }
        public static List<T> GetInstancesList<T>() => Of<T>.List;
        internal static void Add<T>(T item) => Of<T>.List.Add(item);
        internal static void Remove<T>(T item) => Of<T>.List.Remove(item);
    }

    public class PreGameController : MonoBehaviour
    {
        public static PreGameController instance { get; private set; }
        private void Awake() => instance = this;
        private void OnDestroy() { if (instance == this) instance = null; }

        /// <summary>Opens the character select lobby.</summary>
        public static void Open()
        {
            if (instance == null && Run.instance == null) new GameObject("PreGameController").AddComponent<PreGameController>();
        }
    }

    public class RunArtifactManager : MonoBehaviour
    {
        public static RunArtifactManager instance { get; private set; }
        internal readonly HashSet<ArtifactDef> enabled = new HashSet<ArtifactDef>();
        public bool IsArtifactEnabled(ArtifactDef def) => enabled.Contains(def);
        private void Awake() => instance = this;
        private void OnDestroy() { if (instance == this) instance = null; }
    }

    public class Run : MonoBehaviour
    {
        public static Run instance { get; private set; }
        public static event Action<Run> onRunStartGlobal;
        public static event Action<Run> onRunDestroyGlobal;
        public static event Action<Run, RunReport> onClientGameOverGlobal;

        public ulong seed;
        public GameModeIndex gameModeIndex;
        public DifficultyIndex selectedDifficulty = DifficultyIndex.Normal;
        public int stageClearCount;
        public int loopClearCount => stageClearCount / 5;
        internal System.Random rng;
        private double _startedAt;
        private readonly List<GameObject> _stageObjects = new List<GameObject>();

        /// <summary>
        /// This is wall time since Begin and is never paused, while the game's run stopwatch can be
        /// paused.
        /// </summary>
        public float GetRunStopwatch() => (float)(Time.realtimeSinceStartupAsDouble - _startedAt);

        public float difficultyCoefficient
        {
            get
            {
                // Easy scales the time term by 1, Normal by 2 and every other difficulty by 3.
                // Unlike the game, the player count adds nothing here. For Normal after 10 minutes
                // with one stage cleared: (1 + 0.0506 × 2 × 10) × 1.15 ≈ 2.314.
                var scale = selectedDifficulty == DifficultyIndex.Easy ? 1f : selectedDifficulty == DifficultyIndex.Normal ? 2f : 3f;
                return (1f + 0.0506f * scale * GetRunStopwatch() / 60f) * (float)Math.Pow(1.15, stageClearCount);
            }
        }

        /// <summary>Starts a run from the lobby: one player for each name, the first local.</summary>
        public static Run Begin(IList<string> players, DifficultyIndex difficulty, IEnumerable<ArtifactDef> artifacts, ulong seed)
        {
            if (instance != null) throw new InvalidOperationException("A run is already going.");
            if (PreGameController.instance != null) Destroy(PreGameController.instance.gameObject);
            NetworkServer.active = true;
            var go = new GameObject("Run");
            go.AddComponent<RunArtifactManager>().enabled.UnionWith(artifacts);
            var run = go.AddComponent<Run>();
            run.seed = seed;
            // The seed is cut to an int for System.Random, so rolls here do not follow the game's
            // own generator for the same seed.
            run.rng = new System.Random((int)seed);
            run.selectedDifficulty = difficulty;
            run._startedAt = Time.realtimeSinceStartupAsDouble;
            instance = run;
            var survivors = BodyCatalog.Prefabs.Where(p => p.GetComponent<CharacterBody>().isSurvivor).ToArray();
            for (var i = 0; i < players.Count; i++)
            {
                var master = new GameObject("PlayerMaster(Clone)");
                master.AddComponent<NetworkIdentity>();
                master.AddComponent<Inventory>();
                master.AddComponent<CharacterMaster>().bodyPrefab = survivors[i % survivors.Length];
                master.AddComponent<PlayerCharacterMasterController>().networkUser = new NetworkUser(players[i], (ulong)(76561198000000000L + i + 1), i == 0);
                master.AddComponent<PlayerStatsComponent>();
            }
            onRunStartGlobal?.Invoke(run);
            run.BeginStage(SceneCatalog.Defs.First(s => s.sceneType == SceneType.Stage));
            return run;
        }

        /// <summary>Clears the current stage and begins the next in scene.</summary>
        public void AdvanceStage(SceneDef scene)
        {
            stageClearCount++;
            foreach (var stats in PlayerStatsComponent.instancesList) stats.currentStats.PushStatValue(StatDef.totalStagesCompleted, 1);
            ClearStage();
            BeginStage(scene);
        }

        private void BeginStage(SceneDef scene)
        {
            SceneCatalog.current = scene;
            var stage = SpawnStageObject("Stage").AddComponent<Stage>();
            stage.sceneDef = scene;
            stage.gameObject.SetActive(true);
            if (scene.sceneType == SceneType.Stage) SpawnStageObject("Teleporter1(Clone)").AddComponent<TeleporterInteraction>().gameObject.SetActive(true);
            Stage.BeginServer(stage);
            // Every player, the dead too, gets a new body on each stage.
            foreach (var pcmc in PlayerCharacterMasterController.instances) pcmc.master.Respawn();
        }

        private void ClearStage()
        {
            foreach (var go in _stageObjects) Destroy(go);
            _stageObjects.Clear();
        }

        /// <summary>
        /// A new object that belongs to the current stage and goes with it. It starts inactive, as an
        /// instantiated prefab is until its components are in place; SetActive(true) wakes them.
        /// </summary>
        public GameObject SpawnStageObject(string name)
        {
            var go = new GameObject(name);
            go.SetActive(false);
            _stageObjects.Add(go);
            return go;
        }

        /// <summary>Ends the run with this ending and shows the run report.</summary>
        public void BeginGameOver(GameEndingDef ending)
        {
            StatManager.ForceUpdate();
            onClientGameOverGlobal?.Invoke(this, new RunReport(ending));
        }

        /// <summary>Leaves the run for the menu: the stage, the players and the run are destroyed.</summary>
        public void EndRun()
        {
            ClearStage();
            foreach (var pcmc in PlayerCharacterMasterController.instances.ToArray())
            {
                var body = pcmc.master.GetBody();
                if (body != null) Destroy(body.gameObject);
                Destroy(pcmc.gameObject);
            }
            foreach (var master in CharacterMaster.readOnlyInstancesList.ToArray()) Destroy(master.gameObject);
            Destroy(gameObject);
        }

        private void OnDestroy()
        {
            onRunDestroyGlobal?.Invoke(this);
            instance = null;
            SceneCatalog.current = null;
            NetworkServer.active = false;
        }
    }

    public class Stage : MonoBehaviour
    {
        public static event Action<Stage> onServerStageBegin;
        public SceneDef sceneDef;

        internal static void BeginServer(Stage stage) => onServerStageBegin?.Invoke(stage);
    }

    public class RunReport
    {
        public class PlayerInfo
        {
            public CharacterMaster master;
            public NetworkUser networkUser;
            public string name;
            public StatSheet statSheet;
            public bool isDead;
            public BodyIndex killerBodyIndex = BodyIndex.None;
        }

        private readonly PlayerInfo[] _players;
        public GameEndingDef gameEnding { get; }
        public int playerInfoCount => _players.Length;
        public PlayerInfo GetPlayerInfo(int i) => _players[i];

        public RunReport(GameEndingDef ending)
        {
            gameEnding = ending;
            _players = PlayerCharacterMasterController.instances.Select(p => new PlayerInfo
            {
                master = p.master, networkUser = p.networkUser, name = p.networkUser?.userName,
                statSheet = PlayerStatsComponent.FindMasterStatSheet(p.master)?.Copy(),
                isDead = p.master.GetBody() == null || !p.master.GetBody().healthComponent.alive,
                killerBodyIndex = p.master.killerBodyIndex
            }).ToArray();
        }
    }

    public struct NetworkUserId
    {
        public ulong value;
    }

    public struct NetworkPlayerName
    {
        private readonly string _name;
        public NetworkPlayerName(string name) { _name = name; }
        public string GetResolvedName() => _name;
    }

    public class NetworkUser
    {
        public NetworkUser(string userName, ulong id, bool local)
        {
            this.userName = userName;
            this.id = new NetworkUserId { value = id };
            localUser = local ? LocalUserManager.GetFirstLocalUser() : null;
        }

        public string userName { get; }
        public NetworkUserId id { get; }
        public LocalUser localUser { get; }
        public uint lunarCoins;
        public NetworkPlayerName GetNetworkPlayerName() => new NetworkPlayerName(userName);
    }

    public class PlayerCharacterMasterController : MonoBehaviour
    {
        private static readonly List<PlayerCharacterMasterController> List = new List<PlayerCharacterMasterController>();
        public static ReadOnlyCollection<PlayerCharacterMasterController> instances { get; } = List.AsReadOnly();
        public NetworkUser networkUser;
        public CharacterMaster master => GetComponent<CharacterMaster>();
        private void Awake() => List.Add(this);
        private void OnDestroy() => List.Remove(this);
    }

    public class MinionOwnership : MonoBehaviour
    {
        public CharacterMaster ownerMaster;
    }

    public class CharacterMaster : MonoBehaviour
    {
        private static readonly List<CharacterMaster> List = new List<CharacterMaster>();
        public static ReadOnlyCollection<CharacterMaster> readOnlyInstancesList { get; } = List.AsReadOnly();

        public GameObject bodyPrefab;
        public uint money;
        public uint voidCoins;
        internal BodyIndex killerBodyIndex = BodyIndex.None;
        private CharacterBody _body;

        public Inventory inventory => GetComponent<Inventory>();
        public PlayerCharacterMasterController playerCharacterMasterController => GetComponent<PlayerCharacterMasterController>();
        public MinionOwnership minionOwnership => GetComponent<MinionOwnership>();
        public CharacterBody GetBody() => _body ? _body : null;

        private void Awake() => List.Add(this);
        private void OnDestroy() => List.Remove(this);

        /// <summary>A new master from a master prefab, in the current stage.</summary>
        public static CharacterMaster Spawn(GameObject masterPrefab)
        {
            var go = Run.instance.SpawnStageObject(masterPrefab.name + "(Clone)");
            go.AddComponent<NetworkIdentity>();
            go.AddComponent<Inventory>();
            var master = go.AddComponent<CharacterMaster>();
            master.bodyPrefab = masterPrefab.GetComponent<CharacterMaster>().bodyPrefab;
            go.SetActive(true);
            return master;
        }

        /// <summary>Replaces this master's body with a new one from its body prefab.</summary>
        public CharacterBody Respawn()
        {
            if (_body) Destroy(_body.gameObject);
            _body = CharacterBody.Spawn(bodyPrefab, this);
            killerBodyIndex = BodyIndex.None;
            return _body;
        }

        public void GiveMoney(uint amount)
        {
            money += amount;
            GetComponent<PlayerStatsComponent>()?.currentStats.PushStatValue(StatDef.goldCollected, amount);
        }
    }

    public class Interactor : MonoBehaviour { }

    public class HealthComponent : MonoBehaviour
    {
        public float health, shield, barrier;
        public float combinedHealth => health + shield + barrier;
        public bool alive => health > 0f;
        public CharacterBody body => GetComponent<CharacterBody>();

        /// <summary>Kills this body: by a monster or player body, by a fall, or by nothing known.</summary>
        public void Kill(CharacterBody attacker, bool fall)
        {
            if (!alive) return;
            StatManager.ForceUpdate();
            health = shield = barrier = 0f;
            var victim = body;
            var report = new DamageReport
            {
                victimBody = victim, victimMaster = victim.master, attackerBody = attacker,
                attackerMaster = attacker != null ? attacker.master : null, isFallDamage = fall && attacker == null
            };
            if (victim.master != null)
            {
                victim.master.killerBodyIndex = attacker != null ? attacker.bodyIndex : BodyIndex.None;
                victim.master.GetComponent<PlayerStatsComponent>()?.currentStats.PushStatValue(StatDef.totalDeaths, 1);
            }
            if (report.attackerMaster != null) report.attackerMaster.GetComponent<PlayerStatsComponent>()?.RecordKills(1, 0, victim.isElite);
            GlobalEventManager.ServerDeath(report);
            Destroy(victim.gameObject);
        }
    }

    public class DamageReport
    {
        public CharacterBody victimBody, attackerBody;
        public CharacterMaster victimMaster, attackerMaster;
        public bool isFallDamage;
    }

    public static class GlobalEventManager
    {
        public static event Action<DamageReport> onCharacterDeathGlobal;
        internal static void ServerDeath(DamageReport report) => onCharacterDeathGlobal?.Invoke(report);
    }

    public class GenericSkill
    {
        public SkillFamily skillFamily;
        public int variantIndex;
        /// <summary>
        /// This is always the family's chosen variant. Skill overrides, such as those from items,
        /// never apply here as they can in the game.
        /// </summary>
        public SkillDef skillDef => skillFamily.variants[variantIndex].skillDef;
    }

    public class SkillLocator : MonoBehaviour
    {
        public GenericSkill primary, secondary, utility, special;
    }

    public class CharacterBody : MonoBehaviour
    {
        public static event Action<CharacterBody> onBodyStartGlobal;

        public BodyIndex bodyIndex = BodyIndex.None;
        public string baseNameToken, subtitleNameToken;
        public bool isSurvivor, isElite;
        public float baseMaxHealth = 100f, baseDamage = 12f;
        public float maxShield, regen = 1f, armor, attackSpeed = 1f, crit = 1f, critMultiplier = 2f, moveSpeed = 7f, level = 1f, cursePenalty = 1f;
        internal SkillFamily[] skillFamilies = Array.Empty<SkillFamily>();
        private BuffIndex[] activeBuffsList = Array.Empty<BuffIndex>();
        private int activeBuffsListCount;
        private readonly Dictionary<BuffIndex, int> _buffCounts = new Dictionary<BuffIndex, int>();

        public CharacterMaster master { get; private set; }
        public Inventory inventory => master != null ? master.inventory : null;
        public HealthComponent healthComponent => GetComponent<HealthComponent>();
        public SkillLocator skillLocator => GetComponent<SkillLocator>();
        /// <summary>
        /// Health grows by a fixed 30% and damage by 20% per level, so level 3 with a base of 100
        /// gives 160 health. No items or buffs enter, because nothing here recalculates stats the
        /// way the game does.
        /// </summary>
        public float maxHealth => baseMaxHealth + 0.3f * baseMaxHealth * (level - 1f);
        public float damage => baseDamage + 0.2f * baseDamage * (level - 1f);

        public string GetDisplayName() => Language.GetString(baseNameToken);
        public int GetBuffCount(BuffIndex buff) => _buffCounts.TryGetValue(buff, out var n) ? n : 0;

        public void SetBuffCount(BuffIndex buff, int count)
        {
            if (count > 0) _buffCounts[buff] = count;
            else _buffCounts.Remove(buff);
            activeBuffsList = _buffCounts.Keys.OrderBy(b => b).ToArray();
            activeBuffsListCount = activeBuffsList.Length;
        }

        private void Start() => onBodyStartGlobal?.Invoke(this);

        /// <summary>A new body from a body prefab, with its interactor, health and skills, for master (or none).</summary>
        public static CharacterBody Spawn(GameObject prefab, CharacterMaster master)
        {
            var go = Run.instance.SpawnStageObject(prefab.name + "(Clone)");
            go.AddComponent<NetworkIdentity>();
            go.AddComponent<Interactor>();
            var health = go.AddComponent<HealthComponent>();
            var skills = go.AddComponent<SkillLocator>();
            var body = go.AddComponent<CharacterBody>();
            var p = prefab.GetComponent<CharacterBody>();
            body.bodyIndex = p.bodyIndex;
            body.baseNameToken = p.baseNameToken;
            body.subtitleNameToken = p.subtitleNameToken;
            body.baseMaxHealth = p.baseMaxHealth;
            body.baseDamage = p.baseDamage;
            body.master = master;
            health.health = body.maxHealth;
            var slots = p.skillFamilies.Select(f => new GenericSkill { skillFamily = f }).ToArray();
            skills.primary = slots.ElementAtOrDefault(0);
            skills.secondary = slots.ElementAtOrDefault(1);
            skills.utility = slots.ElementAtOrDefault(2);
            skills.special = slots.ElementAtOrDefault(3);
            go.SetActive(true);
            return body;
        }
    }

    public class Inventory : MonoBehaviour
    {
        private const float TempItemLifetime = 60f;
        private readonly Dictionary<ItemIndex, int> _permanent = new Dictionary<ItemIndex, int>();
        private readonly Dictionary<ItemIndex, int> _temp = new Dictionary<ItemIndex, int>();
        private readonly Dictionary<ItemIndex, float> _tempGivenAt = new Dictionary<ItemIndex, float>();
        public readonly List<ItemIndex> itemAcquisitionOrder = new List<ItemIndex>();

        public EquipmentState currentEquipmentState { get; private set; } = EquipmentState.empty;
        public EquipmentIndex currentEquipmentIndex => currentEquipmentState.equipmentIndex;
        public EquipmentIndex alternateEquipmentIndex { get; private set; } = EquipmentIndex.None;

        private static int Count(Dictionary<ItemIndex, int> counts, ItemIndex i) => counts.TryGetValue(i, out var n) ? n : 0;
        public int GetItemCountPermanent(ItemIndex i) => Count(_permanent, i);
        public int GetItemCountTemp(ItemIndex i) => Count(_temp, i);
        // No action of the stand-in game channels items.
        public int GetItemCountChanneled(ItemIndex i) => 0;
        public int GetItemCountEffective(ItemIndex i) => GetItemCountPermanent(i) + GetItemCountTemp(i) + GetItemCountChanneled(i);
        public int GetItemCount(ItemIndex i) => GetItemCountEffective(i);
        public int GetTotalTempItemCount() => _temp.Values.Sum();

        /// <summary>How much of a temporary item's time is left, from 1 when given down to 0.</summary>
        public float GetTempItemDecayValue(ItemIndex i)
            => _tempGivenAt.TryGetValue(i, out var at) ? Math.Max(0f, 1f - (Time.unscaledTime - at) / TempItemLifetime) : 0f;

        public void GiveItem(ItemIndex itemIndex, int count) => HookTable.Call(typeof(Inventory), nameof(GiveItem), a =>
        {
            var self = (Inventory)a[0];
            self.Add(self._permanent, (ItemIndex)a[1], (int)a[2]);
            return null;
        }, this, itemIndex, count);

        public void GiveItemTemp(ItemIndex itemIndex, int count)
        {
            Add(_temp, itemIndex, count);
            _tempGivenAt[itemIndex] = Time.unscaledTime;
        }

        private void Add(Dictionary<ItemIndex, int> counts, ItemIndex i, int count)
        {
            if (count <= 0 || ItemCatalog.GetItemDef(i) == null) return;
            if (GetItemCountEffective(i) == 0 && !itemAcquisitionOrder.Contains(i)) itemAcquisitionOrder.Add(i);
            counts[i] = Count(counts, i) + count;
            GetComponent<PlayerStatsComponent>()?.currentStats.PushStatValue(StatDef.totalItemsCollected, count);
        }

        /// <summary>Takes up to count permanent items away; returns how many were taken.</summary>
        public int RemoveItem(ItemIndex i, int count)
        {
            var taken = Math.Min(count, GetItemCountPermanent(i));
            if (taken <= 0) return 0;
            _permanent[i] -= taken;
            if (GetItemCountEffective(i) == 0) itemAcquisitionOrder.Remove(i);
            return taken;
        }

        /// <summary>Equips into the active slot; what was there moves to the alternate slot.</summary>
        public void SetEquipmentIndex(EquipmentIndex index)
        {
            // The game's SetEquipmentIndex replaces only the active slot, but here the old
            // equipment moves to the alternate slot. An empty active slot leaves the alternate
            // slot as it was.
            if (currentEquipmentIndex != EquipmentIndex.None) alternateEquipmentIndex = currentEquipmentIndex;
            currentEquipmentState = new EquipmentState(index);
        }

        public struct ItemTransformation
        {
            public struct ItemStack
            {
                public ItemDef itemDef;
                public int stackSize;
            }

            public struct TryTransformResult
            {
                public object transformedObject;
                public bool forbidden;
                public ItemStack originalItemStack, transformedItemStack;
            }

            public static event Action<TryTransformResult> onItemTransformedServerGlobal;

            public ItemIndex originalItemIndex, newItemIndex;
            public int maxToTransform;

            /// <summary>Moves up to maxToTransform of the original item into the new one.</summary>
            public bool TryTransform(Inventory inventory, out TryTransformResult result)
            {
                result = default;
                var moved = inventory.RemoveItem(originalItemIndex, maxToTransform);
                if (moved <= 0 || ItemCatalog.GetItemDef(newItemIndex) == null) return false;
                inventory.Add(inventory._permanent, newItemIndex, moved);
                result = new TryTransformResult
                {
                    transformedObject = inventory,
                    originalItemStack = new ItemStack { itemDef = ItemCatalog.GetItemDef(originalItemIndex), stackSize = moved },
                    transformedItemStack = new ItemStack { itemDef = ItemCatalog.GetItemDef(newItemIndex), stackSize = moved }
                };
                onItemTransformedServerGlobal?.Invoke(result);
                return true;
            }
        }
    }

    public struct EquipmentState : IEquatable<EquipmentState>
    {
        public readonly EquipmentIndex equipmentIndex;
        public EquipmentState(EquipmentIndex index) { equipmentIndex = index; }
        public static readonly EquipmentState empty = new EquipmentState(EquipmentIndex.None);
        /// <summary>
        /// Equality looks only at the index, while the game's equipment state also carries charges
        /// and recharge time.
        /// </summary>
        public bool Equals(EquipmentState other) => other.equipmentIndex == equipmentIndex;
    }
}

namespace RoR2.Stats
{
    public class PlayerStatsComponent : MonoBehaviour
    {
        private static readonly List<PlayerStatsComponent> List = new List<PlayerStatsComponent>();
        public static ReadOnlyCollection<PlayerStatsComponent> instancesList { get; } = List.AsReadOnly();
        private float _timeAliveCountedTo = -1f;

        public StatSheet currentStats { get; } = new StatSheet();
        public CharacterMaster characterMaster => GetComponent<CharacterMaster>();
        public PlayerCharacterMasterController playerCharacterMasterController => GetComponent<PlayerCharacterMasterController>();

        public static StatSheet FindMasterStatSheet(CharacterMaster master) => master != null ? master.GetComponent<PlayerStatsComponent>()?.currentStats : null;

        private void Awake() => List.Add(this);

        private void OnDestroy() => HookTable.Call(typeof(PlayerStatsComponent), nameof(OnDestroy), a =>
        {
            List.Remove((PlayerStatsComponent)a[0]);
            return null;
        }, this);

        internal void UpdateTimeAlive()
        {
            var now = Time.unscaledTime;
            var body = characterMaster != null ? characterMaster.GetBody() : null;
            if (_timeAliveCountedTo >= 0f && body != null && body.healthComponent.alive)
                currentStats.PushStatValue(StatDef.totalTimeAlive, now - _timeAliveCountedTo);
            _timeAliveCountedTo = now;
            if (body != null) currentStats.SetStatValueMax(StatDef.highestLevel, body.level);
        }

        /// <summary>Kills by this player, each dealing damagePerKill.</summary>
        public void RecordKills(int kills, ulong damagePerKill, bool elite)
        {
            currentStats.PushStatValue(StatDef.totalKills, kills);
            if (elite) currentStats.PushStatValue(StatDef.totalEliteKills, kills);
            currentStats.PushStatValue(StatDef.totalDamageDealt, (double)damagePerKill * kills);
            if (kills > 0) currentStats.SetStatValueMax(StatDef.highestDamageDealt, damagePerKill);
        }
    }
}
