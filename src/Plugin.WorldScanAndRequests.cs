/*
 * Builds and routes the mod's outgoing messages and keeps cached snapshots of world state. Run
 * events are stamped with a severity, optionally journaled as a copy, and queued for broadcast.
 * Replies to one session go through a bounded caller queue instead, and both paths wake the
 * serializer through _serializeSignal. ScanWorldState prunes destroyed tracked objects, then
 * rebuilds the cached counts and lists for chests, shops, printers, command pickers, interactables
 * and minions. Client requests are reserved per session by TryQueueRequest, then drained in small
 * time-boxed batches by DrainRequests, which dispatches each one to a handler and always releases
 * its reservation.
 */
using BepInEx;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using MonoMod.RuntimeDetour;
using Newtonsoft.Json;
using RoR2;
using RoR2ItemSync.Dump;
using UnityEngine;
using UnityEngine.Networking;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace RoR2ItemSync
{
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Returns the same dictionary that is broadcast, so a caller that edits the result after
        /// return edits the broadcast payload too. The journal gets the DeepCopyPayload result
        /// instead. A populate failure is logged, and the partly filled event is still journaled
        /// and broadcast.
        /// </summary>
        internal static Dictionary<string, object> EmitRunEvent(string type, string severity, Action<Dictionary<string, object>> populate = null, bool journalable = true)
        {
            // The check is exact and case-sensitive, so "Major", null or any other value is logged
            // and replaced with "minor".
            if ((severity != "major") && (severity != "minor"))
            {
                Log.LogWarning("[Journal] Event '" + type + "' has invalid severity '" + severity + "', defaulting to 'minor'");
                severity = "minor";
            }
            var evt = NewEnvelope(type);
            evt["severity"] = severity;
            try
            {
                if (populate != null) { populate(evt); }
            }
            catch (Exception ex) { Log.LogError("[Journal] populate threw for '" + type + "': " + ex); }
            // Counted before journaling, so events whose journal step fails are still counted.
            Interlocked.Increment(ref _diagEmitRunEventCount);
            if (journalable)
            {
                try
                {
                    var sw = Stopwatch.StartNew();
                    // Copy time is measured in Stopwatch ticks, whose length depends on
                    // Stopwatch.Frequency, so the diagnostics totals and the threshold below are
                    // in those units.
                    Dictionary<string, object> copy = DeepCopyPayload(evt);
                    sw.Stop();
                    long ticks = sw.ElapsedTicks;
                    Interlocked.Add(ref _diagDeepCopyTotalTicks, ticks);
                    // Lock-free maximum update. Reread the stored max and try to swap in ticks
                    // only while ticks is larger. Example: stored 700, ticks 900; if another
                    // thread has already raised it to 1000, the retry reads 1000 and the loop
                    // stops without writing.
                    long prev;
                    do
                    {
                        prev = Interlocked.Read(ref _diagDeepCopyMaxTicks);
                    }
                    while (ticks > prev && Interlocked.CompareExchange(ref _diagDeepCopyMaxTicks, ticks, prev) != prev);
                    // Slow copies are counted every time, but the warning goes through
                    // ThrottledWarn under the key "emit_slow", so bursts do not flood the log.
                    if (ticks > SlowEmitTicksThreshold)
                    {
                        Interlocked.Increment(ref _diagSlowEmitCount);
                        ThrottledWarn("emit_slow", $"[Diag] EmitRunEvent deep-copy slow: type={type} ticks={ticks}", 5000);
                    }
                    // A failure here or in the copy is logged only; the event is still broadcast
                    // below.
                    AppendToJournal(copy);
                }
                catch (Exception ex) { Log.LogError("[Journal] AppendToJournal failed for '" + type + "': " + ex.Message); }
            }
            // Broadcast happens whether or not journalable is set or journaling failed.
            EnqueueBroadcast(evt);
            return evt;
        }
        /// <summary>
        /// Silently drops the payload for a null or disconnected session or a null payload. If the
        /// bounded queue refuses it, the session is disconnected instead of losing a reply it was
        /// expecting.
        /// </summary>
        internal static void SendPayloadTo(SyncBehavior session, object payload)
        {
            if ((session == null) || !session.IsConnected || (payload == null)) { return; }
            if (!_callerSendQueue.TryEnqueue((session, payload)))
            {
                session.Disconnect("Response queue is full. Reconnect and retry.");
                return;
            }
            // Wakes the serializer so the queued item is picked up.
            _serializeSignal.Set();
        }
        /// <summary>
        /// No capacity check here, unlike SendPayloadTo; the broadcast queue's Enqueue has no
        /// failure result to act on.
        /// </summary>
        private static void EnqueueBroadcast(object payload)
        {
            _broadcastQueue.Enqueue(payload);
            _serializeSignal.Set();
        }
        /// <summary>
        /// Pause detection compares how far the run stopwatch moved with how much real time passed.
        /// The run counts as paused when the stopwatch advanced less than a quarter of the real
        /// interval. Example: 0.4 s real, stopwatch moved 0.05 s, 0.05 &lt; 0.1, so paused.
        /// </summary>
        private static object BuildTimerBlock()
        {
            float t = 0f, stage = 0f, diff = 0f;
            bool focused = true;
            if (Run.instance != null)
            {
                // Each game read is guarded on its own, so one failing property leaves that field
                // at 0 and does not discard the others.
                try { t = Run.instance.GetRunStopwatch(); } catch { }
                try { diff = Run.instance.difficultyCoefficient; } catch { }
                // Clamped at zero so a stage start recorded after the current stopwatch reading
                // yields 0, not a negative value.
                stage = t - _stageStartRunSeconds;
                if (stage < 0f) { stage = 0f; }
                float rt = Time.realtimeSinceStartup;
                if (_pausePrevRunSeconds >= 0f && _pausePrevRealtime >= 0f)
                {
                    float dT = rt - _pausePrevRealtime;
                    // Intervals shorter than 0.1 s keep the old baseline and the cached verdict,
                    // so the window keeps widening until it is long enough to judge.
                    if (dT >= 0.1f)
                    {
                        _pauseCached = (t - _pausePrevRunSeconds) < (dT * 0.25f);
                        _pausePrevRunSeconds = t;
                        _pausePrevRealtime = rt;
                    }
                    /* else: keep cached verdict; widen window before recomputing */
                }
                else
                {
                    // First call with a run only records the baseline. is_paused reports the
                    // cached value, which is false after a reset.
                    _pausePrevRunSeconds = t;
                    _pausePrevRealtime = rt;
                }
            }
            else
            {
                // With no run, the baseline and verdict are reset so the next run starts with a
                // fresh window.
                _pausePrevRunSeconds = -1f;
                _pausePrevRealtime = -1f;
                _pauseCached = false;
            }
            // Focus defaults to true when Application.isFocused throws.
            try { focused = Application.isFocused; } catch { }
            return new { run_seconds = t, stage_seconds = stage, difficulty_coefficient = diff, is_paused = _pauseCached, has_focus = focused };
        }
        /// <summary>
        /// Returns null when there is no teleporter or an unexpected error occurs. Each field has
        /// its own fallback: state "Idle", charge 0, not charged.
        /// </summary>
        private static object BuildTeleporterBlock()
        {
            try
            {
                TeleporterInteraction tp = TeleporterInteraction.instance;
                if (tp == null) { return null; }
                string state = "Idle";
                float charge = 0f;
                bool charged = false;
                try { state = EnumName<TeleporterInteraction.ActivationState>.Of(tp.activationState); } catch { }
                try { charge = tp.chargeFraction; } catch { }
                try { charged = tp.isCharged; } catch { }
                // is_charging is derived from the state name only; both "Charging" and
                // "IdleToCharging" count.
                return new { state = state, charge_fraction = charge, is_charging = (state == "Charging") || (state == "IdleToCharging"), is_charged = charged };
            }
            catch { return null; }
        }
        /// <summary>
        /// Returns the first tracked boss group that shows a HUD health bar and has positive max
        /// and current health; otherwise null. Groups at zero observed health are skipped, so a
        /// boss that has just died does not appear.
        /// </summary>
        private static object BuildBossBlock()
        {
            try
            {
                var groups = InstanceTracker.GetInstancesList<BossGroup>();
                if (groups == null)
                {
                    return null;
                }
                for (int gi = 0; gi < groups.Count; gi++)
                {
                    BossGroup grp = groups[gi];
                    if (grp == null || !grp.shouldDisplayHealthBarOnHud)
                    {
                        continue;
                    }
                    float total = 0f;
                    float observed = 0f;
                    try { total = grp.totalMaxObservedMaxHealth; observed = grp.totalObservedHealth; } catch { }
                    if (total <= 0f || observed <= 0f)
                    {
                        continue;
                    }
                    string barName = "";
                    string barSubtitle = "";
                    try { barName = grp.bestObservedName ?? ""; } catch { }
                    // Strips anything between angle brackets, such as rich-text color tags, then
                    // trims the subtitle.
                    try { barSubtitle = Regex.Replace(grp.bestObservedSubtitle ?? "", "<[^>]+>", "").Trim(); } catch { }
                    return new { name = barName, subtitle = barSubtitle, health = observed, max_health = total, body_name = ResolveBossBarBodyName(grp, barName) };
                }
            }
            catch { }
            return null;
        }
        /// <summary>
        /// Picks the first body whose display name appears, case-insensitively, inside the bar
        /// name. If none matches, it uses the first body seen. It returns that body's object name
        /// without the clone suffix, or "" when there are no bodies or an error occurs.
        /// </summary>
        private static string ResolveBossBarBodyName(BossGroup group, string barName)
        {
            try
            {
                CharacterBody candidate = null;
                CharacterBody fallback = null;
                foreach (CharacterBody b in GetBossGroupBodies(group))
                {
                    if (fallback == null) { fallback = b; }
                    string disp = "";
                    try { disp = b.GetDisplayName() ?? ""; } catch { }
                    // Bodies with an empty display name are never matched but can still serve as
                    // the fallback.
                    if (disp.Length == 0) { continue; }
                    if ((barName ?? "").IndexOf(disp, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        candidate = b;
                        break;
                    }
                }
                CharacterBody chosen = candidate ?? fallback;
                return (chosen != null) ? (StripCloneSuffix(chosen.name) ?? "") : "";
            }
            catch { return ""; }
        }
        /// <summary>
        /// Reads the body's active-buff array and its count through reflected fields. If either
        /// field was not found, or the array is missing, the result is an empty list. Hidden buffs,
        /// buffs without an icon and zero-stack entries are left out. An exception partway through
        /// returns the entries gathered so far.
        /// </summary>
        private static List<object> BuildBuffsArray(CharacterBody body)
        {
            var outBuffs = new List<object>(8);
            try
            {
                if (body == null || (_activeBuffsListField == null) || (_activeBuffsListCountField == null)) { return outBuffs; }
                BuffIndex[] list = _activeBuffsListField.GetValue(body) as BuffIndex[];
                if (list == null) { return outBuffs; }
                int count = 0;
                try { count = (int)_activeBuffsListCountField.GetValue(body); } catch { }
                // The count is clamped so a stale or larger count cannot index past the array.
                if (count > list.Length) { count = list.Length; }
                for (int i = 0; i < count; i++)
                {
                    BuffDef def = BuffCatalog.GetBuffDef(list[i]);
                    if (def == null || def.isHidden || (def.iconSprite == null)) { continue; }
                    int stacks = 0;
                    try { stacks = body.GetBuffCount(list[i]); } catch { }
                    if (stacks <= 0) { continue; }
                    outBuffs.Add(new Dictionary<string, object>(StringComparer.Ordinal)
                    {
                        ["id"] = def.name,
                        ["stacks"] = stacks,
                        ["is_debuff"] = def.isDebuff
                    });
                }
            }
            catch { }
            return outBuffs;
        }
        internal static string BuildHelloMessage()
        {
            var envelope = NewEnvelope("hello");
            envelope["mod_name"] = PluginName;
            envelope["mod_version"] = PluginVersion;
            envelope["ror2_version"] = _cachedRoR2Version;
            // world_scan_ms is announced as a fixed 5000 rather than read from a setting.
            envelope["broadcast_intervals"] = new { inventory_update_ms = BroadcastIntervalMs, world_scan_ms = 5000 };
            envelope["capabilities"] = new[] {
                "inventory_update",
                "run_started",
                "run_ended",
                "stage_changed",
                "player_died",
                "pickup_granted",
                "ping",
                "request_world_state",
                "request_run_summary",
                "run_report_stats",
                "request_loadout",
                "request_modded_items",
                "request_run_journal",
                "teleporter_activated",
                "teleporter_charged",
                "shrine_mountain_activated",
                "newt_altar_used",
                "chest_opened",
                "shrine_used",
                "purchase_made",
                "boss_defeated",
                "scrapper_used",
                "item_transformed",
                "player_respawned",
                "loop_started",
                "request_challenges",
                "error"
            };
            // Archive message types are advertised only when Archives exists.
            if (Archives != null)
            {
                envelope["capabilities"] = ((string[])envelope["capabilities"]).Concat(new[] {
                    "run_archive_start", "run_archive_chunk", "run_archive_end",
                    "run_archives_available", "request_run_archive", "request_run_archives",
                    "ack_run_archive"
                }).ToArray();
            }
            return JsonConvert.SerializeObject(envelope);
        }
        /// <summary>
        /// Empties every tracking collection, including the multishop terminal set that
        /// ScanWorldState rebuilds.
        /// </summary>
        private void ClearTrackedInstances()
        {
            _trackedChests.Clear();
            _trackedMultiShops.Clear();
            _trackedShopTerminals.Clear();
            _trackedPickups.Clear();
            _trackedPickers.Clear();
            _trackedInteractables.Clear();
            _multiShopTerminalSet.Clear();
        }
        /// <summary>
        /// Drops entries whose Unity object is gone, so scans neither count nor dereference them. A
        /// failure is logged, and the scan goes on with whatever remains.
        /// </summary>
        private void PruneTrackedInstances()
        {
            try
            {
                RemoveDeadKeys(_trackedChests);
                RemoveDeadKeys(_trackedMultiShops);
                RemoveDeadKeys(_trackedShopTerminals);
                _trackedPickups.RemoveWhere(p => p == null);
                _trackedPickers.RemoveWhere(p => p == null);
                RemoveDeadKeys(_trackedInteractables);
            }
            catch (Exception ex)
            {
                Log.LogWarning("[Scan] Prune of tracked instances failed: " + ex.Message);
            }
        }
        /// <summary>
        /// Dead keys are collected first and removed afterwards, because a Dictionary cannot be
        /// modified while its keys are enumerated. The list is only allocated when a dead key is
        /// found.
        /// </summary>
        private static void RemoveDeadKeys<TKey, TValue>(Dictionary<TKey, TValue> dict) where TKey : UnityEngine.Object
        {
            List<TKey> dead = null;
            foreach (TKey k in dict.Keys)
            {
                if (k == null)
                {
                    (dead ?? (dead = new List<TKey>())).Add(k);
                }
            }
            if (dead != null)
            {
                foreach (TKey k in dead) { dict.Remove(k); }
            }
        }
        /// <summary>
        /// Each section resets its own caches and has its own try, so an exception leaves that
        /// section partial but does not stop the later sections or the interactable and minion
        /// scans.
        /// </summary>
        private void ScanWorldState()
        {
            PruneTrackedInstances();
            _cachedChestsRemaining = 0;
            _cachedEquipmentBarrelsRemaining = 0;
            _cachedChestsByKind.Clear();
            _cachedLunarPods = 0;
            try
            {
                foreach (var kvp in _trackedChests)
                {
                    ChestBehavior cb = kvp.Key;
                    PurchaseInteraction pi = kvp.Value;
                    // Only chests whose purchase is still available are counted.
                    if ((cb == null) || (pi == null) || !pi.available)
                    {
                        continue;
                    }
                    // A chest whose drop table name contains "Equipment" counts as an equipment
                    // barrel; every other available chest counts as a chest. Both are also tallied
                    // by kind below.
                    if ((cb.dropTable != null) && (cb.dropTable.name != null) && cb.dropTable.name.Contains("Equipment"))
                    {
                        _cachedEquipmentBarrelsRemaining++;
                    }
                    else
                    {
                        _cachedChestsRemaining++;
                    }
                    string kind = "small";
                    // Kind falls back to "small" when DetectChestKind throws.
                    try { kind = DetectChestKind(cb.gameObject != null ? cb.gameObject.name : ""); } catch { }
                    int c;
                    // TryGetValue leaves c at 0 for an unseen kind, so the first chest of a kind
                    // stores 1.
                    _cachedChestsByKind.TryGetValue(kind, out c);
                    _cachedChestsByKind[kind] = c + 1;
                    if (kind == "lunar")
                    {
                        _cachedLunarPods++;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.LogWarning("[Scan] Error scanning chests: " + ex.Message);
            }
            _cachedShopsRemaining = 0;
            _cachedShopItems.Clear();
            // Rebuilt here so the printer section below can skip terminals that belong to a
            // multishop; the shop section therefore has to run first.
            _multiShopTerminalSet.Clear();
            try
            {
                foreach (var kvp in _trackedMultiShops)
                {
                    var controller = kvp.Key;
                    if (controller == null)
                    {
                        continue;
                    }
                    bool anyAvailable = false;
                    foreach (var pair in kvp.Value)
                    {
                        ShopTerminalBehavior stb = pair.Item1;
                        PurchaseInteraction pur = pair.Item2;
                        if (stb != null)
                        {
                            // Every terminal of a live multishop joins the set, including
                            // unavailable ones, so none of them is mistaken for a printer.
                            _multiShopTerminalSet.Add(stb);
                        }
                        if ((pur == null) || !pur.available)
                        {
                            continue;
                        }
                        anyAvailable = true;
                        // Items are listed only for unpurchased terminals with a valid pickup, and
                        // their hidden flag is passed along.
                        if ((stb != null) && !stb.NetworkhasBeenPurchased)
                        {
                            PickupIndex pickupIndex = stb.CurrentPickup().pickupIndex;
                            if (pickupIndex.isValid)
                            {
                                PickupDef def = PickupCatalog.GetPickupDef(pickupIndex);
                                if (def != null)
                                {
                                    _cachedShopItems.Add(BuildPickupRef(def, 1, stb.Networkhidden));
                                }
                            }
                        }
                    }
                    // A multishop counts as remaining when at least one of its terminals is still
                    // purchasable.
                    if (anyAvailable)
                    {
                        _cachedShopsRemaining++;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.LogWarning("[Scan] Error scanning shops: " + ex.Message);
            }
            _cachedPrinterItems.Clear();
            _cachedPrinters = 0;
            try
            {
                foreach (var kvp in _trackedShopTerminals)
                {
                    ShopTerminalBehavior stb = kvp.Key;
                    PurchaseInteraction pur = kvp.Value;
                    // Standalone terminals only.
                    if ((stb == null) || _multiShopTerminalSet.Contains(stb) || (pur == null) || !pur.available)
                    {
                        continue;
                    }
                    try
                    {
                        // Only objects whose name starts with "Duplicator" raise the printer
                        // count, but the item of every available standalone terminal is still
                        // added to the printer item list.
                        if ((stb.gameObject != null) && StripCloneSuffix(stb.gameObject.name).StartsWith("Duplicator", StringComparison.Ordinal))
                        {
                            _cachedPrinters++;
                        }
                    }
                    catch { }
                    PickupIndex pickupIndex = stb.CurrentPickup().pickupIndex;
                    if (!pickupIndex.isValid)
                    {
                        continue;
                    }
                    PickupDef def = PickupCatalog.GetPickupDef(pickupIndex);
                    if (def != null)
                    {
                        _cachedPrinterItems.Add(BuildPickupRef(def, 1, false));
                    }
                }
            }
            catch (Exception ex)
            {
                Log.LogWarning("[Scan] Error scanning printers: " + ex.Message);
            }
            _cachedCommandItems.Clear();
            try
            {
                foreach (PickupPickerController ctrl in _trackedPickers)
                {
                    if (ctrl == null)
                    {
                        continue;
                    }
                    PickupPickerController.Option[] opts = ctrl.options;
                    // Pickers with no options are skipped; only the tier of the first option is
                    // recorded.
                    if ((opts == null) || (opts.Length <= 0))
                    {
                        continue;
                    }
                    PickupDef def = PickupCatalog.GetPickupDef(opts[0].pickup.pickupIndex);
                    if (def != null)
                    {
                        _cachedCommandItems.Add(new { tier = GetTierName(def.itemTier) });
                    }
                }
            }
            catch (Exception ex)
            {
                Log.LogWarning("[Scan] Error scanning command items: " + ex.Message);
            }
            // Runs even if earlier sections logged errors.
            ScanInteractables();
            ScanMinions();
        }
        /// <summary>
        /// Rebuilds drone, shrine, newt altar, void cradle and scrapper caches from the tracked
        /// purchase interactions, dispatching on each entry's Kind. Kinds other than the four
        /// handled are ignored.
        /// </summary>
        private void ScanInteractables()
        {
            _cachedDrones.Clear();
            _cachedShrines.Clear();
            _cachedNewtAltars = 0;
            _cachedVoidCradles = 0;
            _cachedScrappers = 0;
            try
            {
                foreach (var kvp in _trackedInteractables)
                {
                    PurchaseInteraction pi = kvp.Key;
                    TrackedInteractable t = kvp.Value;
                    if ((pi == null) || (t == null))
                    {
                        continue;
                    }
                    bool available = false;
                    int cost = 0;
                    // Availability and cost default to false and 0 when they can't be read.
                    try { available = pi.available; } catch { }
                    try { cost = pi.cost; } catch { }
                    string kind = t.Kind;
                    if (kind == "drone")
                    {
                        if (!available) { continue; }
                        // Prefers the resolved summon name. When it is empty, the localized
                        // display-name token is used, and "" if that also throws.
                        string droneName = ResolveSummonName(pi, out string bodyName);
                        if (string.IsNullOrEmpty(droneName))
                        {
                            try { droneName = Language.GetString(pi.displayNameToken ?? ""); } catch { droneName = ""; }
                        }
                        _cachedDrones.Add(new { body_name = bodyName ?? "", name = droneName ?? "", cost = cost });
                    }
                    else if (kind == "shrine")
                    {
                        // Shrines are listed whether or not they are available, with the flag and
                        // the remaining uses, which may be null.
                        int? usesLeft = ReadShrineUsesLeft(t);
                        _cachedShrines.Add(new { kind = t.ShrineKind, cost = cost, available = available, uses_left = usesLeft });
                    }
                    else if (kind == "newt_altar")
                    {
                        if (available) { _cachedNewtAltars++; }
                    }
                    else if (kind == "void_cradle")
                    {
                        if (available) { _cachedVoidCradles++; }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.LogWarning("[Scan] Error scanning interactables: " + ex.Message);
            }
            try
            {
                // Scrappers are counted from the tracked pickers that carry a ScrapperController,
                // not from the interactable table.
                foreach (PickupPickerController ctrl in _trackedPickers)
                {
                    if (ctrl == null)
                    {
                        continue;
                    }
                    try
                    {
                        if (ctrl.GetComponent<ScrapperController>() != null)
                        {
                            _cachedScrappers++;
                        }
                    }
                    catch { }
                }
            }
            catch (Exception ex)
            {
                Log.LogWarning("[Scan] Error counting scrappers: " + ex.Message);
            }
        }
        /// <summary>
        /// Groups every minion owned by a player-controlled master under that player's id. Masters
        /// without an owner, whose owner is not a player, without a body, or whose owner id cannot
        /// be resolved are skipped. _cachedMinionTotal counts only the minions actually added.
        /// </summary>
        private void ScanMinions()
        {
            _cachedMinions.Clear();
            _cachedMinionTotal = 0;
            try
            {
                var masters = CharacterMaster.readOnlyInstancesList;
                if (masters == null)
                {
                    return;
                }
                var displayNames = new Dictionary<string, string>(StringComparer.Ordinal);
                // Owners are emitted in the order first seen while walking the master list, not in
                // dictionary order.
                var insertionOrder = new List<string>();
                var minionsByOwner = new Dictionary<string, List<object>>(StringComparer.Ordinal);
                for (int i = 0; i < masters.Count; i++)
                {
                    CharacterMaster m = masters[i];
                    if (m == null)
                    {
                        continue;
                    }
                    MinionOwnership own = null;
                    try { own = m.minionOwnership; } catch { }
                    CharacterMaster owner = (own != null) ? own.ownerMaster : null;
                    if (owner == null)
                    {
                        continue;
                    }
                    PlayerCharacterMasterController pcmc = owner.playerCharacterMasterController;
                    if (pcmc == null)
                    {
                        continue;
                    }
                    CharacterBody minionBody = null;
                    try { minionBody = m.GetBody(); } catch { }
                    if (minionBody == null)
                    {
                        continue;
                    }
                    string ownerId = ResolvePlayerId(owner, owner.GetBody(), pcmc.networkUser);
                    if (string.IsNullOrEmpty(ownerId))
                    {
                        continue;
                    }
                    List<object> list;
                    if (!minionsByOwner.TryGetValue(ownerId, out list))
                    {
                        list = new List<object>();
                        minionsByOwner[ownerId] = list;
                        // The owner's display name is resolved once, when their first minion is
                        // found.
                        displayNames[ownerId] = ResolveDisplayName(pcmc.networkUser, owner.GetBody());
                        insertionOrder.Add(ownerId);
                    }
                    string bodyName = StripCloneSuffix(minionBody.name);
                    string minionName;
                    try
                    {
                        minionName = minionBody.GetDisplayName();
                    }
                    catch
                    {
                        // Falls back to the body's object name when the display name can't be
                        // read.
                        minionName = bodyName;
                    }
                    float hp = 0f, max = 0f, shield = 0f, barrier = 0f;
                    bool alive = false;
                    // Without a health component, health, shield and barrier stay 0 and is_alive
                    // stays false, while max health is still read from the body.
                    try
                    {
                        HealthComponent hc = minionBody.healthComponent;
                        if (hc != null)
                        {
                            hp = hc.health;
                            shield = hc.shield;
                            barrier = hc.barrier;
                            alive = hc.alive;
                        }
                        max = minionBody.maxHealth;
                    }
                    catch { }
                    var stats = new Dictionary<string, object>(StringComparer.Ordinal)
                    {
                        ["health"] = hp,
                        ["max_health"] = max,
                        ["shield"] = shield,
                        ["barrier"] = barrier,
                        ["is_alive"] = alive
                    };
                    var mItems = new List<object>();
                    try
                    {
                        Inventory inv = m.inventory;
                        if (inv != null)
                        {
                            // An inventory failure leaves this minion with an empty or partial
                            // item list rather than dropping it.
                            AppendInventoryRefs(inv, mItems);
                        }
                    }
                    catch { }
                    list.Add(new Dictionary<string, object>(StringComparer.Ordinal)
                    {
                        ["body_name"] = bodyName,
                        ["name"] = minionName,
                        ["stats"] = stats,
                        ["items"] = mItems
                    });
                    _cachedMinionTotal++;
                }
                foreach (string ownerId in insertionOrder)
                {
                    List<object> list = minionsByOwner[ownerId];
                    _cachedMinions.Add(new Dictionary<string, object>(StringComparer.Ordinal)
                    {
                        ["owner_network_user_id"] = ownerId,
                        ["owner_display_name"] = displayNames[ownerId],
                        ["count"] = list.Count,
                        ["bots"] = list
                    });
                }
            }
            catch (Exception ex)
            {
                Log.LogWarning("[Scan] Error scanning minions: " + ex.Message);
            }
        }
        /// <summary>
        /// Returns "?" when any link in the chain is null and "(disposed)" when reading it throws,
        /// so it is usable in log lines for closed sessions.
        /// </summary>
        private static string SafeEndpoint(SyncBehavior session)
        {
            try { return session?.Context?.UserEndPoint?.ToString() ?? "?"; }
            catch { return "(disposed)"; }
        }
        /// <summary>
        /// Lists every non-null achievement. Each is marked unlocked only when a first local user
        /// profile exists and has it, so with no profile all report false.
        /// </summary>
        private void SendChallengesTo(SyncBehavior session)
        {
            if ((session == null) || !session.IsConnected)
            {
                return;
            }
            UserProfile up = LocalUserManager.GetFirstLocalUser()?.userProfile;
            var list = new List<object>();
            foreach (AchievementDef ad in AchievementManager.allAchievementDefs)
            {
                if (ad == null) { continue; }
                list.Add(new { id = ad.identifier, name = Language.GetString(ad.nameToken), description = Language.GetString(ad.descriptionToken), unlocked = (up != null) && up.HasAchievement(ad.identifier) });
            }
            SendPayloadTo(session, new { type = "challenges", schema_version = 1, challenges = list });
            Log.LogInfo($"[Challenges] Sent {list.Count} challenges to {SafeEndpoint(session)}");
        }
        private void SendModdedItemsTo(SyncBehavior session)
        {
            if ((session == null) || !session.IsConnected)
            {
                return;
            }
            // One pending catalog build per session, at most 64 in total. A duplicate or excess
            // request gets a rate_limited error immediately.
            if (_catalogRequests.Count >= 64 || !_catalogRequests.Add(session))
            {
                session.SendJsonAsync(BuildErrorJson("rate_limited", "Catalog build already pending or busy.", "request_modded_items", null, 1000));
                return;
            }
            StartCoroutine(BuildModdedItemsFor(session));
        }
        /// <summary>
        /// Steps the ItemDumper enumerator by hand so an exception from MoveNext can be caught,
        /// since C# forbids yield inside a try that has a catch. Stepping stops when the session
        /// disconnects, the build ends or it throws. The finally block always disposes the
        /// enumerator and frees the session's slot so it can ask again.
        /// </summary>
        private IEnumerator BuildModdedItemsFor(SyncBehavior session)
        {
            IEnumerator build = ItemDumper.GetModdedItems(delegate (ItemDumper.CatalogResult result)
            {
                SendModdedItemsResult(session, result);
            });
            try
            {
                while (session.IsConnected)
                {
                    bool running;
                    try
                    {
                        running = build.MoveNext();
                    }
                    catch (Exception ex)
                    {
                        // A failed build sends the client an error instead of leaving it waiting.
                        session.SendJsonAsync(BuildErrorJson("catalog_unavailable", "Catalog build failed.", "request_modded_items", null, null));
                        ThrottledWarn("catalog_build", "[Dump] Catalog build failed: " + ex.Message, 5000);
                        yield break;
                    }
                    if (!running)
                    {
                        yield break;
                    }
                    // Yields whatever the inner build yielded, so its waits still apply inside
                    // this coroutine.
                    yield return build.Current;
                }
            }
            finally
            {
                (build as IDisposable)?.Dispose();
                _catalogRequests.Remove(session);
            }
        }
        /// <summary>
        /// Sends a start message with the aggregated mods, one message per item, then an end
        /// message whose ok is true only when Failed is 0. All of them go as one PayloadBatch
        /// through the caller queue, so a full queue disconnects the session rather than sending a
        /// partial catalog.
        /// </summary>
        private void SendModdedItemsResult(SyncBehavior session, ItemDumper.CatalogResult result)
        {
            if (!session.IsConnected)
            {
                return;
            }
            List<object> items = result.Items;
            object[] mods = AggregateMods(items);
            var messages = new List<object>(items.Count + 2);
            messages.Add(new { type = "modded_items_start", schema_version = 1, count = result.Count, mods = mods });
            foreach (object item in items)
            {
                messages.Add(new { type = "modded_item", schema_version = 1, item = item });
            }
            messages.Add(new { type = "modded_items_end", schema_version = 1, ok = result.Failed == 0, sent = items.Count, failed = result.Failed });
            SendPayloadTo(session, new PayloadBatch(messages));
            Log.LogInfo($"[ModdedItems] Queued {items.Count} modded items for {SafeEndpoint(session)}");
        }
        /// <summary>
        /// Reserves a per-session request slot before queuing. If the shared queue refuses the
        /// entry, the slot is released again and false is returned. A successful reservation is
        /// released by DrainRequests once the request is handled.
        /// </summary>
        internal static bool TryQueueRequest(SyncBehavior session, string type, RunJournalRequest journal)
        {
            if ((session == null) || !session.ReserveRequest()) { return false; }
            if (_requests.TryEnqueue((session, type, journal))) { return true; }
            session.ReleaseRequest();
            return false;
        }
        private void DrainRequests()
        {
            var sw = Stopwatch.StartNew();
            int processed = 0;
            // Handles at most 16 requests or roughly 4 ms per call, whichever comes first. The
            // clock is checked before each dequeue, so one slow handler can still run past 4 ms.
            while (processed < 16 && sw.Elapsed.TotalMilliseconds < 4d)
            {
                if (!_requests.TryDequeue(out var req)) { break; }
                SyncBehavior session = req.Session;
                try
                {
                    // Requests from disconnected sessions and of unknown types are dequeued
                    // without a reply, but their reservation is still released below.
                    if (session.IsConnected)
                    {
                        switch (req.Type)
                        {
                            case "request_challenges": SendChallengesTo(session); break;
                            case "request_modded_items": SendModdedItemsTo(session); break;
                            case "request_world_state": HandleWorldState(session); break;
                            case "request_run_summary": HandleRunSummary(session); break;
                            case "request_loadout": HandleLoadout(session); break;
                            case "request_run_journal": HandleRunJournal(session, req.Journal); break;
                        }
                    }
                }
                catch (Exception ex) { ThrottledWarn("request_handler", $"[Request] {req.Type} failed: {ex.Message}", 5000); }
                finally { session.ReleaseRequest(); }
                processed++;
            }
        }
        private void HandleWorldState(SyncBehavior session)
        {
            if ((session == null) || !session.IsConnected) { return; }
            var allPlayers = BuildAllPlayers();
            // Builds a fresh full snapshot of all players for this one session instead of waiting
            // for the next periodic broadcast.
            var stateData = BuildInventoryPayload(allPlayers, true);
            SendPayloadTo(session, stateData);
        }
        private void HandleRunSummary(SyncBehavior session)
        {
            if ((session == null) || !session.IsConnected) { return; }
            // Resends the cached summary when it is final, or when no player data exists now but a
            // cached summary does. Otherwise a fresh summary is built.
            if (_lastGoodRunSummaryIsFinal || (!HasAnyPlayerData() && (_lastGoodRunSummary != null)))
            {
                var reissued = ReissuePayload(_lastGoodRunSummary);
                // The reissued summary drops its severity field.
                reissued.Remove("severity");
                SendPayloadTo(session, reissued);
                return;
            }
            var summaryData = BuildRunSummaryPayload();
            SendPayloadTo(session, summaryData);
        }
    }
}
