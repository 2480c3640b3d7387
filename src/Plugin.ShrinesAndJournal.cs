/*
 * Part of the plugin class that turns game activity into JSON-ready dictionaries and keeps a
 * bounded per-run journal of them. Shrine detours are installed through MonoMod hooks. Each detour
 * snapshots the shrine's cost, and where possible a purchase count or flag, before calling the
 * original method. It emits a shrine_used event only when that state shows a real use. Event and
 * error payloads start from NewEnvelope, which stamps a shared interlocked sequence that
 * ReissuePayload also advances. AppendToJournal trims and stores entries under _journalLock, then
 * hands them to a queue drained by JournalStreamLoop on a worker thread. ClearJournal resets that
 * state for a new run. Live game state is read only on the main thread; other threads reuse the
 * last cached value.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using MonoMod.RuntimeDetour;
using Newtonsoft.Json;
using RoR2;
using RoR2.ContentManagement;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using UnityEngine;
using Object = UnityEngine.Object;
using UnityEngine.Networking;

namespace RoR2ItemSync
{
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Returns "in_run", "pregame" or "menu", and Run.instance wins over PreGameController when
        /// both exist. Only main-thread calls refresh _cachedGameState, so a worker-thread caller
        /// sees whatever the main thread last computed.
        /// </summary>
        private static string ComputeGameState()
        {
            // Off the main thread the live RoR2 statics are not read; the last
            // main-thread result is returned instead.
            if (Thread.CurrentThread.ManagedThreadId != _mainThreadId)
                return _cachedGameState;

            // The result when neither game singleton exists.
            string gameState = "menu";
            if (Run.instance != null)
                gameState = "in_run";
            else if (PreGameController.instance != null)
                gameState = "pregame";

            _cachedGameState = gameState;
            return gameState;
        }

        /// <summary>
        /// Rate-limited Log.LogWarning. Same key won't fire more than
        /// once per `windowMs`. Used to keep listener/timer/per-tick warnings from saturating
        /// BepInEx's log file.
        /// </summary>
        internal static void ThrottledWarn(string key, string message, int windowMs = 5000)
        {
            try
            {
                // The current time comes from the elapsed value of the shared _throttleClock, so
                // all keys are measured on one timeline.
                double now = _throttleClock.Elapsed.TotalMilliseconds;
                lock (_throttleLastFire)
                {
                    // Suppressed calls do not move the stored time. Example with windowMs 5000: a
                    // warning fires at 1000 ms; a call at 4000 ms is dropped (3000 < 5000); a call
                    // at 6000 ms fires (5000 is not < 5000) and stores 6000.
                    if (_throttleLastFire.TryGetValue(key, out double last) && (now - last) < windowMs)
                        return;
                    _throttleLastFire[key] = now;
                }
                // Logging happens after the lock is released, so the lock covers only the
                // dictionary check-and-set.
                Log.LogWarning(message);
            }
            catch { /* never let throttling itself crash the thread we're trying to protect */ }
        }

        /// <summary>
        /// Runs hook-side bookkeeping only while _pluginAlive is set. Any exception becomes a
        /// warning throttled per hook name, so one failing hook cannot silence another hook's
        /// warnings or escape into the game's call.
        /// </summary>
        internal static void WrapHook(string hookName, Action action)
        {
            if (!_pluginAlive)
                return;

            try
            {
                action();
            }
            catch (Exception ex)
            {
                ThrottledWarn("hook:" + hookName, $"[Hook:{hookName}] {ex.GetType().Name}: {ex.Message}");
            }
        }

        /// <summary>
        /// Builds maps from item and equipment index to the identifier of the content pack that
        /// defines it. The maps are cleared first, so a second call rebuilds them. When two packs
        /// list the same index, the first pack enumerated keeps it. A pack with a null identifier
        /// is recorded as "?".
        /// </summary>
        private static void PrewarmPackCaches()
        {
            try
            {
                _itemPackIdCache.Clear();
                _equipmentPackIdCache.Clear();
                foreach (var pack in ContentManager.allLoadedContentPacks)
                {
                    string id = pack.identifier ?? "?";
                    foreach (var item in pack.itemDefs)
                    {
                        if (item == null) continue;
                        if (!_itemPackIdCache.ContainsKey(item.itemIndex))
                            _itemPackIdCache[item.itemIndex] = id;
                    }
                    foreach (var eqp in pack.equipmentDefs)
                    {
                        if (eqp == null) continue;
                        if (!_equipmentPackIdCache.ContainsKey(eqp.equipmentIndex))
                            _equipmentPackIdCache[eqp.equipmentIndex] = id;
                    }
                }
                Log.LogInfo($"[PackCache] Pre-warmed: {_itemPackIdCache.Count} items, {_equipmentPackIdCache.Count} equipment.");
            }
            catch (Exception ex)
            {
                // A failure part-way leaves whatever entries were added before the exception.
                Log.LogWarning($"[PackCache] Pre-warm failed: {ex.Message}");
            }
        }

        // ---- Envelope helpers (schema 2 handshake) ---------------------------

        /// <summary>
        /// Build the schema-2 event/state envelope. Callers own every domain
        /// field; this helper owns <c>type</c>,
        /// <c>schema_version</c>, <c>timestamp</c>, <c>sequence</c>, <c>state</c>,
        /// and <c>run_id</c>.
        /// </summary>
        internal static Dictionary<string, object> NewEnvelope(string type)
        {
            // Uses an ordinal key comparer. Each call takes the next value of _broadcastSequence
            // atomically, so envelopes built on different threads never share a sequence number.
            // The timestamp is UTC in round-trip ("o") format, and state follows
            // ComputeGameState's main-thread rule.
            return new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["type"] = type,
                ["schema_version"] = LiveSchemaVersion,
                ["timestamp"] = DateTime.UtcNow.ToString("o"),
                ["sequence"] = Interlocked.Increment(ref _broadcastSequence),
                ["state"] = ComputeGameState(),
                ["run_id"] = _currentRunId,
            };
        }

        /// <summary>Populate the schema-2 error reply payload.</summary>
        internal static Dictionary<string, object> BuildErrorPayload(string code, string detail, string requestType, string requestId, int? retryAfterMs = null)
        {
            var payload = NewEnvelope("error");
            payload["error"] = code;
            payload["detail"] = detail;
            // Null request type or id become "", so both keys are always present in an error
            // reply; retry_after_ms appears only when a value is given.
            payload["request_type"] = requestType ?? "";
            payload["request_id"] = requestId ?? "";
            if (retryAfterMs.HasValue) payload["retry_after_ms"] = retryAfterMs.Value;
            return payload;
        }

        internal static string BuildErrorJson(string code, string detail, string requestType, string requestId, int? retryAfterMs = null)
            => JsonConvert.SerializeObject(BuildErrorPayload(code, detail, requestType, requestId, retryAfterMs));

        /// <summary>
        /// Returns 0 when the shrine is null, when the reflected field was not found, or when
        /// reading fails. The unboxing cast succeeds only if the field's value is a boxed int.
        /// </summary>
        private static int ReadShrineBossPurchaseCount(ShrineBossBehavior shrine)
        {
            if (shrine == null || _shrineBossPurchaseCountField == null)
                return 0;

            try
            {
                return (int)_shrineBossPurchaseCountField.GetValue(shrine);
            }
            catch { return 0; }
        }
        private static int ReadIntField(FieldInfo field, object instance)
        {
            if (field == null || instance == null) return 0;
            // Convert.ToInt32 accepts any convertible numeric field type; a null field or
            // instance, or any read or convert failure, yields 0.
            try { return Convert.ToInt32(field.GetValue(instance)); }
            catch { return 0; }
        }
        private static bool ReadBoolField(FieldInfo field, object instance)
        {
            if (field == null || instance == null) return false;
            // A null field or instance, or a value that is not a boxed bool, yields false.
            try { return (bool)field.GetValue(instance); }
            catch { return false; }
        }
        private static string DetectChestKind(string gameObjectName)
        {
            // RoR2 chest GameObjects are named with capitalised type + optional clone suffix.
            // Detect by prefix; more-specific names are checked first.
            if (string.IsNullOrEmpty(gameObjectName)) return "small";
            // Matching uses ordinal prefixes on the name after StripCloneSuffix, and any unmatched
            // name falls back to "small".
            string stripped = StripCloneSuffix(gameObjectName);
            // Must stay before the Chest1 test: "Chest1Stealthed..." also starts with "Chest1" and
            // would otherwise be classed as small.
            if (stripped.StartsWith("Chest1Stealthed", StringComparison.Ordinal)) return "cloaked";
            if (stripped.StartsWith("Chest1", StringComparison.Ordinal)) return "small";
            if (stripped.StartsWith("Chest2", StringComparison.Ordinal)) return "large";
            if (stripped.StartsWith("EquipmentBarrel", StringComparison.Ordinal)) return "equipment";
            if (stripped.StartsWith("LunarChest", StringComparison.Ordinal)) return "lunar";
            if (stripped.StartsWith("GoldChest", StringComparison.Ordinal)) return "legendary";
            if (stripped.StartsWith("ScavBackpack", StringComparison.Ordinal)) return "scavenger";
            // CategoryChest shares the "large" kind with Chest2, so both map to Tier2 in
            // DetectChestTier.
            if (stripped.StartsWith("CategoryChest", StringComparison.Ordinal)) return "large";
            if (stripped.StartsWith("AdaptiveChest", StringComparison.Ordinal)) return "adaptive";
            if (stripped.StartsWith("VoidChest", StringComparison.Ordinal)) return "void";
            if (stripped.StartsWith("HollowChest", StringComparison.Ordinal)) return "reliquary";
            return "small";
        }
        /// <summary>
        /// Maps a kind string from DetectChestKind to a tier name. Kinds not listed, including
        /// unexpected strings, fall to Tier1.
        /// </summary>
        private static string DetectChestTier(string kind)
        {
            switch (kind)
            {
                case "small":
                case "cloaked":    return "Tier1";
                case "large":
                case "scavenger":
                case "adaptive":   return "Tier2";
                case "legendary":  return "Tier3";
                case "lunar":      return "Lunar";
                case "equipment":  return "Equipment";
                case "void":       return "VoidTier1";
                case "reliquary":  return "Hex";
                default:           return "Tier1";
            }
        }

        /// <summary>
        /// NoInlining keeps this a separately compiled method, so a failure to resolve the shrine
        /// types surfaces when this method is called rather than inside its caller.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void HookHallowedConceptsShrines()
        {
            // The private fields are looked up with the _privInst binding flags. If either lookup
            // finds nothing, the read helpers return 0 or false. Descent's before/after counts
            // then always match, and Endowment's flag never turns true, so those detours stay
            // installed but emit nothing.
            _shrineCatastrophePurchaseCountField =
                typeof(ShrineCatastropheBehavior).GetField("purchaseCount",
                    _privInst);
            _shrineDreadPurchasedField =
                typeof(ShrineDreadBehavior).GetField("_purchased",
                    _privInst);

            // Each HookShrine call throws MissingMethodException if its target is absent, which
            // stops the hooks that follow it in this method.
            HookShrine<ShrineCompulsionBehaviour>(
                nameof(ShrineCompulsionBehaviour.AddShrineStack), ObserveCompulsionShrine);
            HookShrine<ShrineCatastropheBehavior>(
                nameof(ShrineCatastropheBehavior.ActivateMajorCatastrophe), ObserveDescentShrine);
            HookShrine<ShrineDeathBehavior>(
                nameof(ShrineDeathBehavior.ActivateShrine), ObserveMaliceShrine);
            HookShrine<ShrineDreadBehavior>(
                nameof(ShrineDreadBehavior.AddShrineStack), ObserveEndowmentShrine);
        }

        private void HookShrine<T>(string methodName,
            Action<Action<T, Interactor>, T, Interactor> detour)
        {
            // GetMethod with a type array finds only a public method whose single parameter is an
            // Interactor.
            MethodInfo target = typeof(T).GetMethod(methodName,
                new[] { typeof(Interactor) });
            if (target == null)
                throw new MissingMethodException(typeof(T).Name, methodName);
            // The Hook object is stored in _hallowedShrineHooks, so the detour keeps a reference
            // from plugin state.
            _hallowedShrineHooks.Add(new Hook(target, detour));
        }

        private static void ObserveCompulsionShrine(
            Action<ShrineCompulsionBehaviour, Interactor> orig,
            ShrineCompulsionBehaviour self, Interactor interactor)
        {
            // The count and cost are taken before orig runs. Only an increase seen afterwards
            // counts as a use, so an activation the original rejects emits nothing.
            int before = self.purchaseCount;
            int cost = ReadShrineCost(self);
            // orig runs outside WrapHook, so exceptions from the game's own method still
            // propagate; only the event-emission step is guarded.
            orig(self, interactor);
            WrapHook("shrine_used:compulsion", () =>
            {
                if (self.purchaseCount == before) return;
                EmitShrineUsed(cost, interactor, "compulsion", "success");
            });
        }

        private static void ObserveDescentShrine(
            Action<ShrineCatastropheBehavior, Interactor> orig,
            ShrineCatastropheBehavior self, Interactor interactor)
        {
            // The same before/after comparison as compulsion, but through the reflected private
            // purchase-count field.
            int before = ReadIntField(_shrineCatastrophePurchaseCountField, self);
            int cost = ReadShrineCost(self);
            orig(self, interactor);
            WrapHook("shrine_used:descent", () =>
            {
                if (ReadIntField(_shrineCatastrophePurchaseCountField, self) == before)
                    return;
                EmitShrineUsed(cost, interactor, "descent", "success");
            });
        }

        private static void ObserveMaliceShrine(
            Action<ShrineDeathBehavior, Interactor> orig,
            ShrineDeathBehavior self, Interactor interactor)
        {
            int cost = ReadShrineCost(self);
            orig(self, interactor);
            // Malice has no before/after check. Every call that reaches here emits an event, but
            // only while NetworkServer.active, so clients emit nothing.
            if (!NetworkServer.active) return;
            WrapHook("shrine_used:malice", () =>
            {
                EmitShrineUsed(cost, interactor, "malice", "success");
            });
        }

        private static void ObserveEndowmentShrine(
            Action<ShrineDreadBehavior, Interactor> orig,
            ShrineDreadBehavior self, Interactor interactor)
        {
            // Endowment is treated as one-shot. It emits only when the purchased flag was false
            // before orig and true after it.
            bool alreadyUsed = ReadBoolField(_shrineDreadPurchasedField, self);
            int cost = ReadShrineCost(self);
            orig(self, interactor);
            WrapHook("shrine_used:endowment", () =>
            {
                if (alreadyUsed || !ReadBoolField(_shrineDreadPurchasedField, self))
                    return;
                EmitShrineUsed(cost, interactor, "endowment", "success");
            });
        }

        // Read before the original runs, since a use can raise the price of the next one, so
        // shrine_used reports the cost that was paid. If cost cannot be read, it stays 0 rather
        // than aborting the event.
        private static int ReadShrineCost(MonoBehaviour shrine)
        {
            // A shrine without a PurchaseInteraction component yields 0 through the
            // null-conditional and the ?? fallback.
            try { return shrine != null ? shrine.GetComponent<PurchaseInteraction>()?.cost ?? 0 : 0; }
            catch { return 0; }
        }

        /// <summary>
        /// Walks interactor to CharacterBody, to its master, to the player controller's network
        /// user. A missing link leaves the later values null; BuildPlayerBlock then reports the
        /// player as a bot or as unresolved. The optional extras are added only when they are
        /// meaningful: a valid rolled pickup, gold_gained above zero, and a non-null source id.
        /// </summary>
        private static void EmitShrineUsed(int cost,
            Interactor interactor, string kind, string outcome,
            string sourceId = null, PickupIndex? rolledPickup = null,
            uint? goldGained = null)
        {
            CharacterBody body = interactor != null
                ? interactor.GetComponent<CharacterBody>() : null;
            CharacterMaster master = body?.master;
            NetworkUser netUser = master?.playerCharacterMasterController?.networkUser;
            object pickup = null;
            // Only a valid PickupIndex is converted. A catalog or BuildPickupRef failure leaves
            // pickup null, and the "pickup" key is then left out instead of aborting the event.
            if (rolledPickup.HasValue && rolledPickup.Value.isValid)
            {
                try
                {
                    var def = PickupCatalog.GetPickupDef(rolledPickup.Value);
                    if (def != null) pickup = BuildPickupRef(def, 1, false);
                }
                catch { }
            }
            // The payload is filled inside the callback handed to EmitRunEvent, together with the
            // player, timer, stage, shrine and post-use balance blocks.
            EmitRunEvent("shrine_used", "minor", p =>
            {
                p["player"] = BuildPlayerBlock(body, master, netUser);
                p["timer"] = BuildTimerBlock();
                p["stage"] = BuildStageBlock();
                var shrine = new Dictionary<string, object>(StringComparer.Ordinal)
                {
                    ["kind"] = kind, ["cost"] = cost, ["outcome"] = outcome
                };
                if (goldGained.HasValue && goldGained.Value > 0u)
                    shrine["gold_gained"] = goldGained.Value;
                p["shrine"] = shrine;
                p["balances_after"] = BuildBalancesBlock(master);
                if (sourceId != null) p["source_id"] = sourceId;
                if (pickup != null) p["pickup"] = pickup;
            }, true);
        }

        /// <summary>
        /// Reads a BossGroup's private memory array by reflection and returns the live bodies it
        /// refers to. It returns an empty list when the group or the array field is missing.
        /// </summary>
        private static List<CharacterBody> GetBossGroupBodies(BossGroup group)
        {
            var bodies = new List<CharacterBody>();
            if (group == null || _bossGroupMemoriesField == null) return bodies;
            try
            {
                if (!(_bossGroupMemoriesField.GetValue(group) is Array memories)) return bodies;
                int count = memories.Length;
                // The array can be longer than the part in use, so count is capped by the
                // memory-count field when that field exists. Example: an array of length 8 with a
                // count of 3 scans only entries 0 to 2.
                if (_bossGroupMemoryCountField != null)
                {
                    try { count = Math.Min(count, Convert.ToInt32(_bossGroupMemoryCountField.GetValue(group))); }
                    catch { }
                }
                FieldInfo cachedBodyField = null;
                FieldInfo cachedMasterField = null;
                if (count > 0)
                {
                    var first = memories.GetValue(0);
                    if (first != null)
                    {
                        // The cachedBody and cachedMaster fields are resolved once, from the first
                        // entry's runtime type, and reused for every entry. If entry 0 is null,
                        // both stay null and no bodies are found.
                        cachedBodyField = first.GetType().GetField("cachedBody");
                        cachedMasterField = first.GetType().GetField("cachedMaster");
                    }
                }
                for (int i = 0; i < count; i++)
                {
                    var entry = memories.GetValue(i);
                    if (entry == null) continue;
                    CharacterBody body = null;
                    try { body = cachedBodyField?.GetValue(entry) as CharacterBody; }
                    catch { }
                    // When no cached body is stored, the body is recovered through the cached
                    // master's GetBody.
                    if (body == null)
                    {
                        try
                        {
                            var master = cachedMasterField?.GetValue(entry) as CharacterMaster;
                            if (master != null) body = master.GetBody();
                        }
                        catch { }
                    }
                    if (body != null) bodies.Add(body);
                }
            }
            catch { }
            return bodies;
        }

        /// <summary>
        /// Collapses the boss bodies into one record per name after StripCloneSuffix. is_elite is
        /// true if any body sharing that name is elite. Example: two bodies with the same name, one
        /// of them elite, give count 2 and is_elite true.
        /// </summary>
        private static List<Dictionary<string, object>> BuildBossesArray(BossGroup group)
        {
            var bosses = new List<Dictionary<string, object>>();
            try
            {
                var countByBody = new Dictionary<string, (int count, bool isElite)>(StringComparer.Ordinal);
                foreach (CharacterBody body in GetBossGroupBodies(group))
                {
                    string name;
                    // A body whose name cannot be read is skipped and is not counted.
                    try { name = StripCloneSuffix(body.name); }
                    catch { continue; }
                    bool elite = false;
                    try { elite = body.isElite; } catch { }
                    if (countByBody.TryGetValue(name, out var existing))
                        countByBody[name] = (existing.count + 1, existing.isElite || elite);
                    else
                        countByBody[name] = (1, elite);
                }
                foreach (var entry in countByBody)
                {
                    bosses.Add(new Dictionary<string, object>(StringComparer.Ordinal)
                    {
                        ["body_name"] = entry.Key,
                        ["count"] = entry.Value.count,
                        ["is_elite"] = entry.Value.isElite,
                    });
                }
            }
            catch { }
            return bosses;
        }

        private static Dictionary<string, object> BuildStageBlock()
        {
            var scene = SceneCatalog.GetSceneDefForCurrentScene();
            // Stage numbers count from 1 within a run: with 2 stages cleared this reports 3.
            // Outside a run it reports 0.
            int stageNumber = Run.instance != null ? Run.instance.stageClearCount + 1 : 0;
            // Stays "Invalid" when there is no scene def for the current scene or the enum lookup
            // throws.
            string sceneType = "Invalid";
            bool isInterstitial = false;
            if (scene != null)
            {
                try
                {
                    sceneType = EnumName<SceneType>.Of(scene.sceneType);
                    // Both Intermission (the Bazaar) and UntimedStage scenes count as interstitial.
                    isInterstitial = scene.sceneType == SceneType.Intermission ||
                        scene.sceneType == SceneType.UntimedStage;
                }
                catch { }
            }
            return new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["number"] = stageNumber,
                ["name"] = scene != null ? Language.GetString(scene.nameToken) : "",
                ["name_token"] = scene != null ? scene.nameToken : "",
                ["scene_name"] = scene != null ? scene.cachedName : "",
                ["scene_type"] = sceneType,
                ["is_interstitial"] = isInterstitial,
                ["loop"] = Run.instance != null ? Run.instance.loopClearCount : 0,
            };
        }

        /// <summary>
        /// Best-effort stable identity for a player. Resolution order:
        ///   1) NetworkUser.id.value     — authoritative for human players
        ///   2) master netId (shimmed)   — synthetic for bots
        ///   3) body netId (shimmed)     — synthetic last resort
        ///   4) ""                       — absolute defence
        /// </summary>
        private static string ResolvePlayerId(CharacterMaster master, CharacterBody body, NetworkUser netUser)
        {
            // Once a network user is present, its id is used, and a failure while reading it
            // returns "" without falling back to the master or body.
            if (netUser != null)
            {
                try
                {
                    return netUser.id.value.ToString();
                }
                catch { return ""; }
            }
            if (master != null)
            {
                try
                {
                    // Synthetic id with type prefix.
                    var ni = master.GetComponent<NetworkIdentity>();
                    // A netId of 0 is treated as unassigned. The code then falls back to Unity's
                    // instance id, and the "bot:m", "bot:b" and "bot:i" prefixes show which source
                    // produced the id.
                    if (ni != null && ni.netId.Value != 0) return "bot:m" + ni.netId.Value.ToString();
                    return "bot:i" + master.GetInstanceID().ToString();
                }
                catch { try { return "bot:i" + master.GetInstanceID().ToString(); } catch { return ""; } }
            }
            if (body != null)
            {
                try
                {
                    var ni = body.GetComponent<NetworkIdentity>();
                    if (ni != null && ni.netId.Value != 0) return "bot:b" + ni.netId.Value.ToString();
                    return "bot:i" + body.GetInstanceID().ToString();
                }
                catch { try { return "bot:i" + body.GetInstanceID().ToString(); } catch { return ""; } }
            }
            return "";
        }

        /// <summary>
        /// Prefers the network player's resolved name, then the body's display name, then "?". A
        /// throwing network-name lookup still falls through to the body.
        /// </summary>
        private static string ResolveDisplayName(NetworkUser netUser, CharacterBody body)
        {
            try
            {
                if (netUser != null)
                {
                    return netUser.GetNetworkPlayerName().GetResolvedName();
                }
            }
            catch { }
            try
            {
                if (body != null) return body.GetDisplayName();
            }
            catch { }
            return "?";
        }

        // Resolve a bot CharacterMaster to the id of its owning human player,
        // or null when the master has no owner master or any link is missing.
        private static string ResolveOwnerId(CharacterMaster master)
        {
            // Only an owner master with a player controller yields an id. An empty id from
            // ResolvePlayerId becomes null, so BuildPlayerBlock leaves out the owner key instead
            // of writing "".
            try
            {
                var ownership = master != null ? master.minionOwnership : null;
                var ownerMaster = ownership != null ? ownership.ownerMaster : null;
                if (ownerMaster == null) return null;
                var pcmc = ownerMaster.playerCharacterMasterController;
                if (pcmc == null) return null;
                var netUser = pcmc.networkUser;
                var resolved = ResolvePlayerId(ownerMaster, ownerMaster.GetBody(), netUser);
                return string.IsNullOrEmpty(resolved) ? null : resolved;
            }
            catch
            {
                return null;
            }
        }

        // Resolve the per-player gold + void coin balances from a CharacterMaster.
        // Returns null when master is null.
        private static object BuildBalancesBlock(CharacterMaster master)
        {
            // Balances are written as longs, and any exception while reading them also yields
            // null.
            if (master == null) return null;
            try
            {
                return new Dictionary<string, object>(StringComparer.Ordinal)
                {
                    ["gold"] = (long)master.money,
                    ["void_coins"] = (long)master.voidCoins,
                };
            }
            catch { return null; }
        }

        /// <summary>
        /// Build the shared <c>payload["player"]</c> block.
        /// </summary>
        private static Dictionary<string, object> BuildPlayerBlock(
            CharacterBody body, CharacterMaster master, NetworkUser netUser)
        {
            // resolved is true when at least one of the three objects is known. isBot means no
            // network user, so a human whose network-user link was missing is reported as a bot.
            bool resolved = netUser != null || master != null || body != null;
            bool isBot = resolved && netUser == null;
            string playerId = ResolvePlayerId(master, body, netUser);
            bool isLocal = false;
            // Unlike ResolveDisplayName, a failing network-name lookup here stays "?" and does not
            // fall back to the body's name.
            string displayName = "?";
            if (netUser != null)
            {
                try { displayName = netUser.GetNetworkPlayerName().GetResolvedName(); }
                catch { }
                try { isLocal = netUser.localUser != null; }
                catch { }
            }
            else if (body != null)
            {
                try { displayName = body.GetDisplayName(); }
                catch { }
            }
            object survivor = null;
            if (body != null)
            {
                // survivor is an anonymous object serialized by its property names; it stays null
                // without a body or if reading the names throws.
                try { survivor = new { name = body.GetDisplayName(), body_name = StripCloneSuffix(body.name) }; }
                catch { }
            }
            var player = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["display_name"] = displayName,
                ["network_user_id"] = playerId,
                ["is_local"] = isLocal,
                ["is_bot"] = isBot,
                ["resolved"] = resolved,
                ["survivor"] = survivor,
            };
            // An owner id is looked up only for bots, through the master's minion ownership.
            if (isBot)
            {
                var ownerId = ResolveOwnerId(master);
                if (ownerId != null) player["owner_network_user_id"] = ownerId;
            }
            return player;
        }

        /// <summary>
        /// Append a journal entry and enqueue it for the bounded disk-export worker.
        /// Journal disk failure remains independent of the live server, but overflow
        /// is counted as an incomplete export rather than disappearing silently.
        /// </summary>
        private static void AppendToJournal(Dictionary<string, object> entry)
        {
            // Entries without a readable "sequence" are still journaled, with seq treated as 0.
            if (entry == null) return;

            long seq = 0;
            try { seq = Convert.ToInt64(entry["sequence"]); }
            catch { }

            string runIdCopy;
            lock (_journalLock)
            {
                // Oldest entries are evicted until there is room, and each eviction is counted and
                // marks the history as truncated. Example: with the queue at MaxJournalEntries,
                // one entry is dropped and the new one added, so the size stays at the limit.
                while (_runJournal.Count >= MaxJournalEntries)
                {
                    _runJournal.Dequeue();
                    _journalDroppedCount++;
                    _journalHistoryTruncated = true;
                }

                _runJournal.Enqueue(entry);

                if (_runJournal.Count > 0)
                {
                    // The oldest sequence is reread from the queue head after every append, so it
                    // follows evictions.
                    try { _journalOldestSequence = Convert.ToInt64(_runJournal.Peek()["sequence"]); }
                    catch { }
                }

                // The newest sequence only moves upward; an entry carrying a lower sequence leaves
                // it unchanged.
                if (seq > _journalNewestSequence)
                    _journalNewestSequence = seq;

                // The run id is copied under the lock, so the export queue and Archives get one
                // consistent id even if ClearJournal runs at the same time.
                runIdCopy = _journalRunId ?? "";
            }

            // Disk export and archiving happen after the lock is released, so their work never
            // holds _journalLock.
            QueueJournalStream(runIdCopy, entry);
            Archives?.Append(runIdCopy, entry);
        }

        private static void QueueJournalStream(string runId, Dictionary<string, object> entry)
        {
            // Once overflow has been flagged, every later item is dropped before enqueueing. That
            // includes the (null, null) item queued by FinishJournalStream.
            if (Volatile.Read(ref _journalStreamOverflow) != 0)
                return;
            if (!_journalStreamQueue.TryEnqueue((runId, entry)))
            {
                // Interlocked.Exchange lets only the first failed enqueue log the warning, even
                // when several threads overflow at the same time.
                if (Interlocked.Exchange(ref _journalStreamOverflow, 1) == 0)
                    Log.LogWarning("[Journal] Export backlog full; optional disk export is incomplete and disabled until restart. Run handoff remains independent.");
            }
            // The worker is signalled after every enqueue attempt that reaches this point, so it
            // wakes without waiting out its 1000 ms timeout.
            _journalStreamSignal.Set();
        }

        internal static void ClearJournal()
        {
            // The -1 sequences mark an empty journal. The journal takes whatever _currentRunId
            // holds at the moment of the call as its run id, with null stored as "".
            lock (_journalLock)
            {
                _runJournal.Clear();
                _journalDroppedCount = 0;
                _journalHistoryTruncated = false;
                _journalOldestSequence = -1;
                _journalNewestSequence = -1;
                _journalRunId = _currentRunId ?? "";
            }
            // Archives is started for the new run id outside _journalLock. Chest tracking is then
            // reset under its own _chestLock.
            Archives?.Begin(_journalRunId);
            lock (_chestLock)
            {
                _pendingChests.Clear();
                _recentChestDrops.Clear();
            }
        }

        /// <summary>
        /// The worker's JournalStreamState is carried by ref across drains. Each wait times out
        /// after 1000 ms, so the queue is drained at least about once a second even without
        /// signals.
        /// </summary>
        private static void JournalStreamLoop()
        {
            var state = new JournalStreamState();

            while (_journalStreamRunning)
            {
                try { _journalStreamSignal.WaitOne(1000); }
                catch { }
                DrainJournalQueue(ref state);
            }
            // After _journalStreamRunning turns false, one final drain picks up items queued
            // during shutdown before the file is closed with prune false and forget true.
            DrainJournalQueue(ref state);
            CloseJournalFile(prune: false, forget: true, ref state);
        }

        private static void FinishJournalStream()
        {
            QueueJournalStream(null, null);
        }

        private static string ResolveJournalDir()
        {
            // A non-blank configured directory is used as given. Otherwise journals go to a
            // RunJournals folder beside the plugin assembly, or under "." when the assembly's
            // directory cannot be determined.
            string value = _journalExportDirConfig?.Value ?? "";
            if (!string.IsNullOrWhiteSpace(value)) return value;
            return Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location) ?? ".", "RunJournals");
        }

        private static void PruneExportedJournals(string dir, int retain)
        {
            try
            {
                // Only files matching run_*.jsonl are considered, and nothing is deleted while
                // their count is at or below retain.
                string[] files = Directory.GetFiles(dir, "run_*.jsonl");
                if (files.Length <= retain) return;
                // The comparer sorts newest last-write time first, so the deletion loop removes
                // the oldest files. Example: 7 files with retain 5 deletes the 2 oldest.
                Array.Sort(files, (a, b) => File.GetLastWriteTimeUtc(b).CompareTo(File.GetLastWriteTimeUtc(a)));
                for (int i = retain; i < files.Length; i++)
                {
                    // A file that cannot be deleted is logged and skipped, and the remaining
                    // deletions continue.
                    try { File.Delete(files[i]); }
                    catch (Exception ex) { Log.LogWarning($"[Journal] Could not delete old export {files[i]}: {ex.Message}"); }
                }
            }
            catch (Exception ex) { Log.LogWarning($"[Journal] Retention prune failed: {ex.Message}"); }
        }

        /// <summary>
        /// Resends a stored payload without changing it. The deep copy gets a fresh timestamp and
        /// the next sequence from the counter NewEnvelope uses, while every other field, such as
        /// state and run_id, keeps its stored value.
        /// </summary>
        private static Dictionary<string, object> ReissuePayload(Dictionary<string, object> frozen)
        {
            var copy = DeepCopyPayload(frozen);
            copy["timestamp"] = DateTime.UtcNow.ToString("o");
            copy["sequence"] = Interlocked.Increment(ref _broadcastSequence);
            return copy;
        }

        private static Dictionary<string, object> DeepCopyPayload(Dictionary<string, object> source)
        {
            if (source == null) return null;
            // The copy keeps the ordinal key comparer used by the envelope builders.
            var copy = new Dictionary<string, object>(source.Count, StringComparer.Ordinal);
            foreach (var pair in source)
                copy[pair.Key] = DeepCopyValue(pair.Value);
            return copy;
        }

        private static object DeepCopyValue(object value)
        {
            if (value == null) return null;
            // Only Dictionary<string, object> values and lists are copied recursively. Other
            // values, such as anonymous objects or dictionaries of other types, are shared with
            // the source.
            if (value is Dictionary<string, object> dictionary) return DeepCopyPayload(dictionary);
            // Any IList, arrays included, becomes a new List<object>, so the copy does not keep
            // the original collection type.
            if (value is IList list && !(value is string))
            {
                var copy = new List<object>(list.Count);
                foreach (object entry in list)
                    copy.Add(DeepCopyValue(entry));
                return copy;
            }
            return value;
        }

    }
}
