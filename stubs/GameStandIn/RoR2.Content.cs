// Stand-in for the game's content: definitions, catalogs, language, content packs, skills, stats,
// achievements and the local user, all filled from the stand-in game's content file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using Newtonsoft.Json.Linq;
using RoR2.ContentManagement;
using RoR2.ExpansionManagement;
using RoR2.Skills;
using RoR2.Stats;
using UnityEngine;

namespace RoR2
{
    public enum ItemIndex { None = -1 }
    public enum EquipmentIndex { None = -1 }
    public enum BuffIndex { None = -1 }
    public enum BodyIndex { None = -1 }
    public enum ArtifactIndex { None = -1 }
    public enum GameModeIndex { Invalid = -1 }
    public enum ItemTier { Tier1, Tier2, Tier3, Lunar, Boss, NoTier, VoidTier1, VoidTier2, VoidTier3, VoidBoss, AssignedAtRuntime }
    public enum ItemTag { Any, Damage, Healing, Utility, OnKillEffect, EquipmentRelated, SprintRelated, AIBlacklist, Scrap, WorldUnique }
    public enum SceneType { Invalid = -1, Stage, Menu, Intermission, Cutscene, UntimedStage }
    public enum DifficultyIndex { Invalid = -1, Easy, Normal, Hard, Eclipse1, Eclipse2, Eclipse3, Eclipse4, Eclipse5, Eclipse6, Eclipse7, Eclipse8 }

    public class ItemDef : UnityEngine.Object
    {
        public ItemIndex itemIndex;
        public ItemTier tier;
        public bool hidden;
        public string nameToken, pickupToken, descriptionToken, loreToken;
        public ItemTag[] tags = Array.Empty<ItemTag>();
        public ExpansionDef requiredExpansion;
        public Sprite pickupIconSprite;
        public Texture pickupIconTexture;
    }

    public class EquipmentDef : UnityEngine.Object
    {
        public EquipmentIndex equipmentIndex;
        public bool isLunar;
        public string nameToken, pickupToken, descriptionToken, loreToken;
        public ColorCatalog.ColorIndex colorIndex;
        public ExpansionDef requiredExpansion;
        public Sprite pickupIconSprite;
        public Texture pickupIconTexture;
    }

    public class ItemTierDef : UnityEngine.Object
    {
        public ColorCatalog.ColorIndex colorIndex;
    }

    public class BuffDef : UnityEngine.Object
    {
        public BuffIndex buffIndex;
        public bool isHidden, isDebuff;
        public Sprite iconSprite;
    }

    public class SceneDef : UnityEngine.Object
    {
        public string cachedName, nameToken;
        public SceneType sceneType;
    }

    public class DifficultyDef
    {
        public string nameToken;
    }

    public class ArtifactDef : UnityEngine.Object
    {
        public string cachedName, nameToken;
    }

    public class GameEndingDef : UnityEngine.Object
    {
        public bool isWin;
        public string cachedName, endingTextToken;
    }

    public class AchievementDef
    {
        public string identifier, nameToken, descriptionToken;
    }

    public static class ColorCatalog
    {
        public enum ColorIndex { None, Tier1Item, Tier2Item, Tier3Item, LunarItem, BossItem, VoidItem, Equipment, LunarCoin }
        internal static readonly Dictionary<ColorIndex, Color> Colors = new Dictionary<ColorIndex, Color>();
        public static Color GetColor(ColorIndex index) => Colors.TryGetValue(index, out var c) ? c : new Color(1, 1, 1);
    }

    public static class ItemCatalog
    {
        internal static readonly List<ItemDef> Defs = new List<ItemDef>();
        public static int itemCount => Defs.Count;
        public static ItemDef GetItemDef(ItemIndex index) => (int)index >= 0 && (int)index < Defs.Count ? Defs[(int)index] : null;
        public static ItemIndex FindItemIndex(string name) => Defs.FirstOrDefault(d => d.name == name)?.itemIndex ?? ItemIndex.None;
    }

    public static class EquipmentCatalog
    {
        internal static readonly List<EquipmentDef> Defs = new List<EquipmentDef>();
        public static int equipmentCount => Defs.Count;
        public static EquipmentDef GetEquipmentDef(EquipmentIndex index) => (int)index >= 0 && (int)index < Defs.Count ? Defs[(int)index] : null;
        public static EquipmentIndex FindEquipmentIndex(string name) => Defs.FirstOrDefault(d => d.name == name)?.equipmentIndex ?? EquipmentIndex.None;
    }

    public static class ItemTierCatalog
    {
        internal static readonly Dictionary<ItemTier, ItemTierDef> Defs = new Dictionary<ItemTier, ItemTierDef>();
        public static ItemTierDef GetItemTierDef(ItemTier tier) => Defs.TryGetValue(tier, out var d) ? d : null;
    }

    public static class BuffCatalog
    {
        internal static readonly List<BuffDef> Defs = new List<BuffDef>();
        public static BuffDef GetBuffDef(BuffIndex index) => (int)index >= 0 && (int)index < Defs.Count ? Defs[(int)index] : null;
        public static BuffIndex FindBuffIndex(string name) => Defs.FirstOrDefault(d => d.name == name)?.buffIndex ?? BuffIndex.None;
    }

    public static class BodyCatalog
    {
        internal static readonly List<GameObject> Prefabs = new List<GameObject>();
        public static CharacterBody GetBodyPrefabBodyComponent(BodyIndex index)
            => (int)index >= 0 && (int)index < Prefabs.Count ? Prefabs[(int)index].GetComponent<CharacterBody>() : null;
        public static GameObject FindBodyPrefab(string name) => Prefabs.FirstOrDefault(p => p.name == name);
    }

    public static class MasterCatalog
    {
        internal static readonly List<GameObject> Prefabs = new List<GameObject>();
        public static GameObject FindMasterPrefab(string name) => Prefabs.FirstOrDefault(p => p.name == name);
    }

    public static class SceneCatalog
    {
        internal static readonly List<SceneDef> Defs = new List<SceneDef>();
        internal static SceneDef current;
        public static SceneDef GetSceneDefForCurrentScene() => current;
        public static SceneDef FindSceneDef(string name) => Defs.FirstOrDefault(d => d.cachedName == name);
    }

    public static class DifficultyCatalog
    {
        public static DifficultyDef GetDifficultyDef(DifficultyIndex index)
        {
            if (index == DifficultyIndex.Invalid) return null;
            var name = index.ToString().ToUpperInvariant();
            return new DifficultyDef { nameToken = "DIFFICULTY_" + name + "_NAME" };
        }
    }

    public static class GameModeCatalog
    {
        public static string GetGameModeName(GameModeIndex index) => (int)index == 0 ? "ClassicRun" : null;
    }

    public static class ArtifactCatalog
    {
        internal static readonly List<ArtifactDef> Defs = new List<ArtifactDef>();
        public static int artifactCount => Defs.Count;
        public static ArtifactDef GetArtifactDef(ArtifactIndex index) => (int)index >= 0 && (int)index < Defs.Count ? Defs[(int)index] : null;
        public static ArtifactDef FindArtifactDef(string name) => Defs.FirstOrDefault(d => d.cachedName.Equals(name, StringComparison.OrdinalIgnoreCase));
    }

    public static class GameEndingCatalog
    {
        internal static readonly List<GameEndingDef> Defs = new List<GameEndingDef>();
        public static GameEndingDef FindGameEndingDef(string name) => Defs.FirstOrDefault(d => d.cachedName == name);
    }

    public static class AchievementManager
    {
        internal static readonly List<AchievementDef> Defs = new List<AchievementDef>();
        public static IEnumerable<AchievementDef> allAchievementDefs => Defs;
    }

    public class Language
    {
        private readonly Dictionary<string, string> _strings;
        private Language(Dictionary<string, string> strings) { _strings = strings; }
        public static Language currentLanguage { get; private set; } = new Language(new Dictionary<string, string>());

        public static string GetString(string token)
        {
            if (token == null) return null;
            return currentLanguage._strings.TryGetValue(token, out var s) ? s : token;
        }

        internal static void Use(Dictionary<string, string> strings) => currentLanguage = new Language(strings);
    }

    /// <summary>The stand-in game's content, read from its content file at start.</summary>
    public static class GameContent
    {
        public static void Load(string path)
        {
            var root = JObject.Parse(File.ReadAllText(path));
            Application.version = (string)root["version"] ?? "";
            foreach (var p in (JObject)root["colors"])
                ColorCatalog.Colors[(ColorCatalog.ColorIndex)Enum.Parse(typeof(ColorCatalog.ColorIndex), p.Key)] = ParseColor((string)p.Value);
            foreach (var t in root["itemTiers"])
            {
                var tier = (ItemTier)(int)t["index"];
                ItemTierCatalog.Defs[tier] = new ItemTierDef
                {
                    name = (string)t["name"], colorIndex = ParseEnum<ColorCatalog.ColorIndex>(t["color"])
                };
            }
            var expansions = root["expansions"].ToDictionary(e => (string)e["name"], e => new ExpansionDef { name = (string)e["name"], nameToken = (string)e["token"] });
            foreach (var pack in root["packs"])
            {
                var atlasSize = (int?)pack["atlas"] ?? 0;
                var atlas = atlasSize > 0 ? new Texture2D(atlasSize, atlasSize) : null;
                var expansion = pack["expansion"] != null ? expansions[(string)pack["expansion"]] : null;
                var content = new ContentPack { identifier = (string)pack["identifier"] };
                var cell = 0;
                foreach (var i in pack["items"] ?? new JArray())
                {
                    var def = new ItemDef
                    {
                        name = (string)i["name"], itemIndex = (ItemIndex)ItemCatalog.Defs.Count, tier = ParseTier(i["tier"]),
                        hidden = (bool?)i["hidden"] ?? false, requiredExpansion = expansion,
                        tags = (i["tags"] ?? new JArray()).Select(ParseEnum<ItemTag>).ToArray()
                    };
                    SetTokens("ITEM_", def.name, out def.nameToken, out def.pickupToken, out def.descriptionToken, out def.loreToken);
                    var color = i["color"] != null ? ParseColor((string)i["color"]) : ColorCatalog.GetColor(ItemTierCatalog.GetItemTierDef(def.tier)?.colorIndex ?? default);
                    def.pickupIconSprite = Icon(color, (int?)i["icon"] ?? 64, atlas, ref cell);
                    ItemCatalog.Defs.Add(def);
                    content.itemDefs.Add(def);
                }
                foreach (var e in pack["equipment"] ?? new JArray())
                {
                    var def = new EquipmentDef
                    {
                        name = (string)e["name"], equipmentIndex = (EquipmentIndex)EquipmentCatalog.Defs.Count, isLunar = (bool?)e["lunar"] ?? false,
                        requiredExpansion = expansion
                    };
                    def.colorIndex = def.isLunar ? ColorCatalog.ColorIndex.LunarItem : ColorCatalog.ColorIndex.Equipment;
                    SetTokens("EQUIPMENT_", def.name, out def.nameToken, out def.pickupToken, out def.descriptionToken, out def.loreToken);
                    def.pickupIconSprite = Icon(ColorCatalog.GetColor(def.colorIndex), (int?)e["icon"] ?? 64, atlas, ref cell);
                    EquipmentCatalog.Defs.Add(def);
                    content.equipmentDefs.Add(def);
                }
                ContentManager.Packs.Add(content);
                // A modded pack comes with the plugin that adds it, installed beside this one.
                if (pack["plugin"] is JObject plugin)
                    Chainloader.PluginInfos[(string)plugin["guid"]] = new PluginInfo
                    {
                        Metadata = new BepInPlugin((string)plugin["guid"], (string)plugin["name"], (string)plugin["version"])
                    };
            }
            foreach (var b in root["buffs"])
            {
                BuffCatalog.Defs.Add(new BuffDef
                {
                    name = (string)b["name"], buffIndex = (BuffIndex)BuffCatalog.Defs.Count, isHidden = (bool?)b["hidden"] ?? false,
                    isDebuff = (bool?)b["debuff"] ?? false, iconSprite = (bool?)b["icon"] ?? true ? new Sprite() : null
                });
            }
            var skills = root["skills"].ToDictionary(s => (string)s["name"], s => new SkillDef { skillName = (string)s["name"], skillNameToken = (string)s["token"] });
            foreach (var b in root["bodies"])
            {
                var prefab = new GameObject((string)b["name"]);
                prefab.SetActive(false);
                var body = prefab.AddComponent<CharacterBody>();
                body.bodyIndex = (BodyIndex)BodyCatalog.Prefabs.Count;
                body.baseNameToken = (string)b["token"];
                body.subtitleNameToken = (string)b["subtitle"];
                body.isSurvivor = (bool?)b["survivor"] ?? false;
                body.baseMaxHealth = (float?)b["health"] ?? 100f;
                body.baseDamage = (float?)b["damage"] ?? 12f;
                body.skillFamilies = (b["skills"] ?? new JArray()).Select(f => new SkillFamily
                {
                    variants = f.Select(s => new SkillFamily.Variant { skillDef = skills[(string)s] }).ToArray()
                }).ToArray();
                BodyCatalog.Prefabs.Add(prefab);
            }
            foreach (var m in root["masters"])
            {
                var prefab = new GameObject((string)m["name"]);
                prefab.SetActive(false);
                prefab.AddComponent<CharacterMaster>().bodyPrefab = BodyCatalog.FindBodyPrefab((string)m["body"]);
                MasterCatalog.Prefabs.Add(prefab);
            }
            foreach (var s in root["scenes"])
                SceneCatalog.Defs.Add(new SceneDef
                {
                    name = (string)s["name"], cachedName = (string)s["name"], nameToken = (string)s["token"], sceneType = ParseEnum<SceneType>(s["type"])
                });
            foreach (var a in root["artifacts"])
                ArtifactCatalog.Defs.Add(new ArtifactDef
                {
                    name = (string)a["name"], cachedName = (string)a["name"],
                    nameToken = "ARTIFACT_" + ((string)a["name"]).ToUpperInvariant() + "_NAME"
                });
            foreach (var e in root["endings"])
                GameEndingCatalog.Defs.Add(new GameEndingDef
                {
                    name = (string)e["name"], cachedName = (string)e["name"], isWin = (bool)e["win"], endingTextToken = (string)e["text"]
                });
            foreach (var a in root["achievements"])
            {
                var id = (string)a["id"];
                AchievementManager.Defs.Add(new AchievementDef
                {
                    identifier = id, nameToken = "ACHIEVEMENT_" + id.ToUpperInvariant() + "_NAME", descriptionToken = "ACHIEVEMENT_" + id.ToUpperInvariant() + "_DESCRIPTION"
                });
                if ((bool?)a["unlocked"] ?? false) UserProfile.Unlocked.Add(id);
            }
            Language.Use(((JObject)root["language"]).Properties().ToDictionary(p => p.Name, p => (string)p.Value));
            PickupCatalog.Build();
        }

        private static void SetTokens(string prefix, string name, out string nameToken, out string pickup, out string desc, out string lore)
        {
            var key = prefix + name.ToUpperInvariant();
            nameToken = key + "_NAME";
            pickup = key + "_PICKUP";
            desc = key + "_DESC";
            lore = key + "_LORE";
        }

        /// <summary>A blank icon of one colour: its own texture, or the next cell of the pack's shared atlas.</summary>
        private static Sprite Icon(Color color, int size, Texture2D atlas, ref int cell)
        {
            if (atlas == null)
            {
                var tex = new Texture2D(size, size);
                tex.Fill(color);
                return new Sprite { texture = tex, textureRect = new Rect(0, 0, size, size) };
            }
            var perRow = atlas.width / size;
            var rect = new Rect(cell % perRow * size, cell / perRow * size, size, size);
            cell++;
            var c = (Color32)color;
            for (var y = (int)rect.y; y < rect.y + size; y++)
            for (var x = (int)rect.x; x < rect.x + size; x++)
            {
                var i = (y * atlas.width + x) * 4;
                atlas.pixels[i] = c.r; atlas.pixels[i + 1] = c.g; atlas.pixels[i + 2] = c.b; atlas.pixels[i + 3] = c.a;
            }
            atlas.Apply();
            return new Sprite { texture = atlas, textureRect = rect };
        }

        private static ItemTier ParseTier(JToken t) => t.Type == JTokenType.Integer ? (ItemTier)(int)t : ParseEnum<ItemTier>(t);
        private static T ParseEnum<T>(JToken t) => (T)Enum.Parse(typeof(T), (string)t);

        private static Color ParseColor(string hex)
        {
            float Channel(int at) => int.Parse(hex.Substring(at, 2), NumberStyles.HexNumber) / 255f;
            return new Color(Channel(1), Channel(3), Channel(5));
        }
    }

    public struct PickupIndex
    {
        public readonly int value;
        public PickupIndex(int value) { this.value = value; }
        public static readonly PickupIndex none = new PickupIndex(-1);
        public bool isValid => value >= 0 && value < PickupCatalog.Defs.Count;
        public static bool operator ==(PickupIndex a, PickupIndex b) => a.value == b.value;
        public static bool operator !=(PickupIndex a, PickupIndex b) => a.value != b.value;
        public override bool Equals(object obj) => obj is PickupIndex p && p.value == value;
        public override int GetHashCode() => value;
    }

    public struct UniquePickup
    {
        public PickupIndex pickupIndex;
        public UniquePickup(PickupIndex pickupIndex) { this.pickupIndex = pickupIndex; }
    }

    public class PickupDef
    {
        public PickupIndex pickupIndex;
        public ItemIndex itemIndex = ItemIndex.None;
        public EquipmentIndex equipmentIndex = EquipmentIndex.None;
        public ItemTier itemTier = ItemTier.NoTier;
        public string nameToken;
        public string internalName;
    }

    /// <summary>One pickup for each item, then one for each equipment.</summary>
    public static class PickupCatalog
    {
        internal static readonly List<PickupDef> Defs = new List<PickupDef>();

        internal static void Build()
        {
            Defs.Clear();
            foreach (var d in ItemCatalog.Defs)
                Defs.Add(new PickupDef { pickupIndex = new PickupIndex(Defs.Count), itemIndex = d.itemIndex, itemTier = d.tier, nameToken = d.nameToken, internalName = d.name });
            foreach (var d in EquipmentCatalog.Defs)
                Defs.Add(new PickupDef { pickupIndex = new PickupIndex(Defs.Count), equipmentIndex = d.equipmentIndex, nameToken = d.nameToken, internalName = d.name });
        }

        public static PickupDef GetPickupDef(PickupIndex index) => index.isValid ? Defs[index.value] : null;
        public static PickupIndex FindPickupIndex(ItemIndex index) => Defs.FirstOrDefault(d => d.itemIndex == index && index != ItemIndex.None)?.pickupIndex ?? PickupIndex.none;
        public static PickupIndex FindPickupIndex(EquipmentIndex index) => Defs.FirstOrDefault(d => d.equipmentIndex == index && index != EquipmentIndex.None)?.pickupIndex ?? PickupIndex.none;
        public static PickupIndex FindPickupIndex(string name) => Defs.FirstOrDefault(d => d.internalName == name)?.pickupIndex ?? PickupIndex.none;
    }

    public class LocalUser
    {
        public UserProfile userProfile { get; } = new UserProfile();
    }

    public class UserProfile
    {
        internal static readonly HashSet<string> Unlocked = new HashSet<string>();
        /// <summary>
        /// Every profile in this stub shares one static unlocked set, filled once from the content
        /// file's achievements, unlike the game, where each profile keeps its own achievement list.
        /// </summary>
        public bool HasAchievement(string id) => Unlocked.Contains(id);
    }

    public static class LocalUserManager
    {
        internal static readonly LocalUser First = new LocalUser();
        /// <summary>
        /// This stub always returns the same user, even before any local user exists, unlike the
        /// game, which returns null when there are no local users.
        /// </summary>
        public static LocalUser GetFirstLocalUser() => First;
    }
}

namespace RoR2.ExpansionManagement
{
    public class ExpansionDef : UnityEngine.Object
    {
        public string nameToken;
    }
}

namespace RoR2.ContentManagement
{
    public class ContentPack
    {
        public string identifier;
        public readonly List<ItemDef> itemDefs = new List<ItemDef>();
        public readonly List<EquipmentDef> equipmentDefs = new List<EquipmentDef>();
    }

    public struct ReadOnlyContentPack
    {
        private readonly ContentPack _pack;
        public ReadOnlyContentPack(ContentPack pack) { _pack = pack; }
        public string identifier => _pack.identifier;
        public IEnumerable<ItemDef> itemDefs => _pack.itemDefs;
        public IEnumerable<EquipmentDef> equipmentDefs => _pack.equipmentDefs;
    }

    public static class ContentManager
    {
        internal static readonly List<ContentPack> Packs = new List<ContentPack>();
        public static IEnumerable<ReadOnlyContentPack> allLoadedContentPacks => Packs.Select(p => new ReadOnlyContentPack(p)).ToArray();
    }
}

namespace RoR2.Skills
{
    public class SkillDef
    {
        public string skillName, skillNameToken;
    }

    public class SkillFamily
    {
        public struct Variant
        {
            public SkillDef skillDef;
        }

        public Variant[] variants;
    }
}

namespace RoR2.Stats
{
    public enum StatDataType { ULong, Double }

    public class StatDef
    {
        public string name;
        public StatDataType dataType;
        private static StatDef U(string n) => new StatDef { name = n, dataType = StatDataType.ULong };
        private static StatDef D(string n) => new StatDef { name = n, dataType = StatDataType.Double };
        public static readonly StatDef totalTimeAlive = D("totalTimeAlive"), totalKills = U("totalKills"), totalMinionKills = U("totalMinionKills"),
            totalEliteKills = U("totalEliteKills"), totalDeaths = U("totalDeaths"), totalDamageDealt = U("totalDamageDealt"),
            totalMinionDamageDealt = U("totalMinionDamageDealt"), highestDamageDealt = U("highestDamageDealt"), totalDamageTaken = U("totalDamageTaken"),
            totalHealthHealed = U("totalHealthHealed"), goldCollected = U("goldCollected"), totalDistanceTraveled = D("totalDistanceTraveled"),
            totalItemsCollected = U("totalItemsCollected"), totalStagesCompleted = U("totalStagesCompleted"), highestLevel = U("highestLevel"),
            totalPurchases = U("totalPurchases");
    }

    public class StatSheet
    {
        private readonly Dictionary<StatDef, double> _values = new Dictionary<StatDef, double>();
        public ulong GetStatValueULong(StatDef def) => _values.TryGetValue(def, out var v) ? (ulong)v : 0UL;
        public double GetStatValueDouble(StatDef def) => _values.TryGetValue(def, out var v) ? v : 0.0;
        public void PushStatValue(StatDef def, double amount) => _values[def] = GetStatValueDouble(def) + amount;
        public void SetStatValueMax(StatDef def, double value) => _values[def] = Math.Max(GetStatValueDouble(def), value);

        public StatSheet Copy()
        {
            var copy = new StatSheet();
            foreach (var kv in _values) copy._values[kv.Key] = kv.Value;
            return copy;
        }
    }

    public static class StatManager
    {
        /// <summary>Brings each player's time alive up to now.</summary>
        public static void ForceUpdate()
        {
            foreach (var stats in PlayerStatsComponent.instancesList) stats.UpdateTimeAlive();
        }
    }
}
