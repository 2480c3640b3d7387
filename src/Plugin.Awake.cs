/*
 * Sets up the whole plugin in one Unity Awake call, in a fixed order. It binds the config and
 * starts the sync server. It then installs detours on game methods and subscribes to game events,
 * and finally starts the background threads and coroutines. Most hooks read some state before
 * calling the original method, run it, and compare afterwards; only a real change is turned into a
 * run event through EmitRunEvent. Hooks coordinate through shared plugin fields: the AttemptGrant
 * and GiveItem hooks through _inAttemptGrant, the chest purchase and ItemDrop hooks through
 * _pendingChests, and the chance shrine and droplet hooks through _inShrineChanceDrop. Run start
 * resets all per-run state, and the game-over capture is subscribed before the handoff.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using BepInEx;
using BepInEx.Configuration;
using MonoMod.RuntimeDetour;
using RoR2;
using RoR2.ExpansionManagement;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Networking;
using WebSocketSharp;
using WebSocketSharp.Server;
namespace RoR2ItemSync
{
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Runs once when the plugin component wakes. Each reflection-based detour is built inside
        /// its own try block, so one missing game method costs only that feature and the rest of
        /// the setup still runs.
        /// </summary>
        private void Awake()
        {
            // Assigned first so that every warning raised by the try blocks below already has a
            // logger to write to.
            Log = Logger;
            try
            {
                // GetMethod with an exact parameter list chooses the overload that takes a
                // CharacterMaster and a UniquePickup. If no overload has that signature, it
                // returns null instead of throwing.
                MethodInfo sendPickupMethod = typeof(GenericPickupController).GetMethod("SendPickupMessage", new Type[]
                {
                    typeof(CharacterMaster),
                    typeof(UniquePickup)
                });
                if (sendPickupMethod == null)
                {
                    // Throwing here sends the null case to the same catch as a failed Hook
                    // construction, so both end in the single warning below.
                    throw new MissingMethodException("SendPickupMessage");
                }
                // If this hook is missing, pickup_granted falls back to the consumed flag and
                // inventory deltas, as the warning says.
                _pickupNotificationHook = new Hook(sendPickupMethod, new PickupNotificationDetour(ObservePickupNotification));
            }
            catch (Exception ex)
            {
                // Only the exception message is logged. Awake carries on, and
                // _pickupNotificationHook stays unset.
                Log.LogWarning("[Pickup] Success notification hook unavailable; using inventory/consumption evidence: " + ex.Message);
            }
            // The two overloads are looked up and hooked independently, and each keeps its own
            // field. Finding one is enough to avoid the warning.
            try
            {
                // Either BeginScrapping overload may exist. The warning is raised only when
                // neither one can be hooked.
                MethodInfo scrapperBeginPickup = typeof(ScrapperController).GetMethod("BeginScrapping", new Type[] { typeof(UniquePickup) });
                if (scrapperBeginPickup != null)
                {
                    // The Hook object is stored in a field, which keeps a reference to the detour
                    // for the plugin's lifetime.
                    _scrapperBeginHook = new Hook(scrapperBeginPickup, new ScrapperBeginDetour(ObserveScrapperBegin));
                }
                // This is the second signature of BeginScrapping, the one taking an int, and it is
                // routed to a different observer method.
                MethodInfo scrapperBeginInt = typeof(ScrapperController).GetMethod("BeginScrapping", new Type[] { typeof(int) });
                if (scrapperBeginInt != null)
                {
                    _scrapperBeginIntHook = new Hook(scrapperBeginInt, new ScrapperBeginIntDetour(ObserveScrapperBeginInt));
                }
                if (scrapperBeginPickup == null && scrapperBeginInt == null)
                {
                    // Thrown only when both lookups returned null. A Hook constructor that throws
                    // after one overload is already hooked also lands in this catch and logs the
                    // same warning.
                    throw new MissingMethodException("ScrapperController.BeginScrapping");
                }
            }
            catch (Exception ex)
            {
                Log.LogWarning("[Scrapper] BeginScrapping hook unavailable; scrapper_used will not fire: " + ex.Message);
            }
            try
            {
                // Its exception is caught here so that a failure in the shrine hook setup cannot
                // stop the config, server and event hooks that follow.
                HookHallowedConceptsShrines();
            }
            catch (Exception ex)
            {
                Log.LogWarning("[Shrine] Hallowed Concepts shrine hooks unavailable; shrine_used will miss them: " + ex.Message);
            }
            try
            {
                // Runs in its own try block for the same reason; a failure leaves only the
                // stat-freeze behaviour missing.
                HookPlayerStatsDestroy();
            }
            catch (Exception ex)
            {
                Log.LogWarning("[Archive] Stat freeze hook unavailable; quitting to the menu will use the last capture: " + ex.Message);
            }
            // Awake runs on Unity's main thread, so this records the main thread's id.
            _mainThreadId = Thread.CurrentThread.ManagedThreadId;
            try
            {
                // The null-coalescing operator and the catch both end with an empty string, so
                // after this block the cached version is never null.
                _cachedRoR2Version = Application.version ?? "";
            }
            catch
            {
                _cachedRoR2Version = "";
            }
            // Only bound here. Awake itself never reads this entry's value.
            _logBroadcastJsonConfig = Config.Bind(
                "Diagnostics",
                "log_broadcast_json",
                false,
                "If true, log every outgoing broadcast JSON payload at LogInfo level. Default false. " +
                "Enable only for short local debugging sessions — at the broadcast cadence this writes " +
                "several KB/sec to disk and contributes significant felt lag.");
            // The value is read once, right below, to derive BroadcastIntervalMs and the reusable
            // wait object.
            _broadcastIntervalConfig = Config.Bind(
                "Broadcasting",
                "inventory_update_ms",
                500,
                "How often the full inventory_update snapshot is broadcast, in milliseconds. Lower = " +
                "fresher data and a smoother timer, but more CPU/bandwidth; higher = lighter. Clamped " +
                "to 100-5000. Apps read the active value from hello.broadcast_intervals.inventory_update_ms, " +
                "so changing this stays compatible.");
            // Out-of-range settings are clamped. 50 becomes 100 and 10000 becomes 5000.
            BroadcastIntervalMs = Mathf.Clamp(_broadcastIntervalConfig.Value, 100, 5000);
            // The division by 1000f keeps it in floating point. Example: 500 ms gives 0.5 s, where
            // integer division would give 0. Realtime waits keep ticking when timeScale is 0.
            _broadcastWait = new WaitForSecondsRealtime(BroadcastIntervalMs / 1000f);
            // The string is read only by the case-insensitive comparison further down.
            _bindModeConfig = Config.Bind(
                "Network",
                "bind_mode",
                "lan",
                "Which interfaces the WebSocket + UDP discovery bind to. 'lan' = reachable from other " +
                "devices on your local network (phone overlays, a second PC). 'localhost' = this machine " +
                "only. Any value other than 'localhost' is treated as 'lan'. There is no authentication, " +
                "so only use 'lan' on networks you trust.");
            // Passed unchanged to _server.Start and to the log lines. No range check is done here.
            _wsPortConfig = Config.Bind(
                "Network",
                "websocket_port",
                11420,
                "TCP port for the WebSocket server. Change if 11420 conflicts with another app.");
            // Passed to _server.Start together with the discovery switch below.
            _udpPortConfig = Config.Bind(
                "Network",
                "udp_port",
                11421,
                "UDP port for auto-discovery (the beacon and DISCOVER replies).");
            // Handed to _server.Start as its last argument.
            _enableDiscoveryConfig = Config.Bind(
                "Network",
                "enable_udp_discovery",
                true,
                "Broadcast a UDP discovery beacon every 2s and answer DISCOVER packets so companion apps " +
                "can find the server automatically. Disable to stay silent on the network (apps must then " +
                "connect by IP:port directly). Has no effect when bind_mode = localhost.");
            // Of the Run Journal entries, Awake reads only this one, for the config log line. The
            // other three are just bound here.
            _journalExportConfig = Config.Bind(
                "Run Journal",
                "export_to_disk",
                true,
                "Stream every journal entry (run events, loadout, state snapshots, run_summary) to a .jsonl " +
                "file AS IT HAPPENS — one file per run, one JSON object per line. Lines are flushed as they " +
                "are written, so a crash mid-run keeps everything up to the crash. Default on: journals are " +
                "plain text and small, so this is a cheap hard log of every run.");
            _journalExportDirConfig = Config.Bind(
                "Run Journal",
                "export_directory",
                "",
                "Folder for run journal files. Blank = a 'RunJournals' folder next to the mod DLL.");
            _journalRetainRunsConfig = Config.Bind(
                "Run Journal",
                "retain_runs",
                0,
                "How many of the most recent run journal files to keep on disk. Older files are deleted when " +
                "a run's file is closed. 0 = keep all (default). Clamped 0-100.");
            // In Awake this switch is consulted only through SnapshotIntervalSeconds() in the
            // game-over capture. There, a result of 0 or less skips the final snapshot.
            _journalSnapshotIntervalConfig = Config.Bind(
                "Run Journal",
                "snapshot_interval_seconds",
                30,
                "Every N seconds during a run, append a full inventory_update state snapshot to the journal " +
                "(tagged severity \"snapshot\") — player inventories/stats/buffs, world state, minions — so " +
                "journals capture how the run evolved, not just its discrete events. Each snapshot tick also " +
                "appends a run_summary stat sheet (kills/damage/deaths so far, same severity) and refreshes " +
                "the fallback captured for run end, so a quit or game close still yields real final stats. " +
                "Boundary snapshots ride the same switch: one at each stage start and a final one at run end " +
                "(the exact final build). Snapshots are journal-only (never re-broadcast) and are excluded " +
                "from request_run_journal responses unless the request opts in via include_snapshots. " +
                "0 = off. Clamped 5-600.");
            // The comparison ignores case. Any value other than "localhost", including a typo,
            // binds for LAN.
            bool localhostOnly = string.Equals(_bindModeConfig.Value, "localhost", StringComparison.OrdinalIgnoreCase);
            // With the defaults, the three formats join into one line: cadence=500ms, bind=lan,
            // ws_port=11420, udp_port=11421, discovery=True, journal_export=True.
            Log.LogInfo(string.Format("[Config] cadence={0}ms, bind={1}, ", BroadcastIntervalMs, localhostOnly ? "localhost" : "lan") +
                string.Format("ws_port={0}, udp_port={1}, ", _wsPortConfig.Value, _udpPortConfig.Value) +
                string.Format("discovery={0}, journal_export={1}", _enableDiscoveryConfig.Value, _journalExportConfig.Value));
            // The server object is created whether or not Start succeeds below. Later log lines
            // still use _server?.SessionCount and fall back to 0.
            _server = new SyncServer();
            // Called before any run-start or game-over handler is subscribed, so the handoff setup
            // is in place before those handlers can run.
            InitializeRunHandoff();
            // A failed start is only logged. Hooks, journal and threads below are still installed.
            try
            {
                // The bind mode reaches the server only as the localhostOnly boolean; the raw
                // config string is never passed on.
                _server.Start(PluginVersion, localhostOnly, _wsPortConfig.Value, _udpPortConfig.Value,
                    _enableDiscoveryConfig.Value);
            }
            catch (Exception ex)
            {
                // The catch keeps the failure from leaving Awake, so every hook, thread and
                // coroutine below is still installed.
                Log.LogError(string.Format("[Server] Failed to start (ws_port={0} in use? networking blocked?): {1}. ",
                    _wsPortConfig.Value, ex.Message) + "Companion-app sync is unavailable this session; the rest of " +
                    "the mod continues normally.");
            }
            // Resets every per-run field before anything is emitted for the new run. That way no
            // event, fallback or counter from the previous run leaks into this one.
            Run.onRunStartGlobal += delegate(Run run)
            {
                // A fresh GUID each run gives every run a distinct id, even when the same seed is
                // replayed.
                Guid runId = Guid.NewGuid();
                // "N" formats the GUID as 32 hex digits with no hyphens.
                _currentRunId = runId.ToString("N");
                // The handoff revision starts again from 0 for each run id.
                _handoffRevision = 0;
                // Negative infinity means the first handoff capture of the new run is never held
                // back by the previous run's timestamp.
                _lastHandoffCaptureTime = float.NegativeInfinity;
                // Death counts are keyed by network user id. Clearing them means a player's count
                // starts at zero in every run.
                _playerDeathCount.Clear();
                // Clearing this also drops any player who was still dead when the last run ended,
                // so no player_respawned can fire for them.
                _deadPlayerMasters.Clear();
                // Starting from the current time makes the first periodic journal snapshot wait a
                // full interval after run start.
                _lastJournalSnapshotTime = Time.unscaledTime;
                // The three last-good fallbacks are nulled, so a run that ends before its first
                // capture never reuses the previous run's summary, snapshot or timer.
                _lastGoodRunSummary = null;
                _lastGoodSnapshot = null;
                _lastGoodTimer = null;
                ResetHandoffStats();
                // The outcome and ending fields return to their empty state. The game-over handler
                // then fills them only when a report arrives.
                _runOutcome = null;
                _runEndingName = null;
                _runEndingText = null;
                _runEndingIsWin = false;
                // Sets the baseline for the loop_started comparison in the stage hook.
                _lastSeenLoopCount = 0;
                // Cleared before run_started is emitted, so that event is not wiped along with the
                // previous run's entries.
                ClearJournal();
                // Called before run_started is built, inside the same handler.
                PrewarmPackCaches();
                // All event work runs inside WrapHook under the label "run_started", after the
                // per-run reset above has finished.
                WrapHook("run_started", delegate()
                {
                    // Each field is read in its own try block, so one failed lookup leaves only
                    // that field at its default ("" or 0) and the event still goes out.
                    string seed = "";
                    try
                    {
                        if (Run.instance != null)
                        {
                            // A missing Run.instance leaves the seed as an empty string.
                            seed = Run.instance.seed.ToString();
                        }
                    }
                    catch
                    {
                    }
                    string gameMode = "";
                    try
                    {
                        if (Run.instance != null)
                        {
                            // A null name from the catalog is turned into an empty string rather
                            // than sent as null.
                            gameMode = GameModeCatalog.GetGameModeName(Run.instance.gameModeIndex) ?? "";
                        }
                    }
                    catch
                    {
                    }
                    int eclipseLevel = 0;
                    try
                    {
                        if (Run.instance != null)
                        {
                            // The selected difficulty is read once and then range-checked, so
                            // difficulties outside the Eclipse range never reach the subtraction.
                            DifficultyIndex difficulty = Run.instance.selectedDifficulty;
                            if (difficulty >= DifficultyIndex.Eclipse1 && difficulty <= DifficultyIndex.Eclipse8)
                            {
                                // Assumes Eclipse1 through Eclipse8 are consecutive enum values.
                                // Example: Eclipse3 gives 3. Any other difficulty leaves the level
                                // at 0.
                                eclipseLevel = (int)difficulty - (int)DifficultyIndex.Eclipse1 + 1;
                            }
                        }
                    }
                    catch
                    {
                    }
                    int playerCount = 0;
                    try
                    {
                        // This counts the player controllers that exist at the moment of run
                        // start.
                        playerCount = PlayerCharacterMasterController.instances.Count;
                    }
                    catch
                    {
                    }
                    // The values looked up above are captured by the payload delegate. The
                    // difficulty block and artifact list are built only when the delegate fills
                    // the payload.
                    EmitRunEvent("run_started", "major", delegate(Dictionary<string, object> payload)
                    {
                        payload["seed"] = seed;
                        payload["game_mode"] = gameMode;
                        payload["difficulty"] = BuildDifficultyBlock();
                        payload["eclipse_level"] = eclipseLevel;
                        payload["artifacts"] = BuildEnabledArtifactsList();
                        payload["player_count"] = playerCount;
                    }, true);
                    // The client count reads 0 when _server is null.
                    Log.LogInfo(string.Format("[Run] Run started, notifying {0} client(s) (run_id={1})",
                        _server?.SessionCount ?? 0, _currentRunId));
                });
                try
                {
                    // The run id is captured now and handed to the coroutine. A failure to start
                    // the coroutine is logged, and the rest of the run-start work is already done.
                    StartCoroutine(JournalLoadoutWhenReady(_currentRunId));
                }
                catch (Exception ex)
                {
                    Log.LogWarning("[Journal] loadout coroutine failed to start: " + ex.Message);
                }
            };
            // Wraps the game's pickup grant to tell a grant that succeeded from one that was
            // refused. It snapshots the inventory and the consumed flag, runs orig with this
            // attempt published to the other hooks, then checks the evidence before emitting
            // pickup_granted with source "pickup".
            On.RoR2.GenericPickupController.AttemptGrant += delegate(On.RoR2.GenericPickupController.orig_AttemptGrant orig, GenericPickupController self, CharacterBody recipientBody)
            {
                // After shutdown the original grant runs untouched, with no tracking state set.
                if (!_pluginAlive)
                {
                    orig(self, recipientBody);
                    return;
                }
                // Starts as PickupIndex.none. If the read below throws, the index stays invalid,
                // and the event body returns at its first check.
                PickupIndex grantedIndex = PickupIndex.none;
                try
                {
                    // Read before orig, because the same index is needed for the catalog lookups
                    // and the chest source match after the grant.
                    grantedIndex = self.pickupIndex;
                }
                catch
                {
                }
                Inventory grantInv = null;
                ItemIndex grantItemIndex = ItemIndex.None;
                // The before-counts stay 0 when the pickup is not an item or the snapshot fails.
                // In those cases grantInv is null or grantItemIndex is None, so the counts are
                // never compared.
                int permBefore = 0, tempBefore = 0, chanBefore = 0;
                // EquipmentState.empty is the baseline for the equipment comparison when no
                // snapshot was taken.
                EquipmentState equipmentBefore = EquipmentState.empty;
                // Read before orig so that a pickup already consumed before this attempt is not
                // taken as proof that this attempt succeeded.
                bool consumedBefore = ReadBoolField(_pickupConsumedField, self);
                try
                {
                    // isValid is checked first, so the catalog is only asked about valid indices.
                    PickupDef capturedDef = grantedIndex.isValid ? PickupCatalog.GetPickupDef(grantedIndex) : null;
                    if (capturedDef != null && recipientBody != null)
                    {
                        grantInv = recipientBody.inventory;
                        if (grantInv != null)
                        {
                            equipmentBefore = grantInv.currentEquipmentState;
                            // For an equipment pickup the item index is ItemIndex.None. The item
                            // counts are then skipped, and only equipmentBefore takes part in the
                            // later check.
                            grantItemIndex = capturedDef.itemIndex;
                            if (grantItemIndex != ItemIndex.None)
                            {
                                permBefore = grantInv.GetItemCountPermanent(grantItemIndex);
                                tempBefore = grantInv.GetItemCountTemp(grantItemIndex);
                                chanBefore = grantInv.GetItemCountChanneled(grantItemIndex);
                            }
                        }
                    }
                }
                catch
                {
                    // Clearing the inventory turns off the count-delta fallback for this attempt,
                    // so a half-taken snapshot is never compared.
                    grantInv = null;
                }
                // The previous flag and attempt are saved and restored in the finally block rather
                // than reset, so a nested AttemptGrant gets its own attempt and the outer call
                // gets its state back. The restore also runs when orig throws.
                bool previousAttemptGrant = _inAttemptGrant;
                PickupAttempt previousAttempt = _activePickupAttempt;
                // The Notified flag on this object is read after orig returns. The object is made
                // visible through _activePickupAttempt while orig runs, so code called from inside
                // the grant can reach it.
                PickupAttempt attempt = new PickupAttempt
                {
                    Master = recipientBody != null ? recipientBody.master : null,
                    Pickup = grantedIndex
                };
                _activePickupAttempt = attempt;
                // While this flag is set, the GiveItem hook skips its own pickup_granted. Without
                // it, one pickup taken through AttemptGrant would be reported twice.
                _inAttemptGrant = true;
                try
                {
                    // The finally block restores both fields even if orig throws. The exception
                    // then still leaves this hook, and no pickup_granted is emitted.
                    orig(self, recipientBody);
                }
                finally
                {
                    _inAttemptGrant = previousAttemptGrant;
                    _activePickupAttempt = previousAttempt;
                }
                // The event work starts only after the finally block, so it runs with the outer
                // flag and attempt already restored.
                WrapHook("pickup_granted", delegate()
                {
                    // Interlocked makes the increment atomic. The counter counts every attempt
                    // that reaches this point, including ones that then return with no event.
                    Interlocked.Increment(ref _diagPickupGrantedCount);
                    // An invalid index, a null recipient or a missing pickup definition ends the
                    // handler quietly.
                    if (!grantedIndex.isValid)
                    {
                        return;
                    }
                    if (recipientBody == null)
                    {
                        return;
                    }
                    PickupDef pickupDef = PickupCatalog.GetPickupDef(grantedIndex);
                    if (pickupDef == null)
                    {
                        return;
                    }
                    // A grant counts as real on the first of three kinds of evidence. The first is
                    // the success notification on this attempt. The second is the consumed flag
                    // flipping during this call. The third is an inventory count or equipment
                    // change against the snapshot taken before orig.
                    bool granted = attempt.Notified ||
                        (!consumedBefore && ReadBoolField(_pickupConsumedField, self));
                    if (!granted && grantInv != null)
                    {
                        if (grantItemIndex != ItemIndex.None)
                        {
                            // Example: 2 permanent copies before and 3 after means the grant
                            // happened. A rise in the temporary or channeled count is accepted
                            // just the same.
                            granted = grantInv.GetItemCountPermanent(grantItemIndex) > permBefore ||
                                grantInv.GetItemCountTemp(grantItemIndex) > tempBefore ||
                                grantInv.GetItemCountChanneled(grantItemIndex) > chanBefore;
                        }
                        else if (pickupDef.equipmentIndex != EquipmentIndex.None)
                        {
                            // A changed equipment state alone is not enough. The equipment now
                            // held must also be the one this pickup carries.
                            granted = !grantInv.currentEquipmentState.Equals(equipmentBefore) &&
                                grantInv.currentEquipmentIndex == pickupDef.equipmentIndex;
                        }
                    }
                    // A refused attempt, with no notification, no flag change and no count or
                    // equipment change, emits nothing.
                    if (!granted)
                    {
                        return;
                    }
                    // There is no player filter here. A recipient without a player controller
                    // passes null pcmc and netUser on to BuildPlayerBlock.
                    CharacterMaster master = recipientBody?.master;
                    PlayerCharacterMasterController pcmc = master?.playerCharacterMasterController;
                    NetworkUser netUser = pcmc?.networkUser;
                    bool isHighlight = false;
                    string highlightReason = null;
                    try
                    {
                        // The tier lookup has its own empty catch, so a failed lookup only leaves
                        // the event marked "minor".
                        if (pickupDef.itemIndex != ItemIndex.None)
                        {
                            ItemDef def = ItemCatalog.GetItemDef(pickupDef.itemIndex);
                            // Only Tier3 items make a pickup "major" with a highlight reason.
                            // Everything else is "minor".
                            if (def != null && def.tier == ItemTier.Tier3)
                            {
                                isHighlight = true;
                                highlightReason = "legendary_pickup";
                            }
                        }
                    }
                    catch
                    {
                    }
                    EmitRunEvent("pickup_granted", isHighlight ? "major" : "minor", delegate(Dictionary<string, object> payload)
                    {
                        payload["source"] = "pickup";
                        payload["player"] = BuildPlayerBlock(recipientBody, master, netUser);
                        // The count is fixed at 1. The inventory and the before-counts go with it,
                        // so BuildGrantItemRef can relate the grant to the counts taken before
                        // orig.
                        payload["item"] = BuildGrantItemRef(pickupDef, 1, grantInv, grantItemIndex,
                            permBefore, tempBefore, chanBefore);
                        payload["timer"] = BuildTimerBlock();
                        payload["stage"] = BuildStageBlock();
                        if (highlightReason != null)
                        {
                            payload["highlight_reason"] = highlightReason;
                        }
                        // This looks up the source id stored by RecordChestDrop in the chest and
                        // chance-shrine hooks for the same pickup index. source_id is added only
                        // when one is found.
                        string chestSourceId = TryConsumeChestSourceId(grantedIndex);
                        if (chestSourceId != null)
                        {
                            payload["source_id"] = chestSourceId;
                        }
                    }, true);
                });
            };
            // Catches items given straight to a player's inventory without going through
            // AttemptGrant. It emits pickup_granted with source "give_item", and only when the
            // counts actually rose.
            On.RoR2.Inventory.GiveItem_ItemIndex_int += delegate(On.RoR2.Inventory.orig_GiveItem_ItemIndex_int orig, Inventory self, ItemIndex itemIndex, int count)
            {
                CharacterMaster giveMaster = null;
                PlayerCharacterMasterController givePcmc = null;
                // Reports grants that bypass AttemptGrant. It skips non-player inventories,
                // non-positive counts, ItemIndex.None and calls made inside AttemptGrant.
                if (_pluginAlive && !_inAttemptGrant && count > 0 &&
                    itemIndex != ItemIndex.None && self != null)
                {
                    try
                    {
                        // The master is found as a component on the inventory's own GameObject, so
                        // inventories not owned by a master give a null master.
                        giveMaster = self.GetComponent<CharacterMaster>();
                        givePcmc = giveMaster?.playerCharacterMasterController;
                    }
                    catch
                    {
                        givePcmc = null;
                    }
                }
                // A null controller stands for every skip case: plugin stopped, inside
                // AttemptGrant, a non-positive count, no item, no master or not a player. In each
                // of these, orig runs untouched.
                if (givePcmc == null)
                {
                    orig(self, itemIndex, count);
                    return;
                }
                // The counts are read before orig. If any read throws, haveBefore stays false and
                // the event body returns without emitting.
                int permBefore = 0, tempBefore = 0, chanBefore = 0;
                bool haveBefore = false;
                try
                {
                    permBefore = self.GetItemCountPermanent(itemIndex);
                    tempBefore = self.GetItemCountTemp(itemIndex);
                    chanBefore = self.GetItemCountChanneled(itemIndex);
                    haveBefore = true;
                }
                catch
                {
                    haveBefore = false;
                }
                // Unlike AttemptGrant, there is no try/finally here, because no shared state is
                // set around this call.
                orig(self, itemIndex, count);
                WrapHook("pickup_granted:give_item", delegate()
                {
                    Interlocked.Increment(ref _diagPickupGrantedCount);
                    // No event unless the counts could be read and at least one of permanent,
                    // temporary or channeled went up.
                    if (!haveBefore ||
                        (self.GetItemCountPermanent(itemIndex) <= permBefore &&
                         self.GetItemCountTemp(itemIndex) <= tempBefore &&
                         self.GetItemCountChanneled(itemIndex) <= chanBefore))
                    {
                        return;
                    }
                    // A missing definition returns before the tier is read.
                    ItemDef def = ItemCatalog.GetItemDef(itemIndex);
                    // NoTier items are left out of pickup_granted.
                    if (def == null || def.tier == ItemTier.NoTier)
                    {
                        return;
                    }
                    // The item index is mapped to its pickup index, so the event carries the same
                    // kind of pickup reference as AttemptGrant grants.
                    PickupIndex pickupIndex = PickupCatalog.FindPickupIndex(itemIndex);
                    PickupDef pickupDef = PickupCatalog.GetPickupDef(pickupIndex);
                    if (pickupDef == null)
                    {
                        return;
                    }
                    // The body comes from the master at emit time. It can be null when the master
                    // has no body at that moment.
                    CharacterBody body = giveMaster.GetBody();
                    NetworkUser netUser = givePcmc.networkUser;
                    // As in the AttemptGrant hook, only a Tier3 item makes the event "major".
                    bool isHighlight = def.tier == ItemTier.Tier3;
                    string highlightReason = isHighlight ? "legendary_pickup" : null;
                    EmitRunEvent("pickup_granted", isHighlight ? "major" : "minor", delegate(Dictionary<string, object> payload)
                    {
                        // source is "give_item" here, while the AttemptGrant hook sends "pickup",
                        // so clients can tell the two paths apart.
                        payload["source"] = "give_item";
                        payload["player"] = BuildPlayerBlock(body, giveMaster, netUser);
                        payload["item"] = haveBefore
                            ? BuildGrantItemRef(pickupDef, count, self, itemIndex, permBefore, tempBefore, chanBefore)
                            : BuildPickupRef(pickupDef, count, false);
                        payload["timer"] = BuildTimerBlock();
                        payload["stage"] = BuildStageBlock();
                        if (highlightReason != null)
                        {
                            payload["highlight_reason"] = highlightReason;
                        }
                    }, true);
                });
            };
            // Handles every character death. Non-player victims return before any event work, but
            // after the death counter is bumped.
            GlobalEventManager.onCharacterDeathGlobal += delegate(DamageReport damageReport)
            {
                // Counts every death seen, monsters included, because it runs before the player
                // filter.
                Interlocked.Increment(ref _diagDeathHookCount);
                CharacterMaster victimMaster = null;
                PlayerCharacterMasterController victimPcmc = null;
                try
                {
                    victimMaster = damageReport?.victimMaster;
                    victimPcmc = victimMaster?.playerCharacterMasterController;
                }
                catch
                {
                }
                // A failed read of the victim leaves the controller null, which is treated the
                // same as a non-player death.
                if (victimPcmc == null)
                {
                    return;
                }
                WrapHook("player_died", delegate()
                {
                    CharacterBody body = damageReport.victimBody;
                    NetworkUser netUser = victimPcmc.networkUser;
                    // The player block is built once. It supplies the death-count key and is
                    // reused as the payload's player entry.
                    Dictionary<string, object> player = BuildPlayerBlock(body, victimMaster, netUser);
                    // Deaths are counted per network user id. A player block with no id is not
                    // counted, but the event is still sent.
                    string networkUserId = player["network_user_id"] as string;
                    if (!string.IsNullOrEmpty(networkUserId))
                    {
                        int n;
                        // For an id not seen yet, TryGetValue leaves n at 0. The first death
                        // therefore stores 1 and the second stores 2.
                        _playerDeathCount.TryGetValue(networkUserId, out n);
                        _playerDeathCount[networkUserId] = n + 1;
                    }
                    // Read by the respawn handler to pair each death with the next body that
                    // spawns for the same master.
                    _deadPlayerMasters.Add(victimMaster);
                    // The stage number is one-based. With 2 stages cleared this is stage 3.
                    // Without a run it is 0.
                    int stageNumber = Run.instance != null ? Run.instance.stageClearCount + 1 : 0;
                    Dictionary<string, object> killedBy;
                    try
                    {
                        // The killed_by kind comes from the attacker body. With a body, kind is
                        // "player" or "monster". Without one, kind is "fall" when the damage was
                        // fall damage, otherwise "unknown".
                        CharacterBody attackerBody = damageReport.attackerBody;
                        CharacterMaster attackerMaster = damageReport.attackerMaster;
                        if (attackerBody != null)
                        {
                            bool attackerIsPlayer = false;
                            try
                            {
                                attackerIsPlayer = attackerMaster != null &&
                                    attackerMaster.playerCharacterMasterController != null;
                            }
                            catch
                            {
                            }
                            string monsterName;
                            try
                            {
                                // The display name goes into "name". The clone-stripped object
                                // name always goes into "body_name" as well.
                                monsterName = attackerBody.GetDisplayName();
                            }
                            catch
                            {
                                // If the display name lookup throws, the body's object name is
                                // used instead, with the clone suffix stripped.
                                monsterName = StripCloneSuffix(attackerBody.name);
                            }
                            bool isElite = false;
                            try
                            {
                                // A failed elite read leaves is_elite false instead of dropping
                                // the whole block.
                                isElite = attackerBody.isElite;
                            }
                            catch
                            {
                            }
                            // Ordinal comparers make key lookups in these payload dictionaries
                            // exact and culture-independent.
                            killedBy = new Dictionary<string, object>(StringComparer.Ordinal)
                            {
                                ["kind"] = attackerIsPlayer ? "player" : "monster",
                                ["body_name"] = StripCloneSuffix(attackerBody.name),
                                ["name"] = monsterName,
                                ["is_elite"] = isElite
                            };
                        }
                        else
                        {
                            bool isFall = false;
                            try
                            {
                                isFall = damageReport.isFallDamage;
                            }
                            catch
                            {
                            }
                            killedBy = new Dictionary<string, object>(StringComparer.Ordinal)
                            {
                                ["kind"] = isFall ? "fall" : "unknown"
                            };
                        }
                    }
                    catch
                    {
                        // Any exception while reading the attacker still yields a killed_by block,
                        // with kind "unknown".
                        killedBy = new Dictionary<string, object>(StringComparer.Ordinal)
                        {
                            ["kind"] = "unknown"
                        };
                    }
                    // The player block built earlier is reused as is, so the event names the same
                    // player whose death was counted.
                    EmitRunEvent("player_died", "major", delegate(Dictionary<string, object> payload)
                    {
                        payload["player"] = player;
                        payload["killed_by"] = killedBy;
                        payload["timer"] = BuildTimerBlock();
                        payload["stage"] = BuildStageBlock();
                    }, true);
                    Log.LogInfo(string.Format("[Death] Player {0} died on stage {1}, notifying {2} client(s)",
                        player["display_name"], stageNumber, _server?.SessionCount ?? 0));
                });
            };
            // Reports item transformations on the server and keeps only those in a player's
            // inventory. The catch covers the whole body, so one bad read drops just this
            // broadcast.
            Inventory.ItemTransformation.onItemTransformedServerGlobal += delegate(Inventory.ItemTransformation.TryTransformResult result)
            {
                WrapHook("item_transformed", delegate()
                {
                    try
                    {
                        // A transformed object that is not an Inventory becomes null here and
                        // causes an early return.
                        Inventory receiver = result.transformedObject as Inventory;
                        CharacterMaster master = receiver == null ? null : receiver.GetComponent<CharacterMaster>();
                        PlayerCharacterMasterController pcmc = master == null ? null : master.playerCharacterMasterController;
                        // Only transformations in a player's inventory are reported.
                        if (receiver == null || master == null || pcmc == null)
                        {
                            return;
                        }
                        CharacterBody body = master.GetBody();
                        NetworkUser netUser = pcmc.networkUser;
                        // The forbidden flag maps to "forbidden"; otherwise the kind is "allowed".
                        string transformKind = result.forbidden ? "forbidden" : "allowed";
                        // A stack with no item definition becomes ItemIndex.None before the pickup
                        // lookups.
                        ItemIndex originalItem = result.originalItemStack.itemDef == null ? ItemIndex.None : result.originalItemStack.itemDef.itemIndex;
                        ItemIndex transformedItem = result.transformedItemStack.itemDef == null ? ItemIndex.None : result.transformedItemStack.itemDef.itemIndex;
                        PickupIndex originalPickup = PickupCatalog.FindPickupIndex(originalItem);
                        PickupIndex transformedPickup = PickupCatalog.FindPickupIndex(transformedItem);
                        PickupDef originalDef = PickupCatalog.GetPickupDef(originalPickup);
                        PickupDef transformedDef = PickupCatalog.GetPickupDef(transformedPickup);
                        EmitRunEvent("item_transformed", "minor", delegate(Dictionary<string, object> payload)
                        {
                            payload["player"] = BuildPlayerBlock(body, master, netUser);
                            payload["transformation"] = transformKind;
                            // The participants list always holds exactly this one player, and
                            // participating_player_count is always 1.
                            payload["participating_players"] = new List<object> { BuildPlayerBlock(body, master, netUser) };
                            payload["participating_player_count"] = 1;
                            // The stack sizes come from the transformation result, not from the
                            // inventory, so they show the counts involved in the change.
                            object original = BuildPickupRef(originalDef, result.originalItemStack.stackSize, false);
                            object transformed = BuildPickupRef(transformedDef, result.transformedItemStack.stackSize, false);
                            AddItemRarityFields(original, originalItem, true);
                            AddItemRarityFields(transformed, transformedItem, true);
                            payload["original_item"] = original;
                            payload["transformed_item"] = transformed;
                            // Balances are read when the payload is built, after the
                            // transformation has already been applied.
                            payload["balances_after"] = BuildBalancesBlock(master);
                            payload["timer"] = BuildTimerBlock();
                            payload["stage"] = BuildStageBlock();
                        }, true);
                        // A missing definition prints "?" for its name token in the log.
                        Log.LogInfo(string.Format(
                            "[Inventory] Item transformed: player={0} kind={1} original={2}:{3} transformed={4}:{5}",
                            master.name, transformKind, originalDef?.nameToken ?? "?", result.originalItemStack.stackSize,
                            transformedDef?.nameToken ?? "?", result.transformedItemStack.stackSize));
                    }
                    catch (Exception ex)
                    {
                        // The game has already applied the transformation by this point. Only the
                        // broadcast is dropped.
                        Log.LogWarning("[Transform] discarded transformation broadcast after native success: " + ex.Message);
                    }
                });
            };
            // Cheap early exit: most bodies spawn while no player is dead, and those skip the hook
            // entirely.
            CharacterBody.onBodyStartGlobal += delegate(CharacterBody newBody)
            {
                if (_deadPlayerMasters.Count == 0)
                {
                    return;
                }
                // The Count check above runs outside WrapHook, on every body start, and the event
                // work starts only when someone is dead.
                WrapHook("player_respawned", delegate()
                {
                    if (Run.instance == null || newBody == null)
                    {
                        return;
                    }
                    // A null master returns before Remove is called.
                    CharacterMaster master = newBody.master;
                    // Remove succeeds only for a master recorded by the death handler. Each death
                    // therefore yields at most one player_respawned, and other bodies are ignored.
                    if (master == null || !_deadPlayerMasters.Remove(master))
                    {
                        return;
                    }
                    PlayerCharacterMasterController pcmc = master.playerCharacterMasterController;
                    // A master without a player controller still emits the event, with a null
                    // network user.
                    NetworkUser netUser = (pcmc != null) ? pcmc.networkUser : null;
                    EmitRunEvent("player_respawned", "major", delegate(Dictionary<string, object> payload)
                    {
                        payload["player"] = BuildPlayerBlock(newBody, master, netUser);
                        payload["timer"] = BuildTimerBlock();
                        payload["stage"] = BuildStageBlock();
                    }, true);
                });
            };
            // Fires on each stage begin the server sees. It records the stage start time, emits
            // stage_changed and, when a new loop was reached, loop_started. It then forces the
            // boundary snapshot and schedules a world scan for the next frame.
            Stage.onServerStageBegin += delegate(Stage stage)
            {
                WrapHook("stage_changed", delegate()
                {
                    try
                    {
                        // The run stopwatch at stage start is stored, so later code can measure
                        // time within the stage. No run, or a failed read, stores 0.
                        _stageStartRunSeconds = Run.instance != null ? Run.instance.GetRunStopwatch() : 0f;
                    }
                    catch
                    {
                        _stageStartRunSeconds = 0f;
                    }
                    // stage_changed goes out before the loop check. On a stage that opens a new
                    // loop, clients therefore get stage_changed first and loop_started second.
                    EmitRunEvent("stage_changed", "major", delegate(Dictionary<string, object> payload)
                    {
                        payload["stage"] = BuildStageBlock();
                        payload["timer"] = BuildTimerBlock();
                    }, true);
                    int loops = 0;
                    try
                    {
                        if (Run.instance != null)
                        {
                            loops = Run.instance.loopClearCount;
                        }
                    }
                    catch
                    {
                    }
                    // loop_started fires only when the loop count rises above the last value seen.
                    // The counter is reset to 0 at run start. Example: going from 0 to 1 fires
                    // once, and later stages still at 1 do not fire.
                    if (loops > _lastSeenLoopCount)
                    {
                        // The new count is stored before emitting, so a later stage at the same
                        // loop count does not fire again.
                        _lastSeenLoopCount = loops;
                        EmitRunEvent("loop_started", "major", delegate(Dictionary<string, object> payload)
                        {
                            payload["loop"] = loops;
                            payload["timer"] = BuildTimerBlock();
                            payload["stage"] = BuildStageBlock();
                        }, true);
                        Log.LogInfo(string.Format("[Stage] Loop {0} started", loops));
                    }
                    // Negative infinity makes the next snapshot tick due at once. This gives the
                    // boundary snapshot at each stage start.
                    _lastJournalSnapshotTime = float.NegativeInfinity;
                    // A null scene def logs "?" instead of throwing.
                    SceneDef sceneDef = SceneCatalog.GetSceneDefForCurrentScene();
                    Log.LogInfo(string.Format("[Stage] Stage changed: scene={0}, notifying {1} client(s)",
                        sceneDef?.cachedName ?? "?", _server?.SessionCount ?? 0));
                    // The scan coroutine starts from inside the WrapHook body, so it is not
                    // started if earlier work in this body throws.
                    StartCoroutine(ForcedWorldScanNextFrame());
                });
            };
            // Fires when a teleporter begins charging. The event carries only the timer and the
            // stage.
            TeleporterInteraction.onTeleporterBeginChargingGlobal += delegate(TeleporterInteraction _)
            {
                WrapHook("teleporter_activated", delegate()
                {
                    EmitRunEvent("teleporter_activated", "major", delegate(Dictionary<string, object> payload)
                    {
                        payload["timer"] = BuildTimerBlock();
                        payload["stage"] = BuildStageBlock();
                    }, true);
                });
            };
            // Fires when the charge completes, with the same timer and stage payload as
            // activation.
            TeleporterInteraction.onTeleporterChargedGlobal += delegate(TeleporterInteraction _)
            {
                WrapHook("teleporter_charged", delegate()
                {
                    EmitRunEvent("teleporter_charged", "major", delegate(Dictionary<string, object> payload)
                    {
                        payload["timer"] = BuildTimerBlock();
                        payload["stage"] = BuildStageBlock();
                    }, true);
                });
            };
            // Wraps the mountain shrine. The purchase count is read before and after orig, and the
            // event fires only when it changed.
            On.RoR2.ShrineBossBehavior.AddShrineStack += delegate(On.RoR2.ShrineBossBehavior.orig_AddShrineStack orig, ShrineBossBehavior self, Interactor interactor)
            {
                // Read before orig, so the value after the activation can be compared with it.
                int prevCount = ReadShrineBossPurchaseCount(self);
                orig(self, interactor);
                WrapHook("shrine_mountain_activated", delegate()
                {
                    int stackCount = ReadShrineBossPurchaseCount(self);
                    // Emitted only when the purchase count moved, so an activation that changed
                    // nothing stays silent.
                    if (stackCount == prevCount)
                    {
                        return;
                    }
                    // An interactor without a CharacterBody leaves the body, master and network
                    // user null. The event still fires, with whatever player block
                    // BuildPlayerBlock makes from those nulls.
                    CharacterBody body = interactor != null ? interactor.GetComponent<CharacterBody>() : null;
                    CharacterMaster master = body?.master;
                    NetworkUser netUser = master?.playerCharacterMasterController?.networkUser;
                    EmitRunEvent("shrine_mountain_activated", "major", delegate(Dictionary<string, object> payload)
                    {
                        payload["player"] = BuildPlayerBlock(body, master, netUser);
                        payload["timer"] = BuildTimerBlock();
                        payload["stage"] = BuildStageBlock();
                        // The stack count sent is the value read after orig.
                        payload["stack_count"] = stackCount;
                    }, true);
                });
            };
            // Splits every purchase into one of five outcomes: ignored as a shrine, a stashed
            // chest open, newt altar use, purchase_made, or nothing at all when availability did
            // not flip.
            On.RoR2.PurchaseInteraction.OnInteractionBegin += delegate(On.RoR2.PurchaseInteraction.orig_OnInteractionBegin orig, PurchaseInteraction self, Interactor interactor)
            {
                // Counted on entry, before any filter, so it counts every interaction attempt.
                Interlocked.Increment(ref _diagPurchaseInteractionCount);
                // Each GetComponent runs in its own try block, so a failed lookup of one component
                // type leaves the other two intact.
                PortalStatueBehavior portalStatue = null;
                ChestBehavior chestBehavior = null;
                ShopTerminalBehavior shopTerminal = null;
                try
                {
                    if (self != null)
                    {
                        portalStatue = self.GetComponent<PortalStatueBehavior>();
                    }
                }
                catch
                {
                }
                try
                {
                    if (self != null)
                    {
                        chestBehavior = self.GetComponent<ChestBehavior>();
                    }
                }
                catch
                {
                }
                try
                {
                    if (self != null)
                    {
                        shopTerminal = self.GetComponent<ShopTerminalBehavior>();
                    }
                }
                catch
                {
                }
                // Cost, availability, cost type and names are read before orig, because the
                // purchase itself can change them. The event reports the cost that was actually
                // paid.
                int prevCost = 0;
                bool prevAvailable = false;
                // "Money" is the fallback cost type when the read fails. It falls through every
                // branch of the source and currency mapping to "shop" and "gold".
                string costTypeStr = "Money";
                string objectName = "";
                try { prevCost = self.cost; } catch { }
                try { prevAvailable = self.available; } catch { }
                try { costTypeStr = self.costType.ToString(); } catch { }
                try
                {
                    objectName = self.gameObject != null ? self.gameObject.name : "";
                }
                catch
                {
                }
                string purchaseName = "";
                string purchaseNameToken = "";
                string purchaseBodyName = "";
                try
                {
                    // The summoned body's name comes back through the out parameter and is sent
                    // later as body_name when it is not empty.
                    purchaseName = ResolveSummonName(self, out purchaseBodyName) ?? "";
                }
                catch { }
                try
                {
                    purchaseNameToken = self.displayNameToken ?? "";
                    if (string.IsNullOrEmpty(purchaseName) && !string.IsNullOrEmpty(purchaseNameToken))
                    {
                        // The localized display name is used only when ResolveSummonName produced
                        // no name.
                        purchaseName = Language.GetString(purchaseNameToken);
                    }
                }
                catch
                {
                }
                // orig runs outside any try block here. An exception from it leaves the hook, and
                // nothing is emitted.
                orig(self, interactor);
                bool nowAvailable;
                try
                {
                    nowAvailable = self.available;
                }
                catch
                {
                    // If availability cannot be read after orig, the interaction produces no event
                    // at all.
                    return;
                }
                // No event unless availability flipped during this interaction. That separates a
                // completed purchase from a refused one.
                if (nowAvailable == prevAvailable)
                {
                    return;
                }
                // The interactor's body, master and network user are found only after the
                // availability check, so refused interactions skip this work.
                CharacterBody body = interactor != null ? interactor.GetComponent<CharacterBody>() : null;
                CharacterMaster master = body?.master;
                NetworkUser netUser = master?.playerCharacterMasterController?.networkUser;
                // Objects named as shrines return here because the shrine-specific hooks report
                // them.
                if (objectName.StartsWith("Shrine", StringComparison.Ordinal))
                {
                    return;
                }
                // Chest purchases emit nothing here. The event waits for the ItemDrop hook, which
                // knows the actual drop.
                if (chestBehavior != null)
                {
                    WrapHook("chest_opened:stash", delegate()
                    {
                        // The chest kind comes from the GameObject name read before orig, and the
                        // tier is then derived from that kind.
                        string kind = DetectChestKind(objectName);
                        PickupIndex rolled = PickupIndex.none;
                        try
                        {
                            rolled = chestBehavior.currentPickup.pickupIndex;
                        }
                        catch
                        {
                        }
                        // Player, balances and cost are captured at purchase time. The balances
                        // are read after orig, so they already include the payment.
                        PendingChestOpen ctx = new PendingChestOpen
                        {
                            Player = BuildPlayerBlock(body, master, netUser),
                            SourceId = "chest:" + chestBehavior.gameObject.GetInstanceID(),
                            Kind = kind,
                            Tier = DetectChestTier(kind),
                            Cost = prevCost,
                            OpenedAtRealtime = Time.realtimeSinceStartup,
                            BalancesAfter = BuildBalancesBlock(master),
                            RolledPickup = rolled
                        };
                        // The open context is stashed per chest under _chestLock. The ItemDrop
                        // hook removes it under the same lock, so each stashed open is emitted at
                        // most once.
                        lock (_chestLock)
                        {
                            // The indexer overwrites an earlier stash for the same chest, so only
                            // the latest open is kept.
                            _pendingChests[chestBehavior] = ctx;
                        }
                    });
                    return;
                }
                // A portal statue that is not a Shop still returns here. It never falls through to
                // purchase_made.
                if (portalStatue != null)
                {
                    WrapHook("newt_altar_used", delegate()
                    {
                        try
                        {
                            // Only portal statues of the Shop type emit newt_altar_used. Other
                            // portal statues return without any event.
                            if (portalStatue.portalType != PortalStatueBehavior.PortalType.Shop)
                            {
                                return;
                            }
                        }
                        catch
                        {
                            return;
                        }
                        EmitRunEvent("newt_altar_used", "major", delegate(Dictionary<string, object> payload)
                        {
                            payload["player"] = BuildPlayerBlock(body, master, netUser);
                            payload["timer"] = BuildTimerBlock();
                            payload["stage"] = BuildStageBlock();
                        }, true);
                    });
                    return;
                }
                WrapHook("purchase_made", delegate()
                {
                    // The order matters. Lunar cost is checked first, then the battery cost type,
                    // then item costs, which mean a printer. Only after those does the multishop
                    // membership decide between "multishop" and "shop".
                    string source = "shop";
                    // Example: a LunarCoin purchase on an object whose name starts with
                    // "LunarShop" gives "lunar_pod"; any other LunarCoin purchase stays "shop".
                    if (costTypeStr == "LunarCoin")
                    {
                        source = objectName.StartsWith("LunarShop", StringComparison.Ordinal)
                            ? "lunar_pod"
                            : "shop";
                    }
                    else if (costTypeStr == "VolatileBattery")
                    {
                        source = "shop";
                    }
                    else if (costTypeStr == "WhiteItem" || costTypeStr == "GreenItem"
                        || costTypeStr == "RedItem" || costTypeStr == "BossItem")
                    {
                        source = "printer";
                    }
                    else if (shopTerminal != null)
                    {
                        // A null terminal set counts as "not a multishop", so the source stays
                        // "shop".
                        source = (_multiShopTerminalSet != null && _multiShopTerminalSet.Contains(shopTerminal))
                            ? "multishop"
                            : "shop";
                    }
                    // Example: a "GreenItem" cost gives source "printer" and currency "items". A
                    // "Money" or "VolatileBattery" cost keeps the default "gold".
                    string currency = "gold";
                    if (costTypeStr == "LunarCoin")
                    {
                        currency = "lunar";
                    }
                    else if (costTypeStr == "VoidCoin")
                    {
                        currency = "voidcoin";
                    }
                    else if (costTypeStr.EndsWith("Item", StringComparison.Ordinal))
                    {
                        currency = "items";
                    }
                    EmitRunEvent("purchase_made", "minor", delegate(Dictionary<string, object> payload)
                    {
                        payload["player"] = BuildPlayerBlock(body, master, netUser);
                        payload["timer"] = BuildTimerBlock();
                        payload["stage"] = BuildStageBlock();
                        Dictionary<string, object> purchase = new Dictionary<string, object>(StringComparer.Ordinal)
                        {
                            ["source"] = source,
                            ["cost"] = prevCost,
                            ["currency"] = currency
                        };
                        // The name is sent only when it resolved to text that differs from its
                        // token. An untranslated token is left out.
                        if (!string.IsNullOrEmpty(purchaseName) && purchaseName != purchaseNameToken)
                        {
                            purchase["name"] = purchaseName;
                        }
                        if (!string.IsNullOrEmpty(purchaseBodyName))
                        {
                            purchase["body_name"] = purchaseBodyName;
                        }
                        payload["purchase"] = purchase;
                        // Balances are read when the payload is filled, after the purchase has
                        // been paid.
                        payload["balances_after"] = BuildBalancesBlock(master);
                        // Set to null explicitly so the key is always present in purchase_made.
                        payload["pickup"] = null;
                    }, true);
                });
            };
            // Turns a chest drop into chest_opened. It pairs the drop with the context stashed by
            // the purchase hook when there is one, and records the dropped pickup against the
            // chest's source id.
            On.RoR2.ChestBehavior.ItemDrop += delegate(On.RoR2.ChestBehavior.orig_ItemDrop orig, ChestBehavior self)
            {
                PickupIndex preDrop = PickupIndex.none;
                try
                {
                    if (self != null)
                    {
                        // Read before orig, so the pickup is still known if the drop clears or
                        // changes it.
                        preDrop = self.currentPickup.pickupIndex;
                    }
                }
                catch
                {
                }
                orig(self);
                WrapHook("chest_opened", delegate()
                {
                    if (self == null)
                    {
                        return;
                    }
                    // A chest with no stashed open is still reported when a pickup index was
                    // readable before the drop. Player and balances are then null, kind is
                    // "unknown" and cost is 0. The tier comes from the pickup, or "Tier1" if there
                    // is none.
                    PendingChestOpen ctx = null;
                    // Lookup and removal happen under one lock, so a stashed open is taken once
                    // and the next drop from the same chest finds nothing stashed.
                    lock (_chestLock)
                    {
                        if (_pendingChests.TryGetValue(self, out ctx))
                        {
                            _pendingChests.Remove(self);
                        }
                    }
                    if (ctx == null && !preDrop.isValid)
                    {
                        return;
                    }
                    // The pickup rolled at purchase time wins. The index read just before the drop
                    // is used only when the stashed one is invalid.
                    PickupIndex dropPickup = ctx != null ? ctx.RolledPickup : PickupIndex.none;
                    if (!dropPickup.isValid)
                    {
                        dropPickup = preDrop;
                    }
                    // Without a stashed context, the id is built from the chest's own instance id
                    // in the same "chest:" form as the purchase hook uses.
                    string sourceId = ctx?.SourceId ?? ("chest:" + self.gameObject.GetInstanceID());
                    if (dropPickup.isValid)
                    {
                        // Recorded before the event is emitted. When the player later picks the
                        // item up, TryConsumeChestSourceId in the grant hook can attach this
                        // source id to pickup_granted.
                        RecordChestDrop(sourceId, dropPickup);
                    }
                    object pickup = null;
                    if (dropPickup.isValid)
                    {
                        try
                        {
                            PickupDef def = PickupCatalog.GetPickupDef(dropPickup);
                            if (def != null)
                            {
                                // A missing definition, or a catalog lookup that throws, leaves
                                // pickup null in the payload.
                                pickup = BuildPickupRef(def, 1, false);
                            }
                        }
                        catch
                        {
                        }
                    }
                    EmitRunEvent("chest_opened", "minor", delegate(Dictionary<string, object> payload)
                    {
                        payload["player"] = ctx?.Player;
                        payload["timer"] = BuildTimerBlock();
                        payload["stage"] = BuildStageBlock();
                        payload["source_id"] = sourceId;
                        payload["chest"] = new Dictionary<string, object>(StringComparer.Ordinal)
                        {
                            ["kind"] = ctx?.Kind ?? "unknown",
                            ["cost"] = ctx?.Cost ?? 0,
                            ["tier"] = ctx?.Tier ?? (dropPickup.isValid ? SafePickupTier(dropPickup) : "Tier1")
                        };
                        payload["balances_after"] = ctx?.BalancesAfter;
                        payload["pickup"] = pickup;
                    }, true);
                });
            };
            // orig runs before any check, so the droplet is always created. This hook only
            // observes which pickups a chance shrine spits out while its flag is set.
            On.RoR2.PickupDropletController.CreatePickupDroplet += delegate(On.RoR2.PickupDropletController.orig_CreatePickupDroplet orig, PickupIndex pickupIndex, Vector3 position, Vector3 velocity)
            {
                orig(pickupIndex, position, velocity);
                // orig always runs first. Droplets created outside a chance shrine activation are
                // otherwise ignored.
                if (!_inShrineChanceDrop)
                {
                    return;
                }
                try
                {
                    // An invalid droplet index is neither kept nor recorded.
                    if (!pickupIndex.isValid)
                    {
                        return;
                    }
                    // Only the first valid droplet is kept as the rolled pickup. Every droplet is
                    // still recorded against the shrine's source id.
                    if (!_shrineChanceRolledPickup.isValid)
                    {
                        _shrineChanceRolledPickup = pickupIndex;
                    }
                    if (_shrineChanceSourceId != null)
                    {
                        RecordChestDrop(_shrineChanceSourceId, pickupIndex);
                    }
                }
                catch
                {
                }
            };
            // Reports a chance shrine use as success or fail. The success count and cost are read
            // before orig, the droplet hook is armed during orig, and the counts are compared
            // afterwards.
            On.RoR2.ShrineChanceBehavior.AddShrineStack += delegate(On.RoR2.ShrineChanceBehavior.orig_AddShrineStack orig, ShrineChanceBehavior self, Interactor interactor)
            {
                // The success count is read through a reflected field, so it can be compared with
                // the value after orig.
                int prevCount = ReadIntField(_shrineChanceSuccessCountField, self);
                // The cost is read before orig, so the event reports the price paid for this
                // activation.
                int cost = ReadShrineCost(self);
                string shrineSourceId = null;
                try
                {
                    if (self != null)
                    {
                        // The shrine's source id uses the same instance-id scheme as chests, with
                        // a "shrine:" prefix. Droplets in this activation are recorded under it.
                        shrineSourceId = "shrine:" + self.gameObject.GetInstanceID();
                    }
                }
                catch
                {
                }
                // The same save, set and restore pattern as AttemptGrant keeps a nested shrine
                // activation from losing the outer activation's flag and source id.
                bool savedInChance = _inShrineChanceDrop;
                string savedSourceId = _shrineChanceSourceId;
                _inShrineChanceDrop = true;
                _shrineChanceSourceId = shrineSourceId;
                // Reset before orig so the droplet hook records the first drop of this activation,
                // not one left over from an earlier shrine.
                _shrineChanceRolledPickup = PickupIndex.none;
                try
                {
                    orig(self, interactor);
                }
                finally
                {
                    _inShrineChanceDrop = savedInChance;
                    _shrineChanceSourceId = savedSourceId;
                }
                // The rolled pickup is not part of the restore, so it is read right after orig,
                // before anything else can overwrite it.
                PickupIndex rolled = _shrineChanceRolledPickup;
                WrapHook("shrine_used:chance", delegate()
                {
                    // The new count is read inside the WrapHook body, after orig and the restore
                    // have finished.
                    int newCount = ReadIntField(_shrineChanceSuccessCountField, self);
                    bool dollWin = ReadBoolField(_shrineChanceDollWinField, self);
                    // The doll-win flag also counts as a success, even when the success count did
                    // not rise.
                    string result = newCount > prevCount ? "success" : (dollWin ? "success" : "fail");
                    // Only the chance shrine passes a source id and a rolled pickup to
                    // EmitShrineUsed; the other shrine kinds below pass null for both.
                    EmitShrineUsed(cost, interactor, "chance", result, shrineSourceId, rolled, null);
                });
            };
            // The combat shrine follows the plain before/after pattern. Its result is always
            // "success", and nothing is emitted when the purchase count did not change.
            On.RoR2.ShrineCombatBehavior.AddShrineStack += delegate(On.RoR2.ShrineCombatBehavior.orig_AddShrineStack orig, ShrineCombatBehavior self, Interactor interactor)
            {
                int prevCount = ReadIntField(_shrineCombatPurchaseCountField, self);
                int cost = ReadShrineCost(self);
                orig(self, interactor);
                WrapHook("shrine_used:combat", delegate()
                {
                    // An unchanged purchase count means the activation did nothing, so no
                    // shrine_used is sent.
                    if (ReadIntField(_shrineCombatPurchaseCountField, self) == prevCount)
                    {
                        return;
                    }
                    EmitShrineUsed(cost, interactor, "combat", "success", null, null, null);
                });
            };
            // Works like the combat shrine, but also reads the interactor's money before orig, so
            // the gold paid out can be worked out afterwards.
            On.RoR2.ShrineBloodBehavior.AddShrineStack += delegate(On.RoR2.ShrineBloodBehavior.orig_AddShrineStack orig, ShrineBloodBehavior self, Interactor interactor)
            {
                int prevCount = ReadIntField(_shrineBloodPurchaseCountField, self);
                int cost = ReadShrineCost(self);
                uint prevMoney = 0;
                bool haveMoney = false;
                try
                {
                    // The money is read from the interactor's body's master. Without a master,
                    // haveMoney stays false and goldPaid will be null.
                    CharacterMaster cm = interactor != null ? interactor.GetComponent<CharacterBody>()?.master : null;
                    if (cm != null)
                    {
                        prevMoney = cm.money;
                        haveMoney = true;
                    }
                }
                catch
                {
                }
                orig(self, interactor);
                WrapHook("shrine_used:blood", delegate()
                {
                    if (ReadIntField(_shrineBloodPurchaseCountField, self) == prevCount)
                    {
                        return;
                    }
                    uint? goldPaid = null;
                    try
                    {
                        CharacterMaster cm = interactor != null ? interactor.GetComponent<CharacterBody>()?.master : null;
                        // money is unsigned, so the delta is taken only when the balance rose. A
                        // drop would wrap to a huge value. Example: 100 before and 160 after gives
                        // 60 paid. Any decrease leaves goldPaid null.
                        if (haveMoney && cm != null && cm.money > prevMoney)
                        {
                            goldPaid = cm.money - prevMoney;
                        }
                    }
                    catch
                    {
                    }
                    // goldPaid is null unless the money actually rose. EmitShrineUsed gets it as
                    // its last argument.
                    EmitShrineUsed(cost, interactor, "blood", "success", null, null, goldPaid);
                });
            };
            // The order shrine reports as "order". It uses the same purchase-count check as the
            // other shrines.
            On.RoR2.ShrineRestackBehavior.AddShrineStack += delegate(On.RoR2.ShrineRestackBehavior.orig_AddShrineStack orig, ShrineRestackBehavior self, Interactor interactor)
            {
                int prevCount = ReadIntField(_shrineRestackPurchaseCountField, self);
                int cost = ReadShrineCost(self);
                orig(self, interactor);
                WrapHook("shrine_used:order", delegate()
                {
                    if (ReadIntField(_shrineRestackPurchaseCountField, self) == prevCount)
                    {
                        return;
                    }
                    EmitShrineUsed(cost, interactor, "order", "success", null, null, null);
                });
            };
            // The healing shrine reports as "woods" under the same purchase-count rule.
            On.RoR2.ShrineHealingBehavior.AddShrineStack += delegate(On.RoR2.ShrineHealingBehavior.orig_AddShrineStack orig, ShrineHealingBehavior self, Interactor interactor)
            {
                int prevCount = ReadIntField(_shrineHealingPurchaseCountField, self);
                int cost = ReadShrineCost(self);
                orig(self, interactor);
                WrapHook("shrine_used:woods", delegate()
                {
                    if (ReadIntField(_shrineHealingPurchaseCountField, self) == prevCount)
                    {
                        return;
                    }
                    EmitShrineUsed(cost, interactor, "woods", "success", null, null, null);
                });
            };
            // orig runs first, then the bosses are collected from the defeated group.
            On.RoR2.BossGroup.OnDefeatedServer += delegate(On.RoR2.BossGroup.orig_OnDefeatedServer orig, BossGroup self)
            {
                orig(self);
                WrapHook("boss_defeated", delegate()
                {
                    // The bosses array is built before EmitRunEvent, outside the payload delegate.
                    List<Dictionary<string, object>> bosses = BuildBossesArray(self);
                    EmitRunEvent("boss_defeated", "major", delegate(Dictionary<string, object> payload)
                    {
                        payload["timer"] = BuildTimerBlock();
                        payload["stage"] = BuildStageBlock();
                        payload["bosses"] = bosses;
                    }, true);
                });
            };
            // Keeps coroutines and broadcasts running while the game window is unfocused.
            Application.runInBackground = true;
            // Set before the thread starts, so the flag is already true when the serializer loop
            // begins.
            _threadRunning = true;
            // Background threads do not keep the process alive when the game exits.
            _serializeThread = new Thread(SerializeAndBroadcastLoop)
            {
                IsBackground = true
            };
            // Started only after every event hook above is installed.
            _serializeThread.Start();
            _journalStreamRunning = true;
            // The journal stream runs on its own named background thread, separate from the
            // serializer, with its own running flag set just before.
            _journalStreamThread = new Thread(JournalStreamLoop)
            {
                IsBackground = true,
                Name = "RoR2ItemSync-JournalStream"
            };
            _journalStreamThread.Start();
            // The registries below are filled as objects spawn, so later scans can find chests,
            // shops, pickups and interactables.
            On.RoR2.ChestBehavior.Awake += delegate(On.RoR2.ChestBehavior.orig_Awake orig, ChestBehavior self)
            {
                // orig runs first in every tracking hook, so the object is fully initialized
                // before it is registered.
                orig(self);
                WrapHook("track_chest", delegate()
                {
                    if (self == null)
                    {
                        return;
                    }
                    // The indexer overwrites any earlier entry for the same chest. The stored
                    // PurchaseInteraction can be null when the chest has none.
                    _trackedChests[self] = self.GetComponent<PurchaseInteraction>();
                });
            };
            On.RoR2.MultiShopController.Start += delegate(On.RoR2.MultiShopController.orig_Start orig, MultiShopController self)
            {
                orig(self);
                WrapHook("track_multishop", delegate()
                {
                    if (self == null)
                    {
                        return;
                    }
                    List<(ShopTerminalBehavior, PurchaseInteraction)> terminals = new List<(ShopTerminalBehavior, PurchaseInteraction)>();
                    // Null entries in the terminal list are skipped. Either component in a stored
                    // pair can still be null.
                    foreach (GameObject obj in self.terminalGameObjectsList)
                    {
                        if (obj == null)
                        {
                            continue;
                        }
                        terminals.Add((
                            obj.GetComponent<ShopTerminalBehavior>(),
                            obj.GetComponent<PurchaseInteraction>()));
                    }
                    // The list is built from the terminals present at Start and replaces any
                    // earlier entry for this controller.
                    _trackedMultiShops[self] = terminals;
                });
            };
            On.RoR2.ShopTerminalBehavior.Start += delegate(On.RoR2.ShopTerminalBehavior.orig_Start orig, ShopTerminalBehavior self)
            {
                orig(self);
                WrapHook("track_shopterm", delegate()
                {
                    if (self == null)
                    {
                        return;
                    }
                    // As with chests, the stored purchase component may be null.
                    _trackedShopTerminals[self] = self.GetComponent<PurchaseInteraction>();
                });
            };
            On.RoR2.GenericPickupController.Start += delegate(On.RoR2.GenericPickupController.orig_Start orig, GenericPickupController self)
            {
                orig(self);
                WrapHook("track_pickup", delegate()
                {
                    if (self == null)
                    {
                        return;
                    }
                    _trackedPickups.Add(self);
                });
            };
            On.RoR2.PickupPickerController.Awake += delegate(On.RoR2.PickupPickerController.orig_Awake orig, PickupPickerController self)
            {
                orig(self);
                WrapHook("track_picker", delegate()
                {
                    if (self == null)
                    {
                        return;
                    }
                    _trackedPickers.Add(self);
                });
            };
            On.RoR2.PurchaseInteraction.Awake += delegate(On.RoR2.PurchaseInteraction.orig_Awake orig, PurchaseInteraction self)
            {
                orig(self);
                WrapHook("track_interactable", delegate()
                {
                    if (self == null)
                    {
                        return;
                    }
                    // ClassifyInteractable returns null for objects it does not recognise, and
                    // those are never stored.
                    TrackedInteractable tracked = ClassifyInteractable(self);
                    // Only interactables that ClassifyInteractable recognises are tracked.
                    if (tracked != null)
                    {
                        _trackedInteractables[self] = tracked;
                    }
                });
            };
            // OnRunEnd is subscribed to run destruction, which is a separate event from the two
            // game-over handlers below.
            Run.onRunDestroyGlobal += OnRunEnd;
            // Both handlers on onClientGameOverGlobal run in the order they subscribe. Outcome and
            // final capture are recorded here, before the handoff handler below queues its
            // handoff.
            Run.onClientGameOverGlobal += delegate(Run run, RunReport report)
            {
                WrapHook("game_over_outcome", delegate()
                {
                    // A null report or a report without an ending both lead to the "unknown"
                    // branch.
                    GameEndingDef ending = report?.gameEnding;
                    // Without an ending the outcome is "unknown", and the name, text and win flag
                    // keep their run-start values.
                    if (ending == null)
                    {
                        _runOutcome = "unknown";
                        return;
                    }
                    _runEndingIsWin = ending.isWin;
                    // The win flag decides the outcome string: "completed" for a win, "defeated"
                    // for a loss.
                    _runOutcome = ending.isWin ? "completed" : "defeated";
                    try
                    {
                        // A null cached name becomes an empty string; a throw also yields an empty
                        // string.
                        _runEndingName = ending.cachedName ?? "";
                    }
                    catch
                    {
                        _runEndingName = "";
                    }
                    try
                    {
                        _runEndingText = Language.GetString(ending.endingTextToken);
                    }
                    catch
                    {
                        _runEndingText = "";
                    }
                    // When the language lookup returns the token unchanged, the ending text is
                    // left empty rather than sending the raw token.
                    if (_runEndingText == ending.endingTextToken)
                    {
                        _runEndingText = "";
                    }
                    Log.LogInfo("[Run] Game over: outcome=" + _runOutcome + " ending=" + _runEndingName);
                });
                WrapHook("game_over_capture", delegate()
                {
                    // With no live run there is nothing to capture, and the last-good fields keep
                    // what the periodic snapshot ticks stored.
                    if (Run.instance == null)
                    {
                        return;
                    }
                    // The summary is built from the game-over report and tagged "snapshot" before
                    // it is copied, so the journal copy carries the tag.
                    Dictionary<string, object> payload = BuildRunSummaryFromReport(report);
                    payload["severity"] = "snapshot";
                    // The deep copy is what the journal and the last-good fallback keep, so later
                    // edits to the broadcast payload cannot change the stored summary.
                    Dictionary<string, object> finalCopy = DeepCopyPayload(payload);
                    AppendToJournal(finalCopy);
                    // Stored as the last-good summary, so later fallback logic at run end sees
                    // this final sheet rather than an interim one.
                    _lastGoodRunSummary = finalCopy;
                    // Records whether this summary carries a "final" key, so a later fallback
                    // capture can tell a final stat sheet from an interim one.
                    _lastGoodRunSummaryIsFinal = finalCopy.ContainsKey("final");
                    object finalTimer;
                    // The timer is kept only if the summary has one. Otherwise _lastGoodTimer
                    // keeps its earlier value.
                    if (finalCopy.TryGetValue("timer", out finalTimer))
                    {
                        _lastGoodTimer = finalTimer;
                    }
                    // The broadcast copy drops severity, so only the journal copy carries the
                    // "snapshot" tag.
                    Dictionary<string, object> reissue = ReissuePayload(finalCopy);
                    // Removing the tag from the reissued copy leaves the stored final copy tagged.
                    reissue.Remove("severity");
                    EnqueueBroadcast(reissue);

                    // The final inventory snapshot follows the same switch as periodic snapshots.
                    // It is skipped when there are no players.
                    if (SnapshotIntervalSeconds() > 0)
                    {
                        // Players are collected once and handed to BuildInventoryPayload with
                        // false as its second argument.
                        List<object> players = BuildAllPlayers();
                        if (players.Count > 0)
                        {
                            Dictionary<string, object> snapshot = DeepCopyPayload(
                                BuildInventoryPayload(players, false));
                            snapshot["severity"] = "snapshot";
                            AppendToJournal(snapshot);
                            // The final snapshot replaces the last-good snapshot, so it is the
                            // build that run-end fallbacks see.
                            _lastGoodSnapshot = snapshot;
                        }
                    }
                });
            };
            // Subscribed after the capture handler so the handoff is queued only once the final
            // summary and snapshot for this game over are stored.
            Run.onClientGameOverGlobal += delegate(Run run, RunReport report)
            {
                WrapHook("game_over_handoff", delegate()
                {
                    // Queued with the reason "game_over", after the outcome and capture handlers
                    // for the same report have run.
                    QueueRunHandoff("game_over");
                });
            };
            // The coroutines start last, after every hook, the server and both threads are in
            // place.
            StartCoroutine(InventoryPollLoop());
            // The poll and heartbeat coroutines run on the plugin component, and with
            // runInBackground set they keep going while the window is unfocused.
            StartCoroutine(HeartbeatLoop());
            // Logged last, so this line appears only when Awake reached its end without an
            // unhandled exception.
            Log.LogInfo(PluginName + " v" + PluginVersion + " loaded.");
        }
    }
}
