using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;
using BepInEx;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;
using Newtonsoft.Json;
using RoR2ItemSync.Dump;

namespace RoR2ItemSync
{
    public partial class Plugin : BaseUnityPlugin
    {
        // Wall-clock heartbeat. Every 5s logs queue depths + diag counters so a freeze
        // is diagnosable from the log alone. Diag counters are Exchange(0)-drained here,
        // giving a per-interval rate rather than lifetime totals.
        private IEnumerator HeartbeatLoop()
        {
            var wait = new WaitForSecondsRealtime(5f);
            while (true)
            {
                yield return wait;
                try
                {
                    int journal;
                    // The journal is shared with the append path, so its count is read under the
                    // same lock.
                    lock (_journalLock) { journal = _runJournal.Count; }
                    int bcast = _broadcastQueue.Count;
                    int sess = _server != null ? _server.SessionCount : 0;
                    long purchase = Interlocked.Exchange(ref _diagPurchaseInteractionCount, 0);
                    long emit = Interlocked.Exchange(ref _diagEmitRunEventCount, 0);
                    long pickup = Interlocked.Exchange(ref _diagPickupGrantedCount, 0);
                    long death = Interlocked.Exchange(ref _diagDeathHookCount, 0);
                    long deepTicks = Interlocked.Exchange(ref _diagDeepCopyTotalTicks, 0);
                    long deepMax = Interlocked.Exchange(ref _diagDeepCopyMaxTicks, 0);
                    long slowEmits = Interlocked.Exchange(ref _diagSlowEmitCount, 0);
                    long pollTotal = Interlocked.Exchange(ref _diagPollTickTotalTicks, 0);
                    long pollMax = Interlocked.Exchange(ref _diagPollTickMaxTicks, 0);
                    long slowPolls = Interlocked.Exchange(ref _diagSlowPollTickCount, 0);
                    // Stopwatch ticks to ms. With Frequency 10,000,000, 50,000 ticks gives 5.0 ms.
                    double hz = Stopwatch.Frequency;
                    double deepMs = deepTicks / hz * 1000.0;
                    double deepMaxMs = deepMax / hz * 1000.0;
                    double pollMs = pollTotal / hz * 1000.0;
                    double pollMaxMs = pollMax / hz * 1000.0;
                    Log.LogDebug(
                        $"[Diag] sess={sess} journal={journal} bcastQ={bcast} | " +
                        $"purchase={purchase} emit={emit} pickup={pickup} death={death} | " +
                        $"pollTick={pollMs:F1}ms (max {pollMaxMs:F1}ms) slowPolls={slowPolls} | " +
                        $"deepCopy={deepMs:F1}ms (max {deepMaxMs:F1}ms) slowEmits={slowEmits}");
                }
                catch (Exception ex)
                {
                    Log.LogWarning("[Diag] heartbeat failed: " + ex.Message);
                }
            }
        }

        // Final capture of the run: the snapshot rides the journal, the run summary
        // rides the journal and the live queue, and the ending verdict is emitted as
        // a major run event.
        private void OnRunEnd(Run run)
        {
            // A second run-end call finds _currentRunId already emptied below and returns, so the
            // journal and clients never get a duplicate final capture.
            if (_handoffQuitting || string.IsNullOrEmpty(_currentRunId)) { return; }
            try
            {
                Log.LogInfo("[Run] Run ended, notifying clients");
                // Invalidate the cached artifact stage.
                _cachedArtifactStage = -1;

                // Enumerate once: feeds the teardown capture and decides whether the
                // cached last-known-good state still needs to be re-issued.
                var allPlayers = BuildAllPlayers();
                // An empty player list means the run's bodies are already gone, so the cached
                // last-known-good state stands in.
                bool stateAlive = allPlayers.Count > 0;
                if (!stateAlive)
                {
                    Log.LogInfo("[Run] Teardown beat the run-end capture; reissuing last-known-good state");
                }
                // A non-positive interval disables journal snapshots, including this final one.
                // The run summary below is still journaled.
                if (SnapshotIntervalSeconds() > 0)
                {
                    try
                    {
                        if (stateAlive)
                        {
                            // The journal gets its own copy, tagged as a snapshot.
                            var journaled = DeepCopyPayload(BuildInventoryPayload(allPlayers, false));
                            journaled["severity"] = "snapshot";
                            AppendToJournal(journaled);
                        }
                        else if (_lastGoodSnapshot != null)
                        {
                            // With no live state and no cached snapshot, nothing is journaled
                            // here. The cached state is tagged too, since the hand-off capture
                            // caches it untagged.
                            var reissued = ReissuePayload(_lastGoodSnapshot);
                            reissued["severity"] = "snapshot";
                            AppendToJournal(reissued);
                        }
                    }
                    catch (Exception ex) { Log.LogWarning("[Journal] final snapshot failed: " + ex.Message); }
                }

                // Run summary rides the journal and the live queue; its severity key
                // is stripped first.
                try
                {
                    var summary = BuildRunEndSummary(stateAlive);
                    summary.Remove("severity");
                    // Inner try: a journal failure must not stop the live broadcast. The journal
                    // keeps a deep copy, while the queue gets the original for the broadcast
                    // thread to serialize.
                    try { AppendToJournal(DeepCopyPayload(summary)); }
                    catch (Exception ex) { Log.LogWarning("[Run] run_summary journal append failed: " + ex.Message); }
                    EnqueueBroadcast(summary);
                }
                catch (Exception ex) { Log.LogWarning("[Run] Final run_summary failed: " + ex.Message); }

                // Ending verdict; falls back to the last-known-good timer when teardown
                // beat the run-end capture (mirrors the snapshot fallback above).
                EmitRunEvent(
                    "run_ended",
                    "major",
                    p =>
                    {
                        // Uses the cached timer only when state is gone and a cached timer exists;
                        // otherwise the timer is built live.
                        p["timer"] = !stateAlive && _lastGoodTimer != null
                            ? _lastGoodTimer
                            : BuildTimerBlock();
                        // A null outcome is reported as "quit". The ending block is null for null
                        // or "unknown" outcomes.
                        p["outcome"] = _runOutcome ?? "quit";
                        p["ending"] = (_runOutcome != null && _runOutcome != "unknown")
                            ? new Dictionary<string, object>(StringComparer.Ordinal)
                            {
                                ["name"] = _runEndingName ?? "",
                                ["is_win"] = _runEndingIsWin,
                                ["text"] = _runEndingText ?? ""
                            }
                            : null;
                    },
                    true);
                QueueRunHandoff("run_ended");

                // Finish the archives, then drop every reference to the dead run's
                // live objects before returning to the menu.
                Archives?.Finish();
                ClearTrackedInstances();
                FinishJournalStream();
                // Order matters. The run id is cleared before LastBroadcast is nulled so the
                // broadcast thread's second IsCurrentRunPayload check rejects any inventory frame
                // that lands between the two writes.
                _currentRunId = "";
                LastBroadcast = null;
            }
            catch (Exception ex)
            {
                Log.LogError($"[Run] Error during run end: {ex}");
            }
        }

        // Keeps the cursor unlocked and visible, re-applied every frame.
        private IEnumerator KeepCursorUnlockedLoop()
        {
            while (true)
            {
                // Assigns only on change, so the per-frame loop doesn't rewrite cursor state each
                // frame.
                if (Cursor.lockState != CursorLockMode.None) { Cursor.lockState = CursorLockMode.None; }
                if (!Cursor.visible) { Cursor.visible = true; }
                yield return null;
            }
        }

        // Main-thread poll: drains requests, sweeps pending chests and builds the
        // inventory payload when a client is connected, a journal snapshot is due or
        // a hand-off capture is due. Tick time feeds the diag counters.
        private IEnumerator InventoryPollLoop()
        {
            var tickSw = new Stopwatch();
            while (true)
            {
                yield return _broadcastWait;
                tickSw.Restart();
                try
                {
                    // Runs before the Run.instance check so requests are drained and stale chest
                    // state is cleared even in the lobby.
                    DrainRequests();
                    SweepPendingChests();
                    // Refreshes the state that hello and replies built off the main thread report,
                    // so the lobby and the menu after a run are seen without any main-thread event.
                    ComputeGameState();

                    // In lobby / no active run - nothing to sync
                    if (Run.instance == null) continue;

                    // Snapshot when a journal cadence has elapsed OR a
                    // client is connected (the client follows the live stream)
                    int snapInterval = SnapshotIntervalSeconds();
                    // Unscaled time, so pause or time scale doesn't stretch the cadence. A
                    // non-positive interval never makes the cadence due.
                    bool cadenceDue = snapInterval > 0
                        && Time.unscaledTime - _lastJournalSnapshotTime >= snapInterval;
                    bool hasClient = _server.SessionCount > 0;
                    // During the hand-off capture window the build runs even with no
                    // client and no cadence due.
                    if (!hasClient && !cadenceDue && !HandoffCaptureDue) continue;

                    // Build payload on main thread (all Unity APIs must be called here)
                    var allPlayers = BuildAllPlayers();
                    // With no player body there is nothing to send. Skipping also leaves the
                    // previous cached frame in place.
                    if (allPlayers.Count == 0)
                    {
                        Log.LogDebug("[Poll] Run active but no valid player body found");
                        continue;
                    }
                    BroadcastAllPlayers(allPlayers, cadenceDue, hasClient);
                }
                catch (Exception ex)
                {
                    Log.LogError($"[Poll] Error during inventory poll: {ex}");
                }
                finally
                {
                    // The finally also runs on the early 'continue' paths, so skipped ticks are
                    // still timed and counted.
                    tickSw.Stop();
                    long elapsed = tickSw.ElapsedTicks;
                    Interlocked.Add(ref _diagPollTickTotalTicks, elapsed);
                    long pollSeen;
                    // Lock-free max. It retries only while this tick still exceeds the stored max,
                    // and stops as soon as a larger value has been published by anyone.
                    do { pollSeen = Interlocked.Read(ref _diagPollTickMaxTicks);
                    } while (elapsed > pollSeen &&
                             Interlocked.CompareExchange(ref _diagPollTickMaxTicks, elapsed, pollSeen) != pollSeen);
                    // Threshold and 'elapsed' are both raw Stopwatch ticks, not TimeSpan ticks.
                    if (elapsed > SlowPollTickTicksThreshold)
                    {
                        Interlocked.Increment(ref _diagSlowPollTickCount);
                        ThrottledWarn("poll_slow",
                            $"[Diag] InventoryPollLoop tick slow: ticks={elapsed} (>16ms)",
                            5000);
                    }
                }
            }
        }

        // Dedicated thread: serializes and pushes the payloads the main-thread poll loop
        // builds, so WebSocketSharp's synchronous Send can never stall the game thread
        // and JSON work stays off the Unity tick. Mechanics: 64/batch broadcast drains
        // + 4/batch caller-only drains, WaitOne(250) idle park. Inventory frames go
        // through the IsCurrentRunPayload run_id gate into LastBroadcast (session-replay
        // cache); every other payload is serialized and broadcast as-is.
        private void SerializeAndBroadcastLoop()
        {
            while (_threadRunning)
            {
                int batched = 0;
                // The cap of 64 bounds a burst of broadcasts so the caller-only queue below still
                // gets a turn every pass.
                while (batched < 64 && _broadcastQueue.TryDequeue(out var broadcastPayload))
                {
                    try
                    {
                        // Session count is read once per payload so the skip, the send and the log
                        // agree.
                        int sessionCount = _server.SessionCount;
                        bool isInventory = broadcastPayload is Dictionary<string, object> bd
                                           && bd.TryGetValue("type", out var bt) && (bt as string) == "inventory_update";
                        // No sessions and not an inventory frame: nothing to deliver.
                        // Inventory frames keep serializing without a client so the
                        // IsCurrentRunPayload gate can fill LastBroadcast.
                        if (sessionCount <= 0 && !isInventory) { batched++; continue; }
                        var json = JsonConvert.SerializeObject(broadcastPayload);
                        if (sessionCount > 0)
                        {
                            _server.Broadcast(json);
                            if (_logBroadcastJsonConfig != null && _logBroadcastJsonConfig.Value)
                                Log.LogInfo($"[Broadcast] -> {sessionCount} client(s): {json}");
                        }
                        // ---- Session-replay cache ----
                        // Current-run inventory frames are cached so a late-joining
                        // client gets the current state; a run switch during the
                        // write clears the cache again.
                        if (isInventory && IsCurrentRunPayload(broadcastPayload))
                        {
                            LastBroadcast = json;
                            // Second check after the write: OnRunEnd clears _currentRunId before
                            // nulling LastBroadcast, so a frame written after that null sees an
                            // empty id here and is dropped. Without it, a dead run's inventory
                            // could sit in the replay cache.
                            if (!IsCurrentRunPayload(broadcastPayload)) { LastBroadcast = null; }
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.LogError($"[Broadcast] Serialization error: {ex}");
                    }
                    batched++;
                }
                int calledBatch = 0;
                while (calledBatch < 4
                       && _callerSendQueue.TryDequeue(out var entry))
                {
                    var (caller, payload) = entry;
                    try
                    {
                        // Gone since the request was queued: skip the send
                        if (!caller.IsConnected) { calledBatch++; continue; }
                        // Bundles: one queue item, N sends in queue order
                        if (payload is PayloadBatch bundle)
                        {
                            foreach (var message in bundle.Messages)
                            {
                                // A disconnect mid-bundle stops the remaining messages of that
                                // bundle.
                                if (!caller.IsConnected) break;
                                caller.SendJsonAsync(JsonConvert.SerializeObject(message));
                            }
                        }
                        else
                        {
                            caller.SendJsonAsync(JsonConvert.SerializeObject(payload));
                        }
                    }
                    catch (Exception ex)
                    {
                        ThrottledWarn("send_payload_to", "[Send] Caller-only send failed: " + ex.Message, 5000);
                    }
                    calledBatch++;
                }
                // Parks only when both queues are empty. The 250 ms timeout bounds a missed signal
                // and re-checks _threadRunning.
                if (_broadcastQueue.IsEmpty && _callerSendQueue.Count == 0)
                {
                    _serializeSignal.WaitOne(250);
                }
            }
        }

        // True when the payload carries the current run's run_id, compared by value.
        private static bool IsCurrentRunPayload(object payload)
        {
            // Read the static once so the empty check and the comparison use the same run id even
            // if the main thread changes it.
            var currentRunId = _currentRunId;
            if (string.IsNullOrEmpty(currentRunId)) { return false; }
            // The 'as string' cast makes a non-string run_id fail the match rather than throw.
            return payload is Dictionary<string, object> dd && dd.TryGetValue("run_id", out var r)
                   && (r as string) == currentRunId;
        }

        private static string GetTierName(ItemTier tier)
        {
            return EnumName<ItemTier>.Of(tier);
        }

        // Resolve which content pack an item belongs to by scanning loaded packs.
        // Cached per ItemIndex. Returns "?" if not found.
        private static string GetItemPackId(ItemIndex idx)
        {
            // Misses are cached as "?" too, so an unknown item scans the packs only once.
            if (_itemPackIdCache.TryGetValue(idx, out var cached)) return cached;
            string result = "?";
            try
            {
                bool found = false;
                foreach (ReadOnlyContentPack pack in ContentManager.allLoadedContentPacks)
                {
                    foreach (ItemDef d in pack.itemDefs)
                    {
                        if (d != null && d.itemIndex == idx) { result = pack.identifier ?? "?"; found = true; break; }
                    }
                    if (found) break;
                }
            }
            catch { }
            _itemPackIdCache[idx] = result;
            return result;
        }

        private static string GetEquipmentPackId(EquipmentIndex idx)
        {
            if (_equipmentPackIdCache.TryGetValue(idx, out var cached)) return cached;
            string result = "?";
            try
            {
                bool found = false;
                foreach (ReadOnlyContentPack pack in ContentManager.allLoadedContentPacks)
                {
                    foreach (EquipmentDef d in pack.equipmentDefs)
                    {
                        if (d != null && d.equipmentIndex == idx) { result = pack.identifier ?? "?"; found = true; break; }
                    }
                    if (found) break;
                }
            }
            catch { }
            _equipmentPackIdCache[idx] = result;
            return result;
        }

        private static object BuildItemRef(ItemDef def, int count)
        {
            // Plain refs omit the "temporary" key, and since permanent equals count they carry no
            // breakdown.
            return BuildItemRef(def, count, count, 0, 0, 0f, false);
        }

        // Item-bearing refs. The permanent/temp/channeled breakdown rides along only
        // when the count is not a plain permanent count.
        private static object BuildItemRef(ItemDef def, int count,
            int permanent, int temp, int channeled, float tempDecay,
            bool emitTemporary = true)
        {
            string packId = GetItemPackId(def.itemIndex);
            var itemRef = new Dictionary<string, object>
            {
                ["id"] = def.name,
                ["qualified_id"] = packId + "|" + def.name,
                ["pack_id"] = packId,
                ["is_equipment"] = false,
                ["count"] = count,
                ["tier"] = GetTierName(def.tier),
                ["name"] = Language.GetString(def.nameToken),
                ["hidden"] = false
            };
            // "temporary" = the ref carries at least one temporary unit.
            if (emitTemporary) { itemRef["temporary"] = temp > 0; }
            // Breakdown only when not purely permanent. With count 3 and permanent 3, temp 0,
            // channeled 0, nothing is added. With count 3, permanent 2, temp 1, the ref gets
            // permanent 2, temp 1 and temp_decay.
            if (permanent != count || temp != 0 || channeled != 0)
            {
                itemRef["permanent"] = permanent;
                if (temp != 0)
                {
                    itemRef["temp"] = temp;
                    itemRef["temp_decay"] = tempDecay;
                }
                if (channeled != 0) { itemRef["channeled"] = channeled; }
            }
            return itemRef;
        }

        // Rarity name and, when asked, the tier colour of an item ref, as the modded items
        // catalog names them. Refs that are not item dictionaries are left as they are.
        private static void AddItemRarityFields(object itemRef, ItemIndex itemIndex, bool includeColor)
        {
            ItemDef def = ItemCatalog.GetItemDef(itemIndex);
            if (!(itemRef is Dictionary<string, object> fields) || def == null) return;
            fields["rarity"] = ItemDumper.MapTierToRarity(def.tier);
            if (includeColor)
            {
                fields["rarity_color"] = ItemDumper.ColorToHex(ColorCatalog.GetColor(ItemDumper.GetTierColorIndex(def.tier)));
            }
        }

        // Grant ref split into permanent / temp / channeled deltas against the counts
        // taken before the grant. Falls back to a plain pickup ref when the inventory
        // can't be read, and to the granted count when no delta is seen.
        private static object BuildGrantItemRef(PickupDef pickupDef, int grantedCount,
            Inventory inv, ItemIndex itemIndex,
            int permBefore, int tempBefore, int chanBefore)
        {
            if (inv == null || itemIndex == ItemIndex.None || pickupDef == null
                || pickupDef.itemIndex == ItemIndex.None)
            {
                return BuildPickupRef(pickupDef, grantedCount, false);
            }
            ItemDef itemDef = ItemCatalog.GetItemDef(itemIndex);
            if (itemDef == null) { return BuildPickupRef(pickupDef, grantedCount, false); }
            int perm, temp, chan;
            float decay = 0f;
            try
            {
                // Deltas against pre-grant counts. With permBefore 2 and 3 now, perm is 1.
                perm = inv.GetItemCountPermanent(itemIndex) - permBefore;
                temp = inv.GetItemCountTemp(itemIndex) - tempBefore;
                chan = inv.GetItemCountChanneled(itemIndex) - chanBefore;
                // Decay is read only when a temp delta exists and is 0 otherwise.
                if (temp > 0) { decay = inv.GetTempItemDecayValue(itemIndex); }
            }
            catch { return BuildPickupRef(pickupDef, grantedCount, false); }
            int total = perm + temp + chan;
            // When no positive delta is seen, the whole grant is reported as permanent, with
            // "temporary" false.
            if (total <= 0) { return BuildItemRef(itemDef, grantedCount, grantedCount, 0, 0, 0f); }
            return BuildItemRef(itemDef, total, perm, temp, chan, decay);
        }

        private static string SafePickupTier(PickupIndex idx)
        {
            try
            {
                PickupDef def = PickupCatalog.GetPickupDef(idx);
                // An unknown pickup reports as Tier1.
                return def != null ? GetTierName(def.itemTier) : "Tier1";
            }
            catch { return "Tier1"; }
        }

        private static void RecordChestDrop(string sourceId, PickupIndex dropPickup)
        {
            float now = Time.realtimeSinceStartup;
            lock (_chestLock)
            {
                // Expired drops are pruned before adding, so the cap applies only to live entries.
                _recentChestDrops.RemoveAll(d => now - d.DropAtRealtime > ChestDropEchoWindowSeconds);
                _recentChestDrops.Add(new RecentChestDrop {
                    SourceId = sourceId, PickupValue = dropPickup.value, DropAtRealtime = now });
                // Entries are appended in time order, so index 0 is the oldest and is dropped
                // first.
                if (_recentChestDrops.Count > MaxRecentChestDrops)
                    _recentChestDrops.RemoveAt(0);
            }
        }

        // Matches a granted pickup against the recent chest drops by the underlying
        // PickupIndex value, newest first; a match is consumed.
        private static string TryConsumeChestSourceId(PickupIndex granted)
        {
            if (!granted.isValid) return null;
            float now = Time.realtimeSinceStartup;
            lock (_chestLock)
            {
                // Newest first, so the most recent matching drop is consumed. Expired entries are
                // skipped, not removed; RecordChestDrop prunes them.
                for (int i = _recentChestDrops.Count - 1; i >= 0; i--)
                {
                    var d = _recentChestDrops[i];
                    if (now - d.DropAtRealtime > ChestDropEchoWindowSeconds)
                        continue;
                    if (d.PickupValue != granted.value) continue;
                    _recentChestDrops.RemoveAt(i);
                    return d.SourceId;
                }
            }
            return null;
        }

        // Called from InventoryPollLoop on the main thread. Each chest opened more
        // than 4 s ago is taken off the pending list and emitted as chest_opened with
        // its rolled pickup. Each emit runs inside WrapHook so a failure can't kill
        // the poll loop.
        private static void SweepPendingChests()
        {
            // With no run, pending chests and drops from the last run are discarded instead of
            // being emitted into the next one.
            if (Run.instance == null)
            {
                lock (_chestLock)
                {
                    if (_pendingChests.Count > 0) { _pendingChests.Clear(); }
                    if (_recentChestDrops.Count > 0) { _recentChestDrops.Clear(); }
                }
                return;
            }
            float now = Time.realtimeSinceStartup;
            List<PendingChestOpen> ready = null;
            lock (_chestLock)
            {
                if (_pendingChests.Count == 0) return;
                List<ChestBehavior> staleKeys = null;
                foreach (var kvp in _pendingChests)
                {
                    // A chest is emitted only after 4 s pending. Removal and collection happen
                    // together under the lock, so each chest is emitted once.
                    if (now - kvp.Value.OpenedAtRealtime > ChestPendingTimeoutSeconds)
                    {
                        (staleKeys ??= new List<ChestBehavior>()).Add(kvp.Key);
                        (ready ??= new List<PendingChestOpen>()).Add(kvp.Value);
                    }
                }
                if (staleKeys != null)
                {
                    foreach (var k in staleKeys) _pendingChests.Remove(k);
                }
            }
            if (ready == null) return;
            // Emits happen outside the lock.
            foreach (var ctx in ready)
            {
                WrapHook("chest_opened:sweep", () =>
                {
                    object pickup = null;
                    if (ctx.RolledPickup.isValid)
                    {
                        // Recording the drop lets a later grant of the same pickup be matched back
                        // to this chest's source id.
                        RecordChestDrop(ctx.SourceId, ctx.RolledPickup);
                        try
                        {
                            PickupDef def = PickupCatalog.GetPickupDef(ctx.RolledPickup);
                            if (def != null) pickup = BuildPickupRef(def, 1, false);
                        }
                        catch { }
                    }
                    EmitRunEvent(
                        "chest_opened",
                        "minor",
                        p =>
                        {
                            p["player"] = ctx.Player;
                            p["timer"] = BuildTimerBlock();
                            p["stage"] = BuildStageBlock();
                            p["source_id"] = ctx.SourceId;
                            p["chest"] = new Dictionary<string, object>(StringComparer.Ordinal)
                            {
                                ["kind"] = ctx.Kind,
                                ["cost"] = ctx.Cost,
                                ["tier"] = ctx.Tier
                            };
                            p["balances_after"] = ctx.BalancesAfter;
                            p["pickup"] = pickup;
                        },
                        true);
                });
            }
        }

        private static object BuildEquipmentRef(EquipmentDef def, int count)
        {
            string packId = GetEquipmentPackId(def.equipmentIndex);
            // Equipment refs never carry the "temporary" key or a breakdown.
            return new
            {
                id = def.name,
                qualified_id = packId + "|" + def.name,
                pack_id = packId,
                is_equipment = true,
                count = count,
                tier = def.isLunar ? "LunarEquipment" : "Equipment",
                name = Language.GetString(def.nameToken),
                hidden = false
            };
        }

        private static object BuildPickupRef(PickupDef pickupDef, int count, bool hidden)
        {
            // A null def still yields a ref with the requested count and NoTier.
            if (pickupDef == null)
                return new { id = (string)null, qualified_id = (string)null, pack_id = (string)null, is_equipment = false,
                             count = count, tier = "NoTier", name = "", hidden = hidden };
            // Hidden refs hide identity but keep tier and is_equipment.
            if (hidden)
            {
                bool isEquip = pickupDef.equipmentIndex != EquipmentIndex.None;
                return new { id = (string)null, qualified_id = (string)null, pack_id = (string)null,
                             is_equipment = isEquip, count = count,
                             tier = GetTierName(pickupDef.itemTier), name = "???", hidden = true };
            }

            if (pickupDef.itemIndex != ItemIndex.None)
            {
                var itemDef = ItemCatalog.GetItemDef(pickupDef.itemIndex);
                if (itemDef != null) return BuildItemRef(itemDef, count);
            }
            if (pickupDef.equipmentIndex != EquipmentIndex.None)
            {
                var equipDef = EquipmentCatalog.GetEquipmentDef(pickupDef.equipmentIndex);
                if (equipDef != null) return BuildEquipmentRef(equipDef, count);
            }
            // Neither catalog resolved the pickup, so the ref keeps only tier and display name.
            return new { id = (string)null, qualified_id = (string)null, pack_id = (string)null, is_equipment = false,
                         count = count, tier = GetTierName(pickupDef.itemTier),
                         name = Language.GetString(pickupDef.nameToken), hidden = false };
        }

        private static string StripCloneSuffix(string name)
        {
            if (string.IsNullOrEmpty(name)) return name;
            // Only one trailing suffix is removed: "Foo(Clone)(Clone)" becomes "Foo(Clone)".
            if (!name.EndsWith("(Clone)", StringComparison.Ordinal)) return name;
            return name.Substring(0, name.Length - "(Clone)".Length);
        }

        // Resolve a human name for a drone/turret purchase via the SummonMasterBehavior
        // on the interactable -> masterPrefab -> CharacterMaster's body prefab ->
        // baseNameToken. Also hands back the body's object name (minus the Unity
        // "(Clone)" suffix). Best-effort: returns null when any link in the chain is
        // missing or the token is empty; bodyName is "" when unresolvable.
        private static string ResolveSummonName(PurchaseInteraction purchase, out string bodyName)
        {
            bodyName = "";
            try
            {
                var summon = purchase != null ? purchase.GetComponent<SummonMasterBehavior>() : null;
                var masterPrefab = summon != null ? summon.masterPrefab : null;
                var master = masterPrefab != null ? masterPrefab.GetComponent<CharacterMaster>() : null;
                var bodyPrefab = master != null ? master.bodyPrefab : null;
                var body = bodyPrefab != null ? bodyPrefab.GetComponent<CharacterBody>() : null;
                // No body component means no name and bodyName stays "".
                if (body == null) return null;
                bodyName = StripCloneSuffix(bodyPrefab.name) ?? "";
                return string.IsNullOrEmpty(body.baseNameToken) ? null : Language.GetString(body.baseNameToken);
            }
            catch { return null; }
        }

        // Classify a PurchaseInteraction as one of the tracked interactables:
        // drones by their SummonMasterBehavior, shrines by their behavior type
        // (vanilla first, then the Hallowed Concepts shrines), the newt altar by
        // its shop-type PortalStatueBehavior, and void cradles by object name.
        private static TrackedInteractable ClassifyInteractable(PurchaseInteraction purchase)
        {
            if (purchase == null) return null;
            var go = purchase.gameObject;
            if (go == null) return null;

            // Checked first, so an object that also has a shrine component is classified as a
            // drone.
            if (go.GetComponent<SummonMasterBehavior>() != null)
            {
                return new TrackedInteractable { Kind = "drone" };
            }

            MonoBehaviour shrine = null;
            string shrineKind = null;

            // First match wins; the order of checks decides the kind.
            if ((shrine = go.GetComponent<ShrineChanceBehavior>()) != null) { shrineKind = "chance"; }
            else if ((shrine = go.GetComponent<ShrineCombatBehavior>()) != null) { shrineKind = "combat"; }
            else if ((shrine = go.GetComponent<ShrineBloodBehavior>()) != null) { shrineKind = "blood"; }
            else if ((shrine = go.GetComponent<ShrineRestackBehavior>()) != null) { shrineKind = "order"; }
            else if ((shrine = go.GetComponent<ShrineHealingBehavior>()) != null) { shrineKind = "woods"; }
            else if ((shrine = go.GetComponent<ShrineBossBehavior>()) != null) { shrineKind = "mountain"; }
            else if ((shrine = go.GetComponent<ShrineCleanseBehavior>()) != null) { shrineKind = "cleanse"; }
            else
            {
                try
                {
                    shrineKind = ClassifyHallowedConceptsShrine(go, out shrine);
                }
                catch (Exception)
                {
                    shrineKind = null;
                }
            }

            if (shrineKind != null)
            {
                return new TrackedInteractable { Kind = "shrine", ShrineKind = shrineKind, Shrine = shrine };
            }

            var statue = go.GetComponent<PortalStatueBehavior>();
            if (statue != null)
            {
                try
                {
                    if (statue.portalType == PortalStatueBehavior.PortalType.Shop)
                    {
                        return new TrackedInteractable { Kind = "newt_altar" };
                    }
                }
                catch { }
                // A non-shop statue, or a failed read, returns null here rather than falling
                // through to the void cradle check.
                return null;
            }

            var objectName = StripCloneSuffix(go.name ?? "");
            // Prefix match after the clone suffix is stripped, so numbered variants also match.
            if (objectName.StartsWith("VoidChest", StringComparison.Ordinal)
                || objectName.StartsWith("VoidTriple", StringComparison.Ordinal))
            {
                return new TrackedInteractable { Kind = "void_cradle" };
            }

            return null;
        }

        /// <summary>
        /// NoInlining keeps the Hallowed Concepts shrine types in their own method. A failure to
        /// resolve them then surfaces as an exception at the call site, where ClassifyInteractable
        /// catches it, instead of when the caller is compiled.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string ClassifyHallowedConceptsShrine(GameObject go, out MonoBehaviour shrine)
        {
            // The out value is set before each test, so it is null whenever the method returns
            // null.
            shrine = go.GetComponent<ShrineCompulsionBehaviour>();
            if (shrine != null)
                return "compulsion";

            shrine = go.GetComponent<ShrineCatastropheBehavior>();
            if (shrine != null)
                return "descent";

            shrine = go.GetComponent<ShrineDeathBehavior>();
            if (shrine != null)
                return "malice";

            shrine = go.GetComponent<ShrineDreadBehavior>();
            if (shrine != null)
                return "endowment";

            return null;
        }

        /// <summary>
        /// Kept separate for the same reason as ClassifyHallowedConceptsShrine.
        /// ReadShrineUsesLeft's catch absorbs any resolve failure.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int? ReadHallowedConceptsShrineUsesLeft(TrackedInteractable tracked)
        {
            switch (tracked.ShrineKind)
            {
                case "compulsion":
                    {
                        var shrineCompulsion = (ShrineCompulsionBehaviour)tracked.Shrine;
                        // Clamped so an over-purchased shrine reports 0, not a negative count.
                        return Math.Max(0, shrineCompulsion.maxPurchaseCount - shrineCompulsion.purchaseCount);
                    }
                case "descent":
                    {
                        var shrineCatastrophe = (ShrineCatastropheBehavior)tracked.Shrine;
                        int purchaseCount = ReadIntField(_shrineCatastrophePurchaseCountField, shrineCatastrophe);
                        return Math.Max(0, shrineCatastrophe.maxPurchaseCount - purchaseCount);
                    }
                default:
                    return null;
            }
        }

        // Best-effort read of shrine purchase state. Returns null when the kind is
        // not tracked or purchase state can't be read - the tile simply hides the
        // uses-left row on null.
        private static int? ReadShrineUsesLeft(TrackedInteractable tracked)
        {
            // Drones, newt altars and void cradles carry no shrine, so they give null.
            if (tracked == null || tracked.Shrine == null) return null;
            try
            {
                // Kinds without a case here (cleanse, malice, endowment) fall through to null.
                switch (tracked.ShrineKind)
                {
                    case "chance":
                        {
                            var sb = (ShrineChanceBehavior)tracked.Shrine;
                            return Math.Max(0, sb.maxPurchaseCount - ReadIntField(_shrineChancePurchaseCountField, sb));
                        }
                    case "combat":
                        {
                            var sb = (ShrineCombatBehavior)tracked.Shrine;
                            return Math.Max(0, sb.maxPurchaseCount - ReadIntField(_shrineCombatPurchaseCountField, sb));
                        }
                    case "blood":
                        return Math.Max(0, ((ShrineBloodBehavior)tracked.Shrine).maxPurchaseCount - ReadIntField(_shrineBloodPurchaseCountField, tracked.Shrine));
                    case "order":
                        return Math.Max(0, ((ShrineRestackBehavior)tracked.Shrine).maxPurchaseCount - ReadIntField(_shrineRestackPurchaseCountField, tracked.Shrine));
                    case "woods":
                        return Math.Max(0, ((ShrineHealingBehavior)tracked.Shrine).maxPurchaseCount - ReadIntField(_shrineHealingPurchaseCountField, tracked.Shrine));
                    case "mountain":
                        var shrineBoss = (ShrineBossBehavior)tracked.Shrine;
                        return Math.Max(0, shrineBoss.maxPurchaseCount - ReadShrineBossPurchaseCount(shrineBoss));
                    case "compulsion":
                    case "descent":
                        return ReadHallowedConceptsShrineUsesLeft(tracked);
                }
            }
            catch { }
            return null;
        }
    }
}
