/*
 * Routes each built inventory payload to the run journal, a rolling handoff capture and the
 * broadcast queue. It also keeps last-good copies of the inventory snapshot and the run summary so
 * that a run-end, game-over or quit capture can fall back on them. A hook on
 * PlayerStatsComponent.OnDestroy freezes a departing player's stat sheet. Those frozen entries are
 * merged into the run-end summary, which the host then marks final so later captures reissue it
 * unchanged. On quit, the final summary is journaled, the handoff is saved within a clamped time
 * budget, and the worker threads are signalled to stop. DrainJournalQueue streams queued journal
 * records into per-run JSONL files, rotating files when the run id changes and pruning old
 * exports.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using BepInEx;
using Newtonsoft.Json;
using RoR2;
using RoR2.Stats;
using MonoMod.RuntimeDetour;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2ItemSync
{
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// True when a run exists and at least one player master has both a body
        /// and an inventory.
        /// </summary>
        private static bool HasAnyPlayerData()
        {
            // Without a run there is no player state to report, so the masters are never examined.
            if (Run.instance == null)
            {
                return false;
            }
            // Returns at the first master that has both a live body and an inventory. A player
            // whose body is gone does not count, and a null controller is skipped through the
            // null-conditional.
            foreach (PlayerCharacterMasterController pcmc in PlayerCharacterMasterController.instances)
            {
                CharacterMaster master = pcmc?.master;
                if (master != null && master.GetBody() != null && master.inventory != null)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Builds the inventory payload from the player list and routes it to the
        /// outputs: the journal when a snapshot is due, the rolling handoff
        /// capture, and the broadcast queue when requested.
        /// </summary>
        private void BroadcastAllPlayers(List<object> players, bool journalSnapshot, bool broadcast)
        {
            // Times only the payload build, not the journal, handoff or queue work that follows.
            Stopwatch broadcastClock = Stopwatch.StartNew();
            Dictionary<string, object> payload = BuildInventoryPayload(players, forceScan: false);
            broadcastClock.Stop();
            // Main-thread broadcast cost (should stay well under 2ms).
            if (broadcastClock.Elapsed.TotalMilliseconds > 5)
            {
                // The warning fires only above 5 ms. For example, a 3.2 ms build passes silently
                // even though it is over the 2 ms target.
                ThrottledWarn("broadcast_slow", string.Format("[Broadcast] BuildInventoryPayload took {0:F1}ms (target <2ms, warn >5ms)", broadcastClock.Elapsed.TotalMilliseconds), 5000);
            }
            // A payload without a timer leaves the previous _lastGoodTimer in place, so it always
            // holds the last timer actually seen.
            if (payload.TryGetValue("timer", out var timerValue))
            {
                _lastGoodTimer = timerValue;
            }

            // Periodic baseline snapshot for the journal, copied from the payload
            // built above.
            if (journalSnapshot)
            {
                // The time is stamped before either append, so a failed append still counts as
                // this snapshot's time.
                _lastJournalSnapshotTime = Time.unscaledTime;
                try
                {
                    // The severity tag goes on the copy, so the payload later passed to
                    // RememberHandoffState and EnqueueBroadcast stays untagged.
                    var journalEntry = DeepCopyPayload(payload);
                    journalEntry["severity"] = "snapshot";
                    AppendToJournal(journalEntry);
                    // Cached only after the append returns; if the append throws, the previous
                    // snapshot is kept.
                    _lastGoodSnapshot = journalEntry;
                }
                catch (Exception ex)
                {
                    ThrottledWarn("journal_snapshot", "[Journal] snapshot append failed: " + ex.Message, 5000);
                }
                // The run summary is journaled alongside the snapshot so it sits
                // at its position in the sequence, not only in the cache.
                try
                {
                    var sumPayload = BuildRunSummaryPayload();
                    sumPayload["severity"] = "snapshot";
                    // The copy is taken after tagging, so the cached summary also carries severity
                    // "snapshot". OnApplicationQuit strips that tag when it reissues the summary.
                    var journalEntry = DeepCopyPayload(sumPayload);
                    AppendToJournal(journalEntry);
                    // Once a summary is final, a live snapshot never replaces it.
                    if (!_lastGoodRunSummaryIsFinal)
                    {
                        _lastGoodRunSummary = journalEntry;
                    }
                }
                catch (Exception ex)
                {
                    ThrottledWarn("journal_summary", "[Journal] summary snapshot append failed: " + ex.Message, 5000);
                }
            }
            try
            {
                // journalSnapshot doubles as summaryAlreadyCaptured. When a snapshot was just
                // journaled, RememberHandoffState skips re-caching the inventory and summary.
                RememberHandoffState(payload, journalSnapshot);
            }
            catch (Exception ex)
            {
                ThrottledWarn("handoff_capture", "[Archive] Rolling capture failed: " + ex.Message, 5000);
            }
            if (broadcast)
            {
                // The broadcast gets the untagged payload built at the top.
                EnqueueBroadcast(payload);
            }
        }

        /// <summary>
        /// Returns 0 when the setting is missing, zero or negative. Otherwise it clamps to 5–600
        /// seconds, so 2 becomes 5 and 900 becomes 600.
        /// </summary>
        private static int SnapshotIntervalSeconds()
        {
            int seconds = _journalSnapshotIntervalConfig?.Value ?? 0;
            if (seconds <= 0)
            {
                return 0;
            }
            return Mathf.Clamp(seconds, 5, 600);
        }

        /// <summary>
        /// Quit order: flag quitting, journal the final summary, save the handoff within its
        /// budget, stop the archive store, then stop the journal stream thread.
        /// </summary>
        private void OnApplicationQuit()
        {
            _handoffQuitting = true;
            // Journal the final run summary synchronously on the clean-quit path.
            // Once the run is final or the players are gone, the last good
            // summary is reissued instead of building an empty one.
            try
            {
                // An empty run id means no run is active, so nothing is journaled.
                if (!string.IsNullOrEmpty(_currentRunId))
                {
                    Dictionary<string, object> quitSummary;
                    // && binds tighter than ||. The cache is reissued when the summary is final,
                    // or when no player has data and a cached summary exists. With no players and
                    // no cache, a fresh summary is built.
                    if (_lastGoodRunSummaryIsFinal || !HasAnyPlayerData() && _lastGoodRunSummary != null)
                    {
                        quitSummary = ReissuePayload(_lastGoodRunSummary);
                    }
                    else
                    {
                        quitSummary = BuildRunSummaryPayload();
                    }
                    // Drops the "snapshot" severity that a reissued cached summary carries, so the
                    // quit entry is untagged.
                    quitSummary.Remove("severity");
                    AppendToJournal(quitSummary);
                    FinishJournalStream();
                    Log.LogInfo("[Journal] Game quitting mid-run; journaled final run_summary");
                }
            }
            catch (Exception ex)
            {
                Log.LogWarning("[Journal] quit flush failed: " + ex.Message);
            }
            try
            {
                FlushRunHandoffOnQuit();
            }
            catch (Exception ex)
            {
                Log.LogWarning("[Archive] Quit handoff failed: " + ex.Message);
            }
            Archives?.Stop();
            // The flag is cleared before Set, so the thread woken by the signal sees that it
            // should stop.
            _journalStreamRunning = false;
            _journalStreamSignal.Set();
            try
            {
                // Waits at most 1500 ms for the stream thread so quitting cannot hang. Any
                // exception from Join is swallowed.
                _journalStreamThread?.Join(1500);
            }
            catch { }
        }

        /// <summary>
        /// Disposes every detour and signals both worker threads to stop. Unlike OnApplicationQuit,
        /// it does not wait for either thread.
        /// </summary>
        private void OnDestroy()
        {
            _pluginAlive = false;
            _pickupNotificationHook?.Dispose();
            _scrapperBeginHook?.Dispose();
            _scrapperBeginIntHook?.Dispose();
            foreach (Hook hook in _hallowedShrineHooks)
            {
                hook.Dispose();
            }
            _playerStatsDestroyHook?.Dispose();
            // Both running flags are cleared before their signals are set, so each woken thread
            // sees the stop.
            _threadRunning = false;
            _serializeSignal.Set();
            _journalStreamRunning = false;
            _journalStreamSignal.Set();
            Run.onRunDestroyGlobal -= OnRunEnd;
            Archives?.Stop();
            _server?.Stop();
        }

        /// <summary>
        /// The enabled flag is read once here. Archives stays null when the feature is disabled or
        /// the store fails to build, and every handoff path in this class checks Archives for null.
        /// </summary>
        private void InitializeRunHandoff()
        {
            bool enabled = Config.Bind(
                "Run Handoff",
                "enabled",
                true,
                "Save complete run timelines in RunArchives next to the mod DLL and send them to companion apps at game over, run end and graceful game close. Keep the latest 5 captured runs. Independent of Run Journal/export_to_disk. Restart the game to change this setting.").Value;
            // Bound before the enabled check, so the wait setting exists even while the handoff is
            // off.
            _handoffWaitConfig = Config.Bind(
                "Run Handoff",
                "shutdown_wait_ms",
                2000,
                "Maximum extra time on game close to save the final handoff and wait for connected apps to acknowledge it. Clamped 0-5000 ms. Unacknowledged saved captures can be retried after restart.");
            if (!enabled)
            {
                return;
            }
            try
            {
                // Captures live in a RunArchives folder beside the plugin assembly.
                string directory = Path.Combine(
                    Path.GetDirectoryName(typeof(Plugin).Assembly.Location),
                    "RunArchives");
                // The offer callback reads _server at call time, so a server started later still
                // receives offers. While _server is null, the offer is skipped.
                Archives = new RunArchiveStore(
                    directory,
                    record => _server?.OfferArchive(record),
                    message => Log.LogWarning("[Archive] " + message));
            }
            catch (Exception ex)
            {
                Log.LogWarning("[Archive] Handoff disabled: " + ex.Message);
            }
        }

        /// <summary>
        /// Clears the final flag and both per-player stat caches, but keeps _lastGoodRunSummary and
        /// _lastGoodSnapshot.
        /// </summary>
        private void ResetHandoffStats()
        {
            _lastGoodRunSummaryIsFinal = false;
            _frozenPlayerStats.Clear();
            _statIdentities.Clear();
            // The host flag is sampled once per run.
            try
            {
                // Any exception while reading NetworkServer.active is treated as not being host.
                _handoffIsHost = NetworkServer.active;
            }
            catch
            {
                _handoffIsHost = false;
            }
        }

        /// <summary>
        /// PlayerStatsComponent.OnDestroy is non-public, so it is looked up by
        /// reflection before it is hooked.
        /// </summary>
        private void HookPlayerStatsDestroy()
        {
            // Throws instead of returning quietly, so the caller learns the detour could not be
            // installed.
            MethodInfo target = typeof(PlayerStatsComponent).GetMethod("OnDestroy", BindingFlags.Instance | BindingFlags.NonPublic);
            if (target == null)
            {
                throw new MissingMethodException(nameof(PlayerStatsComponent), "OnDestroy");
            }
            // The detour receives the original method as orig plus the instance, matching
            // ObservePlayerStatsDestroy's signature.
            _playerStatsDestroyHook = new Hook(target, new Action<Action<PlayerStatsComponent>, PlayerStatsComponent>(ObservePlayerStatsDestroy));
        }

        /// <summary>
        /// Stats are frozen before orig runs, while the component is still intact. Freezing errors
        /// are swallowed so the original OnDestroy always runs.
        /// </summary>
        private void ObservePlayerStatsDestroy(Action<PlayerStatsComponent> orig, PlayerStatsComponent self)
        {
            try
            {
                FreezePlayerStats(self);
            }
            catch (Exception ex)
            {
                ThrottledWarn("freeze_player_stats", "[Archive] Could not freeze stats: " + ex.Message, 5000);
            }
            orig(self);
        }

        private void FreezePlayerStats(PlayerStatsComponent stats)
        {
            // Only the host freezes stats, and only while the summary is not final and a run id is
            // set.
            if (!_handoffIsHost || _lastGoodRunSummaryIsFinal || string.IsNullOrEmpty(_currentRunId))
            {
                return;
            }
            if (stats == null || stats.currentStats == null)
            {
                return;
            }
            string[] identity;
            // Prefers the identity cached during the rolling capture, because the master or body
            // may already be gone at destroy time. Only when none was cached is it resolved now.
            if (!_statIdentities.TryGetValue(stats, out identity))
            {
                identity = ResolveStatIdentity(stats);
            }
            // Without a player id there is no key to store the entry under, so the sheet is
            // dropped.
            if (string.IsNullOrEmpty(identity[0]))
            {
                return;
            }
            // Keep a built copy of the sheet, never the component's own object.
            _frozenPlayerStats[identity[0]] = BuildRunSummaryPlayerEntry(
                identity[0],
                identity[1],
                true,
                BuildStatSheetBlock(stats.currentStats));
        }

        /// <summary>
        /// Returns a two-element array: index 0 is the player id and index 1 is the display name.
        /// FreezePlayerStats relies on that order.
        /// </summary>
        private static string[] ResolveStatIdentity(PlayerStatsComponent stats)
        {
            CharacterMaster master = stats.characterMaster;
            NetworkUser networkUser = stats.playerCharacterMasterController != null ? stats.playerCharacterMasterController.networkUser : null;
            CharacterBody body = master != null ? master.GetBody() : null;
            return new[] { ResolvePlayerId(master, body, networkUser), ResolveDisplayName(networkUser, body) };
        }

        /// <summary>
        /// Replaces each summary player that has a frozen entry with that entry and
        /// appends frozen players missing from the summary. Returns false when
        /// nothing is frozen.
        /// </summary>
        private static bool MergeFrozenPlayers(Dictionary<string, object> summary, Dictionary<string, Dictionary<string, object>> frozen)
        {
            if (frozen.Count == 0)
            {
                return false;
            }
            // Rebuilding the list (not Remove inside a foreach over it) and landing
            // each frozen player exactly once either path.
            var replaced = new List<object>();
            var landed = new HashSet<string>(StringComparer.Ordinal);
            // If "players" is missing or is not an IList, the frozen players alone make up the new
            // list.
            if (summary.TryGetValue("players", out var existing) && existing is IList players)
            {
                foreach (var item in players)
                {
                    Dictionary<string, object> p = item as Dictionary<string, object>;
                    string id = p != null && p.TryGetValue("network_user_id", out object i) ? i as string : null;
                    // landed.Add lets each id be replaced only once. For example, with summary [A,
                    // B, A] and frozen {A, C}, the result is [A*, B, A, C*], where * marks the
                    // frozen copy.
                    if (id != null && frozen.TryGetValue(id, out Dictionary<string, object> f) && landed.Add(id))
                    {
                        replaced.Add(f);
                    }
                    else
                    {
                        replaced.Add(item);
                    }
                }
            }
            // Frozen players absent from the summary are appended in the dictionary's enumeration
            // order.
            foreach (var pair in frozen)
            {
                if (landed.Add(pair.Key))
                {
                    replaced.Add(pair.Value);
                }
            }
            // The rebuilt list replaces the entry; the original list object is not modified.
            summary["players"] = replaced;
            return true;
        }

        /// <summary>
        /// Starts from a live summary and, when the report yields any players, replaces its player
        /// list with report-derived entries. A null report skips the loop.
        /// </summary>
        private Dictionary<string, object> BuildRunSummaryFromReport(RunReport report)
        {
            var summary = BuildRunSummaryPayload();
            var players = new List<object>();
            for (int i = 0; report != null && i < report.playerInfoCount; i++)
            {
                RunReport.PlayerInfo info = report.GetPlayerInfo(i);
                // Report entries without a stat sheet are skipped entirely.
                if (info == null || info.statSheet == null)
                {
                    continue;
                }
                CharacterBody body = info.master != null ? info.master.GetBody() : null;
                string reportName = ResolveDisplayName(info.networkUser, body);
                var entry = BuildRunSummaryPlayerEntry(
                    ResolvePlayerId(info.master, body, info.networkUser),
                    reportName == "?" && !string.IsNullOrEmpty(info.name) ? info.name : reportName,
                    true,
                    BuildStatSheetBlock(info.statSheet));
                entry["is_dead"] = info.isDead;
                string killer = ResolveReportKiller(info);
                if (killer != null)
                {
                    entry["killed_by"] = killer;
                }
                players.Add(entry);
            }
            // With no usable report players, the live summary is returned without "source" or
            // "final" set.
            if (players.Count == 0)
            {
                return summary;
            }
            summary["players"] = players;
            summary["source"] = "run_report";
            summary["final"] = true;
            return summary;
        }

        /// <summary>Resolves the killer's display name from killerBodyIndex through
        /// BodyCatalog. Best-effort: never throws.</summary>
        private static string ResolveReportKiller(RunReport.PlayerInfo info)
        {
            try
            {
                // Living players and deaths without a recorded killer body both yield null.
                if (!info.isDead || info.killerBodyIndex == BodyIndex.None)
                {
                    return null;
                }
                CharacterBody prefab = BodyCatalog.GetBodyPrefabBodyComponent(info.killerBodyIndex);
                // The killer's localized base name comes from the body prefab's name token.
                return prefab != null ? Language.GetString(prefab.baseNameToken) : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// FreezeFinalSummary is the only place in this class that sets the final flag. The cache
        /// receives a copy, so later edits to the returned dictionary do not reach it.
        /// </summary>
        private Dictionary<string, object> FreezeFinalSummary(Dictionary<string, object> summary)
        {
            summary["final"] = true;
            _lastGoodRunSummary = DeepCopyPayload(summary);
            _lastGoodRunSummaryIsFinal = true;
            return summary;
        }

        /// <summary>
        /// Reissues the frozen final summary when there is one; otherwise builds
        /// or reissues a summary, merges frozen players into it and freezes it on
        /// the host when live state or frozen players backed it.
        /// </summary>
        private Dictionary<string, object> BuildRunEndSummary(bool stateAlive)
        {
            // After the summary is final, every run-end call returns a reissue of the cache.
            if (_lastGoodRunSummaryIsFinal)
            {
                return ReissuePayload(_lastGoodRunSummary);
            }
            // The cache is reissued only when live state is gone and a cache exists. Otherwise a
            // fresh summary is built, even with no live state.
            Dictionary<string, object> summary = !stateAlive && _lastGoodRunSummary != null
                ? ReissuePayload(_lastGoodRunSummary)
                : BuildRunSummaryPayload();
            bool mergedDisconnected = MergeFrozenPlayers(summary, _frozenPlayerStats);
            // Clients never freeze. The host freezes only when live state or merged frozen players
            // back the summary; otherwise it returns an unfrozen summary that later calls may
            // rebuild.
            if (!_handoffIsHost || !(stateAlive || mergedDisconnected))
            {
                return summary;
            }
            return FreezeFinalSummary(summary);
        }

        /// <summary>
        /// Allows at most one rolling capture every 5 unscaled seconds, and only while an archive
        /// store exists.
        /// </summary>
        private bool HandoffCaptureDue =>
            Archives != null && Time.unscaledTime - _lastHandoffCaptureTime >= 5;

        private void RememberHandoffState(Dictionary<string, object> inventory, bool summaryAlreadyCaptured)
        {
            if (!HandoffCaptureDue)
            {
                return;
            }
            // The time is stamped before any work, so a capture that throws is not retried until
            // the next 5 s window.
            _lastHandoffCaptureTime = Time.unscaledTime;
            // Refreshes each live component's identity while its master still exists, so
            // FreezePlayerStats can key a later destroy. Entries are cleared only by
            // ResetHandoffStats.
            foreach (PlayerStatsComponent stats in PlayerStatsComponent.instancesList)
            {
                if (stats != null)
                {
                    _statIdentities[stats] = ResolveStatIdentity(stats);
                }
            }
            // When a journal snapshot was just taken, BroadcastAllPlayers has already cached both
            // values.
            if (!summaryAlreadyCaptured)
            {
                _lastGoodSnapshot = DeepCopyPayload(inventory);
                if (!_lastGoodRunSummaryIsFinal)
                {
                    _lastGoodRunSummary = DeepCopyPayload(BuildRunSummaryPayload());
                }
            }
            // Checkpoints stop once the summary is final or when no run id is set.
            if (_lastGoodRunSummaryIsFinal || string.IsNullOrEmpty(_currentRunId))
            {
                return;
            }
            // Each checkpoint is labelled "interrupted" and uses only cached state, marking each
            // part "last_capture" or "unavailable".
            Archives.Checkpoint(_currentRunId, BuildHandoffCapture(
                "interrupted",
                _lastGoodRunSummary,
                _lastGoodSnapshot,
                _lastGoodRunSummary == null ? "unavailable" : "last_capture",
                _lastGoodSnapshot == null ? "unavailable" : "last_capture"));
        }

        /// <summary>
        /// Begins with cached state and its sources, and upgrades each part to live data when it
        /// can be built. The result is handed to the store under a new revision and kept as
        /// _lastHandoffTicket.
        /// </summary>
        private RunArchiveTicket QueueRunHandoff(string reason)
        {
            if (Archives == null || string.IsNullOrEmpty(_currentRunId))
            {
                return null;
            }
            Dictionary<string, object> inventory = _lastGoodSnapshot;
            Dictionary<string, object> summary = _lastGoodRunSummary;
            string inventorySource = inventory == null ? "unavailable" : "last_capture";
            // A summary that is already final is labelled "live" even though it comes from the
            // cache.
            string summarySource = summary == null ? "unavailable" : _lastGoodRunSummaryIsFinal ? "live" : "last_capture";
            try
            {
                var players = BuildAllPlayers();
                if (players.Count > 0)
                {
                    inventory = DeepCopyPayload(BuildInventoryPayload(players, forceScan: false));
                    _lastGoodSnapshot = inventory;
                    inventorySource = "live";
                }
                // On game_over the summary is rebuilt while the run still exists,
                // even when no player masters are left.
                if (!_lastGoodRunSummaryIsFinal && (players.Count > 0 || reason == "game_over" && Run.instance != null))
                {
                    summary = DeepCopyPayload(BuildRunSummaryPayload());
                    _lastGoodRunSummary = summary;
                    summarySource = "live";
                    if (_handoffIsHost)
                    {
                        // On the host this marks the summary final, so any later capture reissues
                        // it.
                        summary = FreezeFinalSummary(summary);
                    }
                }
            }
            catch (Exception ex)
            {
                // Anything assigned before the exception stays in place, so a capture can mix a
                // live inventory with a cached summary.
                Log.LogWarning("[Archive] Using available fallback state: " + ex.Message);
            }
            var capture = BuildHandoffCapture(reason, summary, inventory, summarySource, inventorySource);
            // The pre-increment gives each capture a higher revision than the one before.
            return _lastHandoffTicket = Archives.Capture(_currentRunId, ++_handoffRevision, capture);
        }

        /// <summary>
        /// Packs the capture. "ending" is null when _runOutcome is null or "unknown"; for example,
        /// a null outcome produces outcome "quit" and ending null.
        /// </summary>
        private Dictionary<string, object> BuildHandoffCapture(
            string reason, Dictionary<string, object> summary, Dictionary<string, object> inventory, string summarySource, string inventorySource)
        {
            return new Dictionary<string, object>
            {
                ["reason"] = reason,
                // "quit" when no ending was resolved.
                ["outcome"] = _runOutcome ?? "quit",
                ["ending"] = _runOutcome != null && _runOutcome != "unknown"
                    ? new Dictionary<string, object>
                    {
                        ["name"] = _runEndingName ?? "",
                        ["is_win"] = _runEndingIsWin,
                        ["text"] = _runEndingText ?? "",
                    }
                    : null,
                ["summary"] = summary,
                ["final_state"] = inventory,
                ["summary_source"] = summarySource,
                ["state_source"] = inventorySource
            };
        }

        private void FlushRunHandoffOnQuit()
        {
            var clock = Stopwatch.StartNew();
            // The budget is clamped to 0–5000 ms and defaults to 2000 when the setting is missing.
            int budget = Math.Max(0, Math.Min(5000, _handoffWaitConfig?.Value ?? 2000));
            // Both waits draw on one clock, so together they never exceed the budget. For example,
            // a save taking 1200 of 2000 ms leaves 800 ms for receipts.
            int Remaining() => Math.Max(0, budget - (int)clock.ElapsedMilliseconds);
            // When no new capture can be queued (no store or no run id), it falls back to the most
            // recent ticket.
            RunArchiveTicket ticket = QueueRunHandoff("game_closed") ?? _lastHandoffTicket;
            if (ticket == null)
            {
                return;
            }
            if (!ticket.Ready.Wait(Remaining()))
            {
                Log.LogWarning("[Archive] Shutdown save window expired; final capture is not confirmed saved.");
                return;
            }
            // A ready ticket without a record gives companions nothing to acknowledge, so it
            // returns quietly.
            if (ticket.Record == null)
            {
                return;
            }
            // With no server, the receipt wait is skipped and the save is logged as complete.
            if (_server != null && !_server.WaitForArchiveReceipts(ticket.Record, Remaining()))
            {
                Log.LogInfo("[Archive] Saved locally; companion receipt pending, retry available after reconnect.");
                return;
            }
            Log.LogInfo("[Archive] Final capture saved; connected companions acknowledged or disconnected.");
        }

        private readonly List<object> _cachedShopItems = new List<object>();
        private readonly List<object> _cachedPrinterItems = new List<object>();
        private readonly List<object> _cachedCommandItems = new List<object>();
        private readonly HashSet<ShopTerminalBehavior> _multiShopTerminalSet = new HashSet<ShopTerminalBehavior>();
        private readonly List<object> _cachedMinions = new List<object>();
        private readonly List<object> _cachedDrones = new List<object>();
        private readonly List<object> _cachedShrines = new List<object>();
        private readonly Dictionary<string, int> _cachedChestsByKind = new Dictionary<string, int>(StringComparer.Ordinal);
        private readonly List<object> _reusableGroundItems = new List<object>();
        private readonly List<object> _reusableItems = new List<object>();
        private int _cachedArtifactStage = -1;
        private List<object> _cachedArtifacts = new List<object>();
        private readonly List<Hook> _hallowedShrineHooks = new List<Hook>();
        private readonly HashSet<SyncBehavior> _catalogRequests = new HashSet<SyncBehavior>();
        // Last handoff capture time; -Infinity so the first capture is due at once.
        private float _lastHandoffCaptureTime = float.NegativeInfinity;
        // Stat entries frozen from a player's sheet at destroy time. Each value is
        // an independent copy, not the component or its sheet.
        private readonly Dictionary<string, Dictionary<string, object>> _frozenPlayerStats = new Dictionary<string, Dictionary<string, object>>(StringComparer.Ordinal);
        /// <summary>
        /// Keyed by component instance. It is refreshed at each rolling capture and read when the
        /// component is destroyed.
        /// </summary>
        private readonly Dictionary<PlayerStatsComponent, string[]> _statIdentities =
            new Dictionary<PlayerStatsComponent, string[]>();

        internal static volatile string LastBroadcast = null;
        /// <summary>
        /// Bounded to 128 pending requests.
        /// </summary>
        private static readonly BoundedQueue<(SyncBehavior Session, string Type, RunJournalRequest Journal)> _requests = new BoundedQueue<(SyncBehavior, string, RunJournalRequest)>(128);
        private static readonly ConcurrentQueue<object> _broadcastQueue = new ConcurrentQueue<object>();
        private static readonly BoundedQueue<(SyncBehavior, object)> _callerSendQueue = new BoundedQueue<(SyncBehavior, object)>(32);
        private static readonly System.Threading.AutoResetEvent _serializeSignal = new System.Threading.AutoResetEvent(false);
        private static volatile bool _pluginAlive = true;
        private static readonly Dictionary<ChestBehavior, PurchaseInteraction> _trackedChests = new Dictionary<ChestBehavior, PurchaseInteraction>();
        private static readonly Dictionary<MultiShopController, List<(ShopTerminalBehavior, PurchaseInteraction)>> _trackedMultiShops = new Dictionary<MultiShopController, List<(ShopTerminalBehavior, PurchaseInteraction)>>();
        private static readonly Dictionary<ShopTerminalBehavior, PurchaseInteraction> _trackedShopTerminals = new Dictionary<ShopTerminalBehavior, PurchaseInteraction>();
        private static readonly HashSet<GenericPickupController> _trackedPickups = new HashSet<GenericPickupController>();
        private static readonly HashSet<PickupPickerController> _trackedPickers = new HashSet<PickupPickerController>();
        private static readonly Dictionary<PurchaseInteraction, TrackedInteractable> _trackedInteractables = new Dictionary<PurchaseInteraction, TrackedInteractable>();
        private static volatile string _currentRunId = "";
        private static int _lastScrapPickup = -1;
        private static int _lastScrapFrame = -1;
        /// <summary>
        /// 256 is only the initial capacity; Queue itself does not cap growth.
        /// </summary>
        private static readonly Queue<Dictionary<string, object>> _runJournal = new Queue<Dictionary<string, object>>(256);
        private static long _journalOldestSequence = -1;
        private static long _journalNewestSequence = -1;
        private static string _journalRunId = "";
        private static readonly object _journalLock = new object();
        /// <summary>
        /// Each record carries its run id. A null Entry is the run-end marker that
        /// DrainJournalQueue uses to close and prune the file.
        /// </summary>
        private static readonly BoundedQueue<(string RunId, Dictionary<string, object> Entry)> _journalStreamQueue = new BoundedQueue<(string, Dictionary<string, object>)>(8192);
        private static readonly System.Threading.AutoResetEvent _journalStreamSignal = new System.Threading.AutoResetEvent(false);
        private static volatile string _cachedGameState = "menu";
        private static string _cachedRoR2Version = "";
        private static readonly HashSet<CharacterMaster> _deadPlayerMasters = new HashSet<CharacterMaster>();
        private static readonly Dictionary<ChestBehavior, PendingChestOpen> _pendingChests = new Dictionary<ChestBehavior, PendingChestOpen>();
        private static readonly List<RecentChestDrop> _recentChestDrops = new List<RecentChestDrop>();
        private static readonly object _chestLock = new object();
        private static readonly Dictionary<string, int> _playerDeathCount = new Dictionary<string, int>(StringComparer.Ordinal);
        private static readonly Dictionary<ItemIndex, string> _itemPackIdCache = new Dictionary<ItemIndex, string>();
        private static readonly Dictionary<EquipmentIndex, string> _equipmentPackIdCache = new Dictionary<EquipmentIndex, string>();
        private static int BroadcastIntervalMs = 500;
        /// <summary>
        /// Computed once at type initialization from the 500 ms default, giving 0.5 s. Changing
        /// BroadcastIntervalMs later does not update this wait unless it is reassigned.
        /// </summary>
        private static WaitForSecondsRealtime _broadcastWait = new WaitForSecondsRealtime(BroadcastIntervalMs / 1000f);
        private static readonly Stopwatch _throttleClock = Stopwatch.StartNew();
        private static readonly Dictionary<string, double> _throttleLastFire = new Dictionary<string, double>();
        /// <summary>
        /// The reflected fields below are resolved once at type load; GetField returns null for a
        /// member it cannot find.
        /// </summary>
        private static readonly BindingFlags _privInst = BindingFlags.Instance | BindingFlags.NonPublic;
        private static readonly FieldInfo _pickupConsumedField = typeof(GenericPickupController).GetField("consumed", _privInst);
        private static readonly FieldInfo _scrapperInteractorField = typeof(ScrapperController).GetField("interactor", _privInst);
        /// <summary>
        /// Tries the non-public field first and falls back to a public one.
        /// </summary>
        private static readonly FieldInfo _scrapperMaxItemsField = typeof(ScrapperController).GetField("maxItemsToScrapAtATime", _privInst) ?? typeof(ScrapperController).GetField("maxItemsToScrapAtATime", BindingFlags.Instance | BindingFlags.Public);
        private static readonly FieldInfo _shrineBossPurchaseCountField = typeof(ShrineBossBehavior).GetField("purchaseCount", _privInst);
        private static readonly FieldInfo _shrineCombatPurchaseCountField = typeof(ShrineCombatBehavior).GetField("purchaseCount", _privInst);
        private static readonly FieldInfo _shrineBloodPurchaseCountField = typeof(ShrineBloodBehavior).GetField("purchaseCount", _privInst);
        private static readonly FieldInfo _shrineRestackPurchaseCountField = typeof(ShrineRestackBehavior).GetField("purchaseCount", _privInst);
        /// <summary>
        /// ShrineHealingBehavior exposes purchaseCount as an auto-property, so its compiler-named
        /// backing field is read instead.
        /// </summary>
        private static readonly FieldInfo _shrineHealingPurchaseCountField = typeof(ShrineHealingBehavior).GetField("<purchaseCount>k__BackingField", _privInst);
        private static readonly FieldInfo _shrineChanceSuccessCountField = typeof(ShrineChanceBehavior).GetField("successfulPurchaseCount", _privInst);
        private static readonly FieldInfo _shrineChancePurchaseCountField = typeof(ShrineChanceBehavior).GetField("purchaseCount", _privInst);
        private static readonly FieldInfo _shrineChanceDollWinField = typeof(ShrineChanceBehavior).GetField("chanceDollWin", _privInst);
        private static readonly FieldInfo _bossGroupMemoriesField = typeof(BossGroup).GetField("bossMemories", _privInst);
        private static readonly FieldInfo _bossGroupMemoryCountField = typeof(BossGroup).GetField("bossMemoryCount", _privInst);
        private static readonly FieldInfo _activeBuffsListField = typeof(CharacterBody).GetField("activeBuffsList", _privInst);
        private static readonly FieldInfo _activeBuffsListCountField = typeof(CharacterBody).GetField("activeBuffsListCount", _privInst);
        private static float _pausePrevRunSeconds = -1f;
        private static float _pausePrevRealtime = -1f;
        private static bool _pauseCached = false;

        /// <summary>
        /// Without forget, the run id and path survive, so the next record reopens the same file in
        /// append mode. With forget, the next record opens a new file.
        /// </summary>
        private static void CloseJournalFile(bool prune, bool forget, ref JournalStreamState state)
        {
            if (state.writer != null)
            {
                try { state.writer.Dispose(); } catch { }
                if (forget)
                {
                    Log.LogInfo(string.Format(
                        "[Journal] Closed run journal ({0} entries)",
                        state.writtenCount));
                }
            }
            state.writer = null;
            if (forget)
            {
                state.openRunId = null;
                state.openPath = null;
                state.writtenCount = 0;
            }
            if (prune && state.openDir != null)
            {
                // Trim old exports AFTER the outgoing run's file is closed, so the
                // pruner can never touch the file still being written.
                int retain = Mathf.Clamp(_journalRetainRunsConfig?.Value ?? 0, 0, 100);
                if (retain > 0)
                {
                    PruneExportedJournals(state.openDir, retain);
                }
            }
        }

        private static void DrainJournalQueue(ref JournalStreamState state)
        {
            // Drain every pending record. Records carry their run id so a stream
            // rotates to a fresh file the instant a new run's first entry
            // arrives; the filename timestamp is taken at rotation.
            while (_journalStreamQueue.TryDequeue(out var item))
            {
                try
                {
                    // A run-end marker closes the file and prunes old exports.
                    if (item.Entry == null)
                    {
                        CloseJournalFile(prune: true, forget: true, ref state); // run-end marker
                        continue;
                    }
                    if (_journalExportConfig == null || !_journalExportConfig.Value)
                    {
                        // While export is off, each record is dropped and any open file is closed.
                        CloseJournalFile(prune: false, forget: true, ref state); // export disabled at runtime
                        continue;
                    }
                    if (!string.Equals(state.openRunId, item.RunId, StringComparison.Ordinal))
                    {
                        // A run id that differs from the open one, including the first record
                        // after a forget, starts a new file.
                        CloseJournalFile(prune: true, forget: true, ref state); // new run: fresh file, prune old
                        state.openDir = ResolveJournalDir();
                        string safeRunId = string.IsNullOrEmpty(item.RunId) ? "unknown" : item.RunId;
                        // Names use the first 8 characters of the id and local time. For example,
                        // "abcdef123456" becomes "abcdef12", and an empty id becomes "unknown".
                        string shortId = safeRunId.Length > 8 ? safeRunId.Substring(0, 8) : safeRunId;
                        state.openPath = Path.Combine(
                            state.openDir,
                            string.Format("run_{0:yyyyMMdd_HHmmss}_{1}.jsonl", DateTime.Now, shortId));
                        // The raw run id is stored, not safeRunId, so later comparisons match the
                        // records exactly.
                        state.openRunId = item.RunId;
                        Log.LogInfo("[Journal] Streaming run journal to " + state.openPath);
                    }
                    // The writer is opened lazily and in append mode, so a file reopened after a
                    // write failure continues where it left off.
                    if (state.writer == null)
                    {
                        Directory.CreateDirectory(state.openDir);
                        state.writer = new StreamWriter(state.openPath, append: true) { AutoFlush = true };
                    }
                    state.writer.WriteLine(JsonConvert.SerializeObject(item.Entry));
                    state.writtenCount++;
                }
                catch (Exception ex)
                {
                    Log.LogWarning("[Journal] Disk stream write failed: " + ex.Message);
                    // A failed write loses that record and closes the writer but keeps the run and
                    // path, so the next record resumes the same file.
                    CloseJournalFile(false, false, ref state);
                }
            }

            // After the bounded buffer overflowed, close the current file and
            // forget its run so the next record opens a fresh one.
            if (System.Threading.Volatile.Read(ref _journalStreamOverflow) != 0)
            {
                CloseJournalFile(prune: true, forget: true, ref state);
            }
        }

        /// <summary>
        /// Holds a list of outgoing messages as a single object.
        /// </summary>
        private sealed class PayloadBatch
        {
            public readonly List<object> Messages;

            public PayloadBatch(List<object> messages)
            {
                Messages = messages;
            }
        }

        /// <summary>
        /// Per-purchase-interaction record holding its kind and, for shrines, the shrine kind and
        /// behaviour.
        /// </summary>
        private sealed class TrackedInteractable
        {
            public string Kind;
            public string ShrineKind;
            public MonoBehaviour Shrine;
        }
    }
}
