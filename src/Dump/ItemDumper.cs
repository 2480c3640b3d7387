/*
 * Builds dictionary records describing non-vanilla items and equipment from the game catalogs.
 * GetModdedItems drives the lazy EnumerateModdedItems as a Unity coroutine and yields between
 * short bursts. It keeps the finished result in static fields, keyed on the UI language, both
 * catalog counts and a 30-second age. EnumerateModdedItems filters catalog entries and calls one
 * record builder per entry. When a builder throws, it yields null, and the caller counts that as a
 * failure. The builders omit empty strings and arrays through AddIfNonEmpty.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using RoR2;
using UnityEngine;

namespace RoR2ItemSync.Dump
{
    internal static class ItemDumper
    {
        // --- Memoization ---

        private static CatalogResult _cachedItems;
        /// <summary>
        /// True while a coroutine is enumerating, so a second caller waits instead of running a
        /// parallel build.
        /// </summary>
        private static bool _building;
        /// <summary>
        /// These three fields hold the state the cache was built against; any mismatch forces a
        /// rebuild.
        /// </summary>
        private static Language _cachedLanguage;
        private static int _cachedItemCount;
        private static int _cachedEquipmentCount;
        /// <summary>
        /// Realtime seconds when the cache was stored; the cache expires once 30.0 seconds have
        /// passed since then.
        /// </summary>
        private static double _cachedAt;

        // --- Time-sliced enumeration ---

        /// <summary>
        /// Builds the complete catalog across several Unity frames and reports once
        /// it is ready. Work is yielded every few records or every couple of
        /// milliseconds so each frame stays small.
        ///
        /// The previous result is reused for up to 30 seconds while the UI language,
        /// item count, and equipment count are unchanged.
        /// </summary>
        internal static System.Collections.IEnumerator GetModdedItems(Action<CatalogResult> complete)
        {
            // Coroutines interleave only at yields, so this poll ends when the other build clears
            // the flag. The checks below then usually find its fresh cache.
            while (_building)
            {
                yield return null;
            }

            double now = Time.realtimeSinceStartupAsDouble;
            if (_cachedItems == null
                || now - _cachedAt >= 30.0
                || _cachedLanguage != Language.currentLanguage
                || _cachedItemCount != ItemCatalog.itemCount
                || _cachedEquipmentCount != EquipmentCatalog.equipmentCount)
            {
                // The keys are captured before building. If the language or counts change
                // mid-build, the stored keys no longer match and the next call rebuilds.
                Language language = Language.currentLanguage;
                int itemCount = ItemCatalog.itemCount;
                int equipmentCount = EquipmentCatalog.equipmentCount;

                // The finally clears the flag even if enumeration throws. In that case the old
                // cache stays in place and complete is never invoked.
                _building = true;
                try
                {
                    CatalogResult result = new CatalogResult();

                    Stopwatch slice = Stopwatch.StartNew();
                    int sinceYield = 0;
                    // Because the source is lazy, each record is built inside MoveNext, so the
                    // work is spread across the yields below.
                    foreach (object item in EnumerateModdedItems())
                    {
                        // Builders always return a dictionary, so null here means the builder
                        // threw and the entry was logged.
                        if (item == null)
                        {
                            result.Failed++;
                        }
                        else
                        {
                            result.Items.Add(item);
                        }

                        // Hand control back to the game between short bursts.
                        if (++sinceYield >= 4
                            || slice.Elapsed.TotalMilliseconds >= 2.0)
                        {
                            // Both limits are checked only after a record is built. Four cheap
                            // records yield after the fourth, and a single 3 ms record yields
                            // right after itself, so one slow record can exceed the 2 ms budget.
                            yield return null;
                            sinceYield = 0;
                            slice.Restart();
                        }
                    }

                    // The cache fields are assigned only after a complete pass, so a partial
                    // result is never published.
                    _cachedItems = result;
                    _cachedLanguage = language;
                    _cachedItemCount = itemCount;
                    _cachedEquipmentCount = equipmentCount;
                    _cachedAt = Time.realtimeSinceStartupAsDouble;
                }
                finally
                {
                    _building = false;
                }
            }

            // Every caller within the cache window receives the same CatalogResult instance.
            complete(_cachedItems);
        }

        // --- Enumeration ---

        public static IEnumerable<object> EnumerateModdedItems()
        {
            // Iterator execution is deferred, so this runs once per enumeration, on the first
            // MoveNext, not when the method is called.
            ContentFilter.Refresh();

            // --- Items ---
            for (int i = 0; i < ItemCatalog.itemCount; i++)
            {
                ItemDef def = ItemCatalog.GetItemDef((ItemIndex)i);
                // Skips missing, hidden, tierless and vanilla items before any record work is
                // done.
                if (def == null || def.hidden || def.tier == ItemTier.NoTier || ContentFilter.IsVanilla(def))
                    continue;

                object record = null;
                try
                {
                    record = BuildItemRecord(def);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning($"[Dump] Failed to build item record for {def.name}: {e.Message}");
                }
                // A failed build yields null rather than stopping, so the remaining entries are
                // still produced and the caller can count the failure.
                yield return record;
            }

            // --- Equipment ---
            for (int i = 0; i < EquipmentCatalog.equipmentCount; i++)
            {
                EquipmentDef def = EquipmentCatalog.GetEquipmentDef((EquipmentIndex)i);
                if (def == null || ContentFilter.IsVanilla(def))
                    continue;
                // Equipment whose name resolves to nothing and that has no icon sprite is dropped
                // entirely, not counted as a failure.
                if (string.IsNullOrEmpty(ContentFilter.ResolveToken(def.nameToken)) && def.pickupIconSprite == null)
                    continue;

                object record = null;
                try
                {
                    record = BuildEquipmentRecord(def);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning($"[Dump] Failed to build equipment record for {def.name}: {e.Message}");
                }
                yield return record;
            }
        }

        // --- Record builders ---

        private static object BuildItemRecord(ItemDef def)
        {
            var (sourceMod, sourceModId) = ContentFilter.GetSourceMod(def);
            string packId = ContentFilter.GetPackId(def);
            // Tries the sprite first and falls back to the raw texture. Whatever string results is
            // stored only if non-empty.
            if (!SpriteExporter.TryEncodeSprite(def.pickupIconSprite, out string base64))
            {
                SpriteExporter.TryEncodeTexture(def.pickupIconTexture as Texture2D, out base64);
            }

            var record = new Dictionary<string, object>
            {
                ["id"] = "item_" + ContentFilter.ToSnakeCase(def.name),
            };
            // qualified_id joins the pack id and the raw def name with a pipe. Both keys are
            // omitted when no pack id is found.
            if (!string.IsNullOrEmpty(packId))
            {
                record["qualified_id"] = packId + "|" + def.name;
                record["pack_id"] = packId;
            }
            AddIfNonEmpty(record, "name", ContentFilter.ResolveToken(def.nameToken));
            AddIfNonEmpty(record, "basic_description", ContentFilter.ResolveToken(def.pickupToken));
            AddIfNonEmpty(record, "detailed_description", ContentFilter.ResolveToken(def.descriptionToken));
            AddIfNonEmpty(record, "rarity", MapTierToRarity(def.tier));
            // tier holds the enum name, while rarity holds the mapped display text. The color
            // comes from the tier's catalog color index.
            record["tier"] = def.tier.ToString();
            record["rarity_color"] = ColorToHex(ColorCatalog.GetColor(GetTierColorIndex(def.tier)));
            record["is_equipment"] = false;
            AddIfNonEmpty(record, "category", TagsToStrings(def.tags));
            AddIfNonEmpty(record, "dlc", ContentFilter.ResolveToken(def.requiredExpansion?.nameToken));
            AddIfNonEmpty(record, "lore", SplitLore(ContentFilter.ResolveToken(def.loreToken)));
            // Source fields are written unconditionally, so they appear even when null.
            record["source_mod"] = sourceMod;
            record["source_mod_id"] = sourceModId;
            AddIfNonEmpty(record, "image_base64", base64);
            return record;
        }

        private static object BuildEquipmentRecord(EquipmentDef def)
        {
            var (sourceMod, sourceModId) = ContentFilter.GetSourceMod(def);
            string packId = ContentFilter.GetPackId(def);
            if (!SpriteExporter.TryEncodeSprite(def.pickupIconSprite, out string base64))
            {
                SpriteExporter.TryEncodeTexture(def.pickupIconTexture as Texture2D, out base64);
            }

            var record = new Dictionary<string, object>
            {
                ["id"] = "equipment_" + ContentFilter.ToSnakeCase(def.name),
            };
            if (!string.IsNullOrEmpty(packId))
            {
                record["qualified_id"] = packId + "|" + def.name;
                record["pack_id"] = packId;
            }
            AddIfNonEmpty(record, "name", ContentFilter.ResolveToken(def.nameToken));
            AddIfNonEmpty(record, "basic_description", ContentFilter.ResolveToken(def.pickupToken));
            AddIfNonEmpty(record, "detailed_description", ContentFilter.ResolveToken(def.descriptionToken));
            // Equipment has no tier enum, so the lunar flag chooses both the rarity and the tier
            // strings.
            record["rarity"] = def.isLunar ? "Lunar Equipment" : "Equipment";
            record["tier"] = def.isLunar ? "LunarEquipment" : "Equipment";
            record["rarity_color"] = ColorToHex(ColorCatalog.GetColor(def.colorIndex));
            record["is_equipment"] = true;
            AddIfNonEmpty(record, "dlc", ContentFilter.ResolveToken(def.requiredExpansion?.nameToken));
            AddIfNonEmpty(record, "lore", SplitLore(ContentFilter.ResolveToken(def.loreToken)));
            record["source_mod"] = sourceMod;
            record["source_mod_id"] = sourceModId;
            AddIfNonEmpty(record, "image_base64", base64);
            return record;
        }

        // --- Tiny helpers ---

        private static void AddIfNonEmpty(Dictionary<string, object> record, string key, string value)
        {
            // Null and empty strings leave the key absent rather than storing an empty value.
            if (!string.IsNullOrEmpty(value))
                record[key] = value;
        }

        private static void AddIfNonEmpty(Dictionary<string, object> record, string key, string[] value)
        {
            // The property pattern rejects both null and zero-length arrays.
            if (value is { Length: > 0 })
                record[key] = value;
        }

        internal static ColorCatalog.ColorIndex GetTierColorIndex(ItemTier tier)
        {
            ItemTierDef tierDef = ItemTierCatalog.GetItemTierDef(tier);
            // A tier with no catalog definition falls back to the default color index.
            return tierDef != null ? tierDef.colorIndex : default;
        }

        internal static string MapTierToRarity(ItemTier tier)
        {
            switch (tier)
            {
                case ItemTier.Tier1: return "Common";
                case ItemTier.Tier2: return "Uncommon";
                case ItemTier.Tier3: return "Legendary";
                case ItemTier.Lunar: return "Lunar";
                case ItemTier.Boss: return "Boss";
                case ItemTier.VoidTier1: return "Void";
                case ItemTier.VoidTier2: return "Void Uncommon";
                case ItemTier.VoidTier3: return "Void Legendary";
                case ItemTier.VoidBoss: return "Void Boss";
                // Unlisted tiers derive a label from their tier def name. "Special" is returned
                // when there is no def or its name is empty. One trailing "TierDef" or "Tier" is
                // removed, so "FooBarTierDef" becomes "FooBar" before it is passed to
                // SplitCamelCase.
                default:
                    ItemTierDef tierDef = ItemTierCatalog.GetItemTierDef(tier);
                    string name = tierDef != null ? tierDef.name : null;
                    if (string.IsNullOrEmpty(name))
                        return "Special";
                    if (name.EndsWith("TierDef"))
                        name = name.Substring(0, name.Length - "TierDef".Length);
                    else if (name.EndsWith("Tier"))
                        name = name.Substring(0, name.Length - "Tier".Length);
                    return ContentFilter.SplitCamelCase(name);
            }
        }

        private static string[] TagsToStrings(ItemTag[] tags)
        {
            if (tags == null || tags.Length == 0)
                return Array.Empty<string>();
            var strings = new string[tags.Length];
            for (int i = 0; i < tags.Length; i++)
                strings[i] = tags[i].ToString();
            return strings;
        }

        internal static string ColorToHex(Color color)
        {
            // Converting to Color32 clamps each channel to a byte, and alpha is dropped. For
            // example, (1, 0, 0) gives "#FF0000".
            var color32 = (Color32)color;
            return $"#{color32.r:X2}{color32.g:X2}{color32.b:X2}";
        }

        private static string[] SplitLore(string lore)
        {
            if (string.IsNullOrEmpty(lore))
                return Array.Empty<string>();
            // Splits only on '\n', so blank lines are kept: "a\n\nb" gives ["a", "", "b"].
            return lore.Split('\n');
        }

        /// <summary>
        /// Items holds the successful records and Failed counts the builder exceptions. Count is
        /// therefore every entry that passed the filters.
        /// </summary>
        internal sealed class CatalogResult
        {
            public readonly List<object> Items = new List<object>();
            public int Failed;

            public int Count => Items.Count + Failed;
        }
    }
}
