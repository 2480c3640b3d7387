/*
 * Builds the dictionary payloads the plugin sends over its sync sessions: the run summary,
 * run-journal query responses, loadout snapshots and the inventory update with player, world and
 * run state. Each payload starts from NewEnvelope with a kind string and is filled with
 * dictionaries, lists and anonymous objects. Most game-state reads sit in try/catch, so a failing
 * part is left out or set to a default instead of aborting the whole payload. Shared state
 * includes the journal fields guarded by _journalLock, the cached world-scan results refreshed by
 * ScanWorldState, a per-stage artifact cache, and the reusable item buffers that each build clears
 * and then copies into fresh lists.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;
using BepInEx;
using BepInEx.Configuration;
using RoR2;
using RoR2.Stats;
using RoR2.Skills;
using RoR2.ContentManagement;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using MonoMod.RuntimeDetour;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace RoR2ItemSync
{
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Assembles the run_summary payload: stage clears, permanent item counts summed per tier
        /// over all players, death totals from _playerDeathCount and per-player stat sheets. For
        /// example, two players holding 3 and 2 of items in the same tier give that tier's key a
        /// value of 5.
        /// </summary>
        private Dictionary<string, object> BuildRunSummaryPayload()
        {
            int stageClearCount = 0;
            // If the run is missing or the read throws, the count stays 0 instead of aborting the
            // summary.
            try { if (Run.instance != null) stageClearCount = Run.instance.stageClearCount; } catch { }
            Dictionary<string, int> itemsByTier = new Dictionary<string, int>(StringComparer.Ordinal);
            try
            {
                foreach (var pcmc in PlayerCharacterMasterController.instances)
                {
                    var master = pcmc?.master;
                    var inv = master?.inventory;
                    if (inv == null) continue;
                    // Walks the inventory's acquisition order rather than the whole item catalog,
                    // so only items this player has held are visited.
                    var order = inv.itemAcquisitionOrder;
                    if (order == null) continue;
                    for (int i = 0, n = order.Count; i < n; i++)
                    {
                        var idx = order[i];
                        // Only permanent counts are summed, so temporary items do not add to the
                        // tier totals.
                        int own = inv.GetItemCountPermanent(idx);
                        if (own <= 0) continue;
                        var def = ItemCatalog.GetItemDef(idx);
                        if (def == null) continue;
                        // NoTier items are left out of the per-tier breakdown.
                        if (def.tier == ItemTier.NoTier) continue;
                        string tier = GetTierName(def.tier);
                        // For a tier not seen yet, TryGetValue leaves prev at 0, so the first add
                        // stores just own.
                        itemsByTier.TryGetValue(tier, out var prev);
                        itemsByTier[tier] = prev + own;
                    }
                }
            }
            catch (Exception ex) { ThrottledWarn("run_summary_items", $"[RunSummary] item count failed: {ex.Message}", 5000); }

            // Copies the death counter into a new dictionary, so both the total and the payload
            // come from one snapshot that later updates to _playerDeathCount do not touch.
            Dictionary<string, int> deaths = new Dictionary<string, int>(_playerDeathCount, StringComparer.Ordinal);
            int totalDeaths = 0;
            // The total is the sum over players; for example, {"a": 2, "b": 1} gives 3.
            foreach (var kv in deaths) { totalDeaths += kv.Value; }

            var players = BuildRunSummaryPlayerStats();

            var payload = NewEnvelope("run_summary");
            payload["timer"] = BuildTimerBlock();
            payload["stage_clear_count"] = stageClearCount;
            payload["items_by_tier"] = itemsByTier;
            payload["total_deaths"] = totalDeaths;
            payload["deaths_by_player"] = deaths;
            payload["players"] = players;
            payload["source"] = "stat_sheet";
            return payload;
        }

        /// <summary>
        /// Builds one entry per player master that has a stat sheet. Full stats are included only
        /// when this instance runs the server or the player is local; otherwise the entry carries
        /// just the id, the name and stats_known = false.
        /// </summary>
        private List<object> BuildRunSummaryPlayerStats()
        {
            var players = new List<object>();
            try
            {
                bool isServer = false;
                try { isServer = NetworkServer.active; } catch { }
                // On the server, pending stat events are flushed first, so the sheets read below
                // include the latest activity.
                if (isServer) { FlushStatEvents(); }
                foreach (var pcmc in PlayerCharacterMasterController.instances)
                {
                    var master = pcmc?.master;
                    if (master == null) continue;
                    StatSheet sheet = null;
                    try { sheet = PlayerStatsComponent.FindMasterStatSheet(master); } catch { }
                    // Players with no stat sheet are left out entirely, not listed with
                    // stats_known false.
                    if (sheet == null) continue;
                    var nu = pcmc.networkUser;
                    var body = master.GetBody();
                    bool isLocal = false;
                    try { isLocal = nu != null && nu.localUser != null; } catch { }
                    // A server sees every player's sheet. A client reports numbers only for its
                    // own local users, and leaves the block null for the others.
                    bool statsKnown = isServer || isLocal;
                    players.Add(BuildRunSummaryPlayerEntry(
                        ResolvePlayerId(master, body, nu),
                        ResolveDisplayName(nu, body),
                        statsKnown,
                        statsKnown ? BuildStatSheetBlock(sheet) : null));
                }
            }
            catch (Exception ex) { ThrottledWarn("run_summary_player_stats", $"[RunSummary] player stats failed: {ex.Message}", 5000); }
            return players;
        }

        /// <summary>
        /// Looks up StatManager.ForceUpdate once by reflection: a static, parameterless method,
        /// public or non-public. It caches the result, and every later call invokes the cached
        /// method or does nothing when it was not found.
        /// </summary>
        private static void FlushStatEvents()
        {
            try
            {
                if (!_statManagerForceUpdateResolved)
                {
                    // The resolved flag is set before the lookup, so a missing method or a
                    // throwing lookup is never retried and the warning is logged at most once.
                    _statManagerForceUpdateResolved = true;
                    var statManager = typeof(StatSheet).Assembly.GetType("RoR2.Stats.StatManager");
                    _statManagerForceUpdate = statManager?.GetMethod(
                        "ForceUpdate",
                        BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic,
                        null,
                        Type.EmptyTypes,
                        null);
                    if (_statManagerForceUpdate == null)
                    {
                        Log.LogWarning("[RunSummary] StatManager.ForceUpdate not found; live stats lag one drain");
                    }
                }
                // When the method was not found this does nothing, and the stats read afterwards
                // lag by one drain, as the warning says.
                _statManagerForceUpdate?.Invoke(null, null);
            }
            catch (Exception ex) { ThrottledWarn("run_summary_force_update", $"[RunSummary] stat flush failed: {ex.Message}", 5000); }
        }

        /// <summary>
        /// Creates the per-player summary entry. The three identity keys are written first, and the
        /// sheet's keys are merged in only when stats are known and a block was supplied.
        /// </summary>
        private static Dictionary<string, object> BuildRunSummaryPlayerEntry(string networkUserId, string displayName, bool statsKnown, Dictionary<string, object> sheetBlock)
        {
            var entry = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["network_user_id"] = networkUserId,
                ["display_name"] = displayName,
                ["stats_known"] = statsKnown,
            };
            if (statsKnown && sheetBlock != null)
            {
                foreach (var kv in sheetBlock)
                {
                    // Sheet keys with these names are skipped, so stat data can never overwrite
                    // the identity fields or the stats_known flag.
                    if (kv.Key == "network_user_id" || kv.Key == "display_name" || kv.Key == "stats_known") continue;
                    entry[kv.Key] = kv.Value;
                }
            }
            return entry;
        }

        /// <summary>
        /// Maps a fixed set of StatDefs to snake_case keys. Any stat that cannot be read is simply
        /// left out, so consumers must treat a missing key as unknown rather than zero.
        /// </summary>
        private static Dictionary<string, object> BuildStatSheetBlock(StatSheet sheet)
        {
            var block = new Dictionary<string, object>(StringComparer.Ordinal);
            AddStat(block, "time_alive", sheet, StatDef.totalTimeAlive);
            AddStat(block, "kills", sheet, StatDef.totalKills);
            AddStat(block, "minion_kills", sheet, StatDef.totalMinionKills);
            AddStat(block, "elite_kills", sheet, StatDef.totalEliteKills);
            AddStat(block, "deaths", sheet, StatDef.totalDeaths);
            AddStat(block, "damage_dealt", sheet, StatDef.totalDamageDealt);
            AddStat(block, "minion_damage_dealt", sheet, StatDef.totalMinionDamageDealt);
            AddStat(block, "most_damage_dealt", sheet, StatDef.highestDamageDealt);
            AddStat(block, "damage_taken", sheet, StatDef.totalDamageTaken);
            AddStat(block, "health_healed", sheet, StatDef.totalHealthHealed);
            AddStat(block, "gold_collected", sheet, StatDef.goldCollected);
            AddStat(block, "distance_traveled", sheet, StatDef.totalDistanceTraveled);
            AddStat(block, "items_collected", sheet, StatDef.totalItemsCollected);
            AddStat(block, "stages_completed", sheet, StatDef.totalStagesCompleted);
            AddStat(block, "highest_level", sheet, StatDef.highestLevel);
            AddStat(block, "purchases", sheet, StatDef.totalPurchases);
            return block;
        }

        private static void AddStat(Dictionary<string, object> block, string key, StatSheet sheet, StatDef def)
        {
            // A null from ReadStat means the key is not written at all.
            var value = ReadStat(sheet, def);
            if (value != null) block[key] = value;
        }

        /// <summary>
        /// Returns the stat boxed as ulong for ULong stats and as double for every other data type.
        /// It returns null when the sheet or def is null, or when the read throws.
        /// </summary>
        private static object ReadStat(StatSheet sheet, StatDef def)
        {
            if (sheet == null || def == null) return null;
            try
            {
                if (def.dataType == StatDataType.ULong) return sheet.GetStatValueULong(def);
                return sheet.GetStatValueDouble(def);
            }
            catch { return null; }
        }
        /// <summary>
        /// Answers a run-journal query. The limit is clamped to [0, RunJournalMaxLimit] and
        /// defaults to RunJournalDefaultLimit when the request or its Limit is null. Every entry is
        /// tested against the filters, and all matches are counted, but only the first limit
        /// matches are returned; has_more then reports whether matched exceeds returned. A limit of
        /// 0 still returns the true matched_count.
        /// </summary>
        private void HandleRunJournal(SyncBehavior session, RunJournalRequest request)
        {
            // A missing or disconnected session gets no reply at all.
            if (session == null || !session.IsConnected) return;
            var limit = Mathf.Clamp(request?.Limit ?? RunJournalDefaultLimit, 0, RunJournalMaxLimit);
            long? sinceSequence = request?.SinceSequence;
            int? stageNumber = request?.StageNumber;
            HashSet<string> severitySet = BuildFilterSet(request?.Severities);
            HashSet<string> eventTypeSet = BuildFilterSet(request?.EventTypes);
            // Snapshot entries are hidden unless the request asks for them, either through
            // IncludeSnapshots or by naming "snapshot" in its severity filter.
            bool includeSnapshots = request?.IncludeSnapshots == true || (severitySet != null && severitySet.Contains("snapshot"));

            // Preallocation is capped at 256, so a large limit does not reserve a big list up
            // front.
            var returned = new List<Dictionary<string, object>>(Math.Min(limit, 256));
            int matched = 0;
            int runSize;
            int dropped;
            bool truncated;
            long oldest;
            long newest;
            string rid;
            // The header fields and the entry scan are read under one lock, so buffer_count, the
            // sequence bounds and the counts all describe the same journal state.
            lock (_journalLock)
            {
                runSize = _runJournal.Count;
                dropped = _journalDroppedCount;
                truncated = _journalHistoryTruncated;
                oldest = _journalOldestSequence;
                newest = _journalNewestSequence;
                rid = _journalRunId ?? "";
                foreach (var entry in _runJournal)
                {
                    if (!includeSnapshots && IsSnapshotEntry(entry)) continue;
                    if (!JournalEntryMatchesFilters(entry, sinceSequence, severitySet, eventTypeSet, stageNumber)) continue;
                    matched++;
                    // Counting continues after the limit is reached, so matched_count is the full
                    // total and not just the returned page. Entries are added by reference, not
                    // copied.
                    if (returned.Count < limit) returned.Add(entry);
                }
            }

            var payload = NewEnvelope("run_journal_response");
            payload["request_id"] = request?.RequestId ?? "";
            payload["run_id"] = rid;
            payload["buffer_count"] = runSize;
            payload["matched_count"] = matched;
            payload["returned_count"] = returned.Count;
            payload["has_more"] = returned.Count < matched;
            payload["history_truncated"] = truncated;
            payload["dropped_count"] = dropped;
            payload["oldest_sequence"] = oldest;
            payload["newest_sequence"] = newest;
            payload["entries"] = returned;
            SendPayloadTo(session, payload);
        }

        /// <summary>
        /// Only a string severity exactly equal to "snapshot" counts; a null entry or one without a
        /// severity is not a snapshot.
        /// </summary>
        private static bool IsSnapshotEntry(Dictionary<string, object> entry)
        {
            return entry != null
                && entry.TryGetValue("severity", out var sev)
                && sev as string == "snapshot";
        }

        private static HashSet<string> BuildFilterSet(string[] values)
        {
            // A null or empty array yields null, which the matcher treats as no filter. Matching
            // is ordinal, so it is case-sensitive.
            if (values == null || values.Length == 0) return null;
            return new HashSet<string>(values, StringComparer.Ordinal);
        }

        /// <summary>
        /// All active filters must pass (logical AND), and an entry lacking the field a filter
        /// needs is rejected. The sequence filter is strictly greater than: with sinceSequence 10,
        /// sequence 10 is dropped and 11 is kept.
        /// </summary>
        private static bool JournalEntryMatchesFilters(Dictionary<string, object> entry, long? sinceSequence, HashSet<string> severitySet, HashSet<string> eventTypeSet, int? stageNumber)
        {
            if (entry == null) return false;
            if (sinceSequence.HasValue)
            {
                long seqVal = 0;
                // A missing "sequence" key makes the indexer throw, and that is caught as a
                // non-match.
                try { seqVal = Convert.ToInt64(entry["sequence"]); } catch { return false; }
                if (seqVal <= sinceSequence.Value) return false;
            }
            if (severitySet != null)
            {
                if (!entry.TryGetValue("severity", out var sevObj)) return false;
                var sev = sevObj as string;
                if (sev == null || !severitySet.Contains(sev)) return false;
            }
            if (eventTypeSet != null)
            {
                if (!entry.TryGetValue("type", out var typeObj)) return false;
                var ty = typeObj as string;
                if (ty == null || !eventTypeSet.Contains(ty)) return false;
            }
            if (stageNumber.HasValue)
            {
                if (!entry.TryGetValue("stage", out var stageObj)) return false;
                // The stage filter needs a nested dictionary with a "number" key that converts to
                // the requested int.
                if (!(stageObj is Dictionary<string, object> stageDict)) return false;
                if (!stageDict.TryGetValue("number", out var numObj)) return false;
                int n;
                try { n = Convert.ToInt32(numObj); } catch { return false; }
                if (n != stageNumber.Value) return false;
            }
            return true;
        }

        // Skill slot: the SkillDef's name, its localized display name and its variant index
        // within the skill family (-1 when not found).
        private static object BuildSkillSlot(GenericSkill slot)
        {
            if (slot == null) return null;
            try
            {
                var def = slot.skillDef;
                if (def == null) return null;
                int variant = -1;
                var family = slot.skillFamily;
                if (family != null && family.variants != null)
                {
                    for (int i = 0; i < family.variants.Length; i++)
                    {
                        // Defs are compared by reference, and the first matching variant wins,
                        // leaving variant at -1 when none matches.
                        if (family.variants[i].skillDef == def) { variant = i; break; }
                    }
                }
                return new
                {
                    id = def.skillName,
                    name = Language.GetString(def.skillNameToken),
                    variant_index = variant
                };
            }
            catch { return null; }
        }

        // `loadout` kind: SkillLocator snapshot (4 slots) per player body.
        private void HandleLoadout(SyncBehavior session)
        {
            // Sends nothing when the session is missing or disconnected.
            if (session == null || !session.IsConnected) return;
            SendPayloadTo(session, BuildLoadoutPayload());
        }

        /// <summary>
        /// Builds the loadout_response with one entry per player that currently has a body; players
        /// without a body are skipped.
        /// </summary>
        private Dictionary<string, object> BuildLoadoutPayload()
        {
            var players = new List<object>();
            try
            {
                foreach (var pcmc in PlayerCharacterMasterController.instances)
                {
                    var body = pcmc?.master?.GetBody();
                    if (body == null) continue;
                    var nu = pcmc.networkUser;
                    string pname = "?";
                    // The name comes from the network user when one exists and falls back to the
                    // body's display name otherwise. If resolving it throws, the name stays "?".
                    try { pname = nu != null ? nu.GetNetworkPlayerName().GetResolvedName() : body.GetDisplayName(); } catch { }
                    string ppid = ResolvePlayerId(pcmc.master, body, nu);
                    // The skill locator may be null; the null-conditional reads then pass null,
                    // and BuildSkillSlot returns null for each of the four slots.
                    var loc = body.skillLocator;
                    players.Add(new
                    {
                        display_name = pname,
                        network_user_id = ppid,
                        survivor = new { name = body.GetDisplayName(), body_name = StripCloneSuffix(body.name) },
                        skills = new
                        {
                            primary = BuildSkillSlot(loc?.primary),
                            secondary = BuildSkillSlot(loc?.secondary),
                            utility = BuildSkillSlot(loc?.utility),
                            special = BuildSkillSlot(loc?.special)
                        }
                    });
                }
            }
            catch (Exception ex) { ThrottledWarn("loadout_build", $"[Loadout] build failed: {ex.Message}", 5000); }
            var payload = NewEnvelope("loadout_response");
            payload["players"] = players;
            return payload;
        }

        // Journals the loadout once a player body exists, while the run id still matches
        // (polled every 0.25 s, capped at 20 s).
        private IEnumerator JournalLoadoutWhenReady(string runId)
        {
            // Unscaled time is used, so pausing or changing the time scale does not stretch the 20
            // s window.
            float deadline = Time.unscaledTime + 20f;
            while (Time.unscaledTime < deadline)
            {
                // The coroutine stops if the run has ended or a different run id is now current,
                // so a stale wait never journals into a new run.
                if (Run.instance == null) yield break;
                if (!string.Equals(_currentRunId, runId, StringComparison.Ordinal)) yield break;
                bool anyBody = false;
                try
                {
                    foreach (var pcmc in PlayerCharacterMasterController.instances)
                    {
                        if (pcmc?.master?.GetBody() != null) { anyBody = true; break; }
                    }
                }
                catch { }
                // The loop exits as soon as any player has a body. If the deadline passes first,
                // the code below still journals, so the entry may then lack players.
                if (anyBody) break;
                yield return new WaitForSecondsRealtime(0.25f);
            }
            // Run and run id are checked again here, because either may have changed during the
            // last wait.
            WrapHook("journal_loadout", () =>
            {
                if (Run.instance == null) return;
                if (!string.Equals(_currentRunId, runId, StringComparison.Ordinal)) return;
                // The fresh loadout payload is passed through DeepCopyPayload before it is
                // appended to the journal.
                AppendToJournal(DeepCopyPayload(BuildLoadoutPayload()));
            });
        }

        // Distinct content mods in a node's `items` array.
        // Returns ordered [{id, name, version, count}] — deterministic JSON.
        private static object[] AggregateMods(List<object> items)
        {
            // modId -> (modName, count) with stable first-seen name
            var acc = new Dictionary<string, (string name, int count)>();
            // Items that are not dictionaries, or that lack a non-empty string source_mod_id, are
            // ignored.
            foreach (var o in items)
            {
                var d = o as IDictionary<string, object>;
                if (d != null && d.TryGetValue("source_mod_id", out var idObj))
                {
                    var modId = idObj as string;
                    if (!string.IsNullOrEmpty(modId))
                    {
                        // The name comes from the first item seen for a mod id; a missing or
                        // non-string source_mod falls back to the id itself.
                        var modName = d.TryGetValue("source_mod", out var nmObj)
                            ? (nmObj as string ?? modId) : modId;
                        if (acc.TryGetValue(modId, out var e)) acc[modId] = (e.name, e.count + 1);
                        else acc[modId] = (modName, 1);
                    }
                }
            }
            var arr = new object[acc.Count];
            int i = 0;
            // Sorted by id with ordinal comparison, so "B" comes before "a", and the output order
            // does not depend on item order.
            foreach (var kv in acc.OrderBy(k => k.Key, StringComparer.Ordinal))
            {
                string ver = ResolveModVersion(kv.Key, kv.Value.name);
                arr[i++] = new { id = kv.Key, name = kv.Value.name, version = ver, count = kv.Value.count };
            }
            return arr;
        }

        // Best-effort: a loaded plugin's [BepInPlugin] Version (System.Version → string),
        // matched loosely to the item's reported source_mod_id. "" when nothing matches.
        private static string ResolveModVersion(string modId, string modName)
        {
            if (string.IsNullOrEmpty(modId)) return "";
            try
            {
                // Both inputs are normalized before matching. For example, id "My_Mod" becomes
                // "mymod", and GUID "com.author.MyMod" becomes "comauthormymod", which contains
                // it.
                string norm = modId.Replace("_", "").ToLowerInvariant();
                string normName = (modName ?? "").Replace(" ", "").ToLowerInvariant();
                // A normalized id or name shorter than 4 characters is never used for matching,
                // since such short substrings could hit many plugins; when both are short, the
                // result is "".
                if (norm.Length < 4 && normName.Length < 4) return "";
                // The first loaded plugin whose normalized GUID or name contains either key wins,
                // in the dictionary's enumeration order.
                foreach (var info in BepInEx.Bootstrap.Chainloader.PluginInfos.Values)
                {
                    if (info?.Metadata == null) continue;
                    string guid = (info.Metadata.GUID ?? "").Replace(".", "").Replace("-", "").Replace("_", "").ToLowerInvariant();
                    string pname = (info.Metadata.Name ?? "").Replace(" ", "").Replace(".", "").Replace("-", "").Replace("_", "").ToLowerInvariant();
                    if ((norm.Length >= 4 && (guid.Contains(norm) || pname.Contains(norm)))
                        || (normName.Length >= 4 && (guid.Contains(normName) || pname.Contains(normName))))
                    {
                        return info.Metadata.Version != null ? info.Metadata.Version.ToString() : "";
                    }
                }
            }
            catch (Exception ex) { Log?.LogDebug("[Mods] ResolveModVersion('" + modId + "') threw: " + ex.Message); }
            return "";
        }

        /// <summary>
        /// Appends refs for each item with a positive effective count, skipping NoTier items,
        /// followed by up to two equipment refs (current and alternate slots), each with count 1.
        /// </summary>
        private static void AppendInventoryRefs(Inventory inventory, List<object> into)
        {
            if (inventory == null) return;
            var acquisition = inventory.itemAcquisitionOrder;
            if (acquisition != null)
            {
                bool anyTemp = false;
                // The total temp count is checked once, so per-item temp lookups are skipped when
                // the inventory holds no temporary items.
                try { anyTemp = inventory.GetTotalTempItemCount() > 0; } catch { }
                int acqCount = acquisition.Count;
                for (int i = 0; i < acqCount; i++)
                {
                    ItemIndex itemIndex = acquisition[i];
                    int total = inventory.GetItemCountEffective(itemIndex);
                    if (total <= 0) continue;
                    ItemDef def = ItemCatalog.GetItemDef(itemIndex);
                    if (def == null || def.tier == ItemTier.NoTier) continue;
                    int permanent = inventory.GetItemCountPermanent(itemIndex);
                    int temp = anyTemp ? inventory.GetItemCountTemp(itemIndex) : 0;
                    int channeled = inventory.GetItemCountChanneled(itemIndex);
                    // Decay is read only for items that actually have temporary stacks; otherwise
                    // it is 0.
                    float tempDecayValue = temp > 0 ? inventory.GetTempItemDecayValue(itemIndex) : 0f;
                    into.Add(BuildItemRef(def, total, permanent, temp, channeled, tempDecayValue, true));
                }
            }

            EquipmentIndex[] equipIndices = { inventory.currentEquipmentIndex, inventory.alternateEquipmentIndex };
            foreach (var eqIndex in equipIndices)
            {
                // Empty equipment slots (None) and indices with no catalog def are skipped.
                if (eqIndex == EquipmentIndex.None) continue;
                EquipmentDef eqDef = EquipmentCatalog.GetEquipmentDef(eqIndex);
                if (eqDef == null) continue;
                into.Add(BuildEquipmentRef(eqDef, 1));
            }
        }

        /// <summary>
        /// Builds one player's entry: items, health and combat stats, identity, money and buffs.
        /// Items are gathered into the shared _reusableItems buffer and then copied into a new
        /// list, so the returned object does not alias a buffer that the next call clears.
        /// </summary>
        private object BuildPlayerData(PlayerCharacterMasterController pcmc, Inventory inventory, CharacterBody body)
        {
            _reusableItems.Clear();
            AppendInventoryRefs(inventory, _reusableItems);

            float currentHP = 0f, shield = 0f, barrier = 0f, combinedHealth = 0f;
            bool alive = false;
            float cursePenalty = 0f;
            // With no health component, or if a read throws, health values stay 0 and is_alive
            // stays false.
            try
            {
                HealthComponent hc = body.healthComponent;
                if (hc != null)
                {
                    currentHP = hc.health;
                    shield = hc.shield;
                    barrier = hc.barrier;
                    combinedHealth = hc.combinedHealth;
                    alive = hc.alive;
                }
            }
            catch { }
            try { cursePenalty = body.cursePenalty; } catch { }
            var stats = new
            {
                health = currentHP,
                max_health = body.maxHealth,
                shield = shield,
                max_shield = body.maxShield,
                barrier = barrier,
                combined_health = combinedHealth,
                is_alive = alive,
                curse_penalty = cursePenalty,
                regen = body.regen,
                armor = body.armor,
                damage = body.damage,
                attack_speed = body.attackSpeed,
                crit = body.crit,
                crit_multiplier = body.critMultiplier,
                move_speed = body.moveSpeed,
                level = body.level
            };

            var nu = pcmc?.networkUser;
            string pname = nu != null ? nu.GetNetworkPlayerName().GetResolvedName() : body.GetDisplayName();
            string ppid = ResolvePlayerId(pcmc?.master, body, nu);
            bool isLocalPlayer = false;
            try { if (nu != null) isLocalPlayer = nu.localUser != null; } catch { }
            // A player counts as a bot when its controller has no network user, and its name then
            // comes from the body.
            bool isBot = nu == null;
            var master = pcmc?.master;
            // Without a master, gold and void coins are reported as 0.
            long playerGold = master != null ? master.money : 0L;
            long playerVoidCoins = master != null ? master.voidCoins : 0L;

            return new
            {
                display_name = pname,
                network_user_id = ppid,
                is_local = isLocalPlayer,
                is_bot = isBot,
                gold = playerGold,
                void_coins = playerVoidCoins,
                survivor = new { name = body.GetDisplayName(), body_name = StripCloneSuffix(body.name) },
                stats = stats,
                items = new List<object>(_reusableItems),
                buffs = BuildBuffsArray(body)
            };
        }

        /// <summary>
        /// Without a run, or if any lookup throws, this returns index 0 with empty name strings.
        /// The name is reported only when a DifficultyDef exists.
        /// </summary>
        private static object BuildDifficultyBlock()
        {
            int diffIndex = 0;
            string diffName = "";
            string diffToken = "";
            try
            {
                if (Run.instance != null)
                {
                    diffIndex = (int)Run.instance.selectedDifficulty;
                    var diffDef = DifficultyCatalog.GetDifficultyDef(Run.instance.selectedDifficulty);
                    if (diffDef != null)
                    {
                        diffName = Language.GetString(diffDef.nameToken);
                        diffToken = diffDef.nameToken;
                    }
                }
            }
            catch { }
            return new { index = diffIndex, name = diffName, name_token = diffToken };
        }

        /// <summary>
        /// Scans every artifact index from 0 to artifactCount - 1 and keeps the ones enabled in the
        /// current run. With no artifact manager it returns an empty list; if a read throws, the
        /// artifacts found so far are returned.
        /// </summary>
        private static List<object> BuildEnabledArtifactsList()
        {
            var artifactsEnabled = new List<object>();
            try
            {
                if (RunArtifactManager.instance == null) return artifactsEnabled;
                for (int i = 0; i < ArtifactCatalog.artifactCount; i++)
                {
                    ArtifactDef artifactDef = ArtifactCatalog.GetArtifactDef((ArtifactIndex)i);
                    if (artifactDef != null && RunArtifactManager.instance.IsArtifactEnabled(artifactDef))
                    {
                        artifactsEnabled.Add(new { id = artifactDef.cachedName, name = Language.GetString(artifactDef.nameToken) });
                    }
                }
            }
            catch (Exception ex) { Log.LogWarning("[Broadcast] Error scanning artifacts: " + ex.Message); }
            return artifactsEnabled;
        }

        /// <summary>
        /// Assembles inventory_update from the caller's players plus stage, timer, difficulty,
        /// artifacts and world state. The world scan is throttled by WorldScanInterval unless
        /// forceScan is set, artifacts are rebuilt only when the stage number changes, and ground
        /// items are rebuilt on every call from _trackedPickups.
        /// </summary>
        private Dictionary<string, object> BuildInventoryPayload(List<object> players, bool forceScan)
        {
            Dictionary<string, object> stage = BuildStageBlock();
            // This unboxing cast needs BuildStageBlock to store "number" as a boxed int; any other
            // numeric type would throw here.
            int curStage = (int)stage["number"];

            // The world scan runs on a 5 s timer rather than on every broadcast,
            // unless the caller forces a fresh scan.
            if (forceScan || Time.unscaledTime - _lastWorldScanTime >= WorldScanInterval)
            {
                _lastWorldScanTime = Time.unscaledTime;
                ScanWorldState();
            }
            // The stage number is the artifact cache key, so artifact changes within a stage only
            // show up at the next stage change.
            if (_cachedArtifactStage != curStage)
            {
                _cachedArtifactStage = curStage;
                _cachedArtifacts = BuildEnabledArtifactsList();
            }

            // Ground items come from the tracked pickup list.
            _reusableGroundItems.Clear();
            try
            {
                foreach (var pickup in _trackedPickups)
                {
                    // Null entries in the tracked list, and pickups with no catalog def, are
                    // skipped. Each remaining pickup is reported with count 1.
                    if (pickup == null) continue;
                    PickupDef def = PickupCatalog.GetPickupDef(pickup.pickupIndex);
                    if (def == null) continue;
                    _reusableGroundItems.Add(BuildPickupRef(def, 1, false));
                }
            }
            catch (Exception ex) { Log.LogWarning("[Scan] Error scanning ground items: " + ex.Message); }

            var payload = NewEnvelope("inventory_update");
            bool isHost = false;
            // is_host reflects NetworkServer.active and falls back to false if the check throws.
            try { isHost = NetworkServer.active; } catch { }
            payload["is_host"] = isHost;
            payload["timer"] = BuildTimerBlock();
            payload["stage"] = stage;
            payload["difficulty"] = BuildDifficultyBlock();
            // Cached collections are copied into new lists and dictionaries, so the payload never
            // shares instances with caches that later scans rebuild.
            payload["artifacts"] = new List<object>(_cachedArtifacts);
            payload["world"] = new
            {
                chests_remaining = _cachedChestsRemaining,
                shops_remaining = _cachedShopsRemaining,
                equipment_barrels_remaining = _cachedEquipmentBarrelsRemaining,
                shop_items = new List<object>(_cachedShopItems),
                printer_items = new List<object>(_cachedPrinterItems),
                ground_items = new List<object>(_reusableGroundItems),
                command_items = new List<object>(_cachedCommandItems),
                drones = new List<object>(_cachedDrones),
                shrines = new List<object>(_cachedShrines),
                chests_by_kind = new Dictionary<string, int>(_cachedChestsByKind, StringComparer.Ordinal),
                specials = new
                {
                    newt_altars = _cachedNewtAltars,
                    lunar_pods = _cachedLunarPods,
                    scrappers = _cachedScrappers,
                    void_cradles = _cachedVoidCradles,
                    printers = _cachedPrinters
                },
                minions = new
                {
                    total = _cachedMinionTotal,
                    by_owner = new List<object>(_cachedMinions)
                },
                teleporter = BuildTeleporterBlock(),
                boss = BuildBossBlock()
            };
            payload["players"] = players;
            return payload;
        }

        /// <summary>
        /// Runs a world scan one frame later, outside the periodic throttle. It also resets the
        /// scan timer, so the next periodic scan waits a full interval.
        /// </summary>
        private IEnumerator ForcedWorldScanNextFrame()
        {
            // Waits one frame, then scans regardless of the periodic throttle.
            yield return null;
            WrapHook("forced_world_scan", () =>
            {
                _lastWorldScanTime = Time.unscaledTime;
                ScanWorldState();
            });
        }

        /// <summary>
        /// Returns an empty list when no run exists. Players lacking a master, a body or an
        /// inventory are left out, so dead players without a body are missing from the update.
        /// </summary>
        private List<object> BuildAllPlayers()
        {
            var players = new List<object>();
            if (Run.instance == null) return players;

            foreach (var pcmc in PlayerCharacterMasterController.instances)
            {
                CharacterMaster master = pcmc?.master;
                if (master == null) continue;
                CharacterBody body = master.GetBody();
                if (body == null) continue;
                Inventory inv = master.inventory;
                if (inv == null) continue;
                players.Add(BuildPlayerData(pcmc, inv, body));
            }

            return players;
        }
    }
}
