/*
 * Watches Risk of Rain 2 item pickups and scrapper use through detour hooks, and reports each
 * scrap as a "scrapper_used" run event. The pickup-notification hook marks the current thread's
 * pending pickup attempt as notified when its master and pickup match. Both scrapper hook
 * overloads feed one shared routine. It reads the interacting body's item count, runs the original
 * scrap, then works out how many items went in and emits the event with player, item, scrap, timer
 * and stage blocks. The static fields carry configuration, cached scan counts, diagnostic counters
 * and per-run state that the rest of the partial class reads.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using MonoMod.RuntimeDetour;
using RoR2;
using UnityEngine;

namespace RoR2ItemSync
{
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    public partial class Plugin : BaseUnityPlugin
    {
        public const string PluginGUID    = "com.galviro.ror2itemsync";
        public const string PluginName    = "RoR2ItemSync";
        public const string PluginVersion = "2.1.0";

        public const int LiveSchemaVersion = 2;

    private static ConfigEntry<bool> _logBroadcastJsonConfig;
    private static ConfigEntry<int>  _broadcastIntervalConfig;
    private static ConfigEntry<string> _bindModeConfig;
    private static ConfigEntry<int>  _wsPortConfig;
    private static ConfigEntry<int>  _udpPortConfig;
    private static ConfigEntry<bool> _enableDiscoveryConfig;
    private static ConfigEntry<bool> _journalExportConfig;
    private static ConfigEntry<string> _journalExportDirConfig;
    private static ConfigEntry<int> _journalRetainRunsConfig;
    private static ConfigEntry<int> _journalSnapshotIntervalConfig;
    private const float WorldScanInterval = 5f;

    internal static ManualLogSource Log;
    private SyncServer _server;
    private float _lastWorldScanTime;
    private int _cachedChestsRemaining;
    private int _cachedEquipmentBarrelsRemaining;
    private int _cachedShopsRemaining;
    private int _cachedMinionTotal;
    private int _cachedNewtAltars;
    private int _cachedLunarPods;
    private int _cachedScrappers;
    private int _cachedVoidCradles;
    private int _cachedPrinters;
    private static int _lastSeenLoopCount;

    private System.Threading.Thread _serializeThread;
    private volatile bool _threadRunning;

    private static long _broadcastSequence;
    private static float _stageStartRunSeconds;
    private static bool _inAttemptGrant;
    /// <summary>
    /// ThreadStatic gives each thread its own attempt, starting as null. A notification on one
    /// thread is only matched against an attempt set on that same thread.
    /// </summary>
    [ThreadStatic] private static PickupAttempt _activePickupAttempt;
    private Hook _pickupNotificationHook;
    private Hook _scrapperBeginHook;
    private Hook _scrapperBeginIntHook;
    private static ScrapperController _lastScrapScrapper;
    private static Dictionary<string, object> _lastGoodRunSummary;
    private static Dictionary<string, object> _lastGoodSnapshot;
    private static object _lastGoodTimer;
    private static string _runOutcome;
    private static string _runEndingName;
    private static string _runEndingText;
    private static bool _runEndingIsWin;
    private static int _mainThreadId;

    private const int MaxJournalEntries = 10000;
    private static int _journalDroppedCount;
    private static bool _journalHistoryTruncated;

    private static long _diagPurchaseInteractionCount;
    private static long _diagEmitRunEventCount;
    private static long _diagPickupGrantedCount;
    private static long _diagDeathHookCount;
    private static long _diagDeepCopyTotalTicks;
    private static long _diagDeepCopyMaxTicks;
    private static long _diagSlowEmitCount;
    private static long _diagPollTickTotalTicks;
    private static long _diagPollTickMaxTicks;
    private static long _diagSlowPollTickCount;
    private const long SlowEmitTicksThreshold = 100000L;
    private const long SlowPollTickTicksThreshold = 160000L;

    private const float ChestPendingTimeoutSeconds = 4f;
    private const float ChestDropEchoWindowSeconds = 15f;
    private const int MaxRecentChestDrops = 32;
    /// <summary>
    /// These three flags are per thread as well. Shrine-of-chance state set on one thread is never
    /// seen by another.
    /// </summary>
    [ThreadStatic] private static bool _inShrineChanceDrop;
    [ThreadStatic] private static string _shrineChanceSourceId;
    [ThreadStatic] private static PickupIndex _shrineChanceRolledPickup;
    private static FieldInfo _shrineCatastrophePurchaseCountField;
    private static FieldInfo _shrineDreadPurchasedField;
    private static MethodInfo _statManagerForceUpdate;
    private static bool _statManagerForceUpdateResolved;
    private const int RunJournalMaxLimit = 2000;
    private const int RunJournalDefaultLimit = 2000;
    internal static RunArchiveStore Archives;
    private ConfigEntry<int> _handoffWaitConfig;
    private int _handoffRevision;
    private RunArchiveTicket _lastHandoffTicket;
    private bool _handoffQuitting;
    private bool _lastGoodRunSummaryIsFinal;
    private bool _handoffIsHost;
    private Hook _playerStatsDestroyHook;

    private static int _journalStreamOverflow;
    private static volatile bool _journalStreamRunning;
    private static System.Threading.Thread _journalStreamThread;
        private float _lastJournalSnapshotTime;

        private static void ObservePickupNotification(PickupNotificationOrig orig, CharacterMaster master, UniquePickup pickup)
        {
            // The thread-local value is read once into a local, so the match check and the flag
            // write use the same attempt.
            PickupAttempt attempt = _activePickupAttempt;
            // The master is matched by reference and the pickup by index. Only the Notified flag
            // changes; nothing else about the pickup is touched.
            if (_pluginAlive && attempt != null && attempt.Master == master && attempt.Pickup == pickup.pickupIndex)
            {
                attempt.Notified = true;
            }
            // The original runs whether or not an attempt matched, so the game's notification
            // behaviour is the same either way.
            orig(master, pickup);
        }

        private static void ObserveScrapperBegin(ScrapperBeginOrig orig, ScrapperController self, UniquePickup pickup)
        {
            // The lambda captures self and pickup. This lets the shared routine decide when the
            // original runs, after it has taken the before-count.
            ObserveScrapping(self, pickup.pickupIndex, () => orig(self, pickup));
        }

        private static void ObserveScrapperBeginInt(ScrapperBeginIntOrig orig, ScrapperController self, int intPickupIndex)
        {
            // The raw int is wrapped into a PickupIndex so both overloads go through the same
            // counting and event logic.
            ObserveScrapping(self, new PickupIndex(intPickupIndex), () => orig(self, intPickupIndex));
        }

        private static void ObserveScrapping(ScrapperController self, PickupIndex pickupIndex, Action orig)
        {
            CharacterBody body = null;
            Inventory inv = null;
            ItemDef itemDef = null;
            int before = 0;
            // Any exception while taking the snapshot clears itemDef. The event is then skipped,
            // but the original scrap still runs.
            try
            {
                if (_pluginAlive && self != null && pickupIndex.isValid)
                {
                    PickupDef pickupDef = PickupCatalog.GetPickupDef(pickupIndex);
                    if (pickupDef != null && pickupDef.itemIndex != ItemIndex.None)
                    {
                        itemDef = ItemCatalog.GetItemDef(pickupDef.itemIndex);
                    }
                    // The interactor comes from a reflected field. If that field is unresolved,
                    // body and inv stay null and before stays 0.
                    Interactor interactor = _scrapperInteractorField != null
                        ? _scrapperInteractorField.GetValue(self) as Interactor
                        : null;
                    body = interactor != null ? interactor.GetComponent<CharacterBody>() : null;
                    inv = body != null ? body.inventory : null;
                    if (inv != null && itemDef != null)
                    {
                        before = inv.GetItemCount(itemDef.itemIndex);
                    }
                }
            }
            catch
            {
                itemDef = null;
            }

            // The original is called exactly once on every path. It runs after the count, so
            // before reflects the inventory as it was before scrapping.
            orig();

            // If the pickup is not an item, the snapshot failed, or the plugin is shutting down,
            // no event is emitted.
            if (itemDef == null || !_pluginAlive)
            {
                return;
            }

            WrapHook("scrapper_used", () =>
            {
                if (Run.instance == null)
                {
                    return;
                }
                int frame = Time.frameCount;
                // This guard allows one event per scrapper, pickup and frame. If the hooks are
                // entered twice for the same scrap in one frame, the second entry returns here.
                if (ReferenceEquals(_lastScrapScrapper, self) && _lastScrapPickup == pickupIndex.value && _lastScrapFrame == frame)
                {
                    return;
                }
                _lastScrapScrapper = self;
                _lastScrapPickup = pickupIndex.value;
                _lastScrapFrame = frame;

                int after = 0;
                // If reading the count fails, after stays 0, so count falls back to the full
                // before-count.
                try
                {
                    if (inv != null)
                    {
                        after = inv.GetItemCount(itemDef.itemIndex);
                    }
                }
                catch
                {
                }

                // For example, before 3 and after 1 gives a count of 2 items scrapped.
                int count = before - after;
                // A non-positive difference means the inventory had not dropped yet or could not
                // be read. Then before is clamped to the scrapper's max when that max is positive.
                // With before 5 and max 3 this gives 3. With before 0 it gives 1, so the count is
                // always at least 1.
                if (count <= 0)
                {
                    int maxItems = ReadIntField(_scrapperMaxItemsField, self);
                    count = maxItems > 0
                        ? Math.Max(1, Math.Min(before, maxItems))
                        : Math.Max(1, before);
                }

                // Tiers without a scrap mapping give null here, and the payload's scrap entry
                // becomes null.
                ItemDef scrapDef = ScrapDefForTier(itemDef.tier);
                CharacterMaster master = body != null ? body.master : null;
                // A network user is found only for masters with a player controller. Other masters
                // report a null user.
                NetworkUser netUser = master != null && master.playerCharacterMasterController != null
                    ? master.playerCharacterMasterController.networkUser
                    : null;

                EmitRunEvent("scrapper_used", "minor", payload =>
                {
                    payload["player"] = BuildPlayerBlock(body, master, netUser);
                    payload["item"] = BuildItemRef(itemDef, count);
                    // The scrap is reported with the same count as the items consumed.
                    payload["scrap"] = scrapDef != null ? BuildItemRef(scrapDef, count) : null;
                    payload["timer"] = BuildTimerBlock();
                    payload["stage"] = BuildStageBlock();
                }, true);
            });
        }

        /// <summary>
        /// Maps an item tier to its scrap item by catalog name. Tier1, Tier2, Tier3 and Boss have
        /// mappings; any other tier returns null without a lookup.
        /// </summary>
        private static ItemDef ScrapDefForTier(ItemTier tier)
        {
            string scrapName;
            switch (tier)
            {
                case ItemTier.Tier1:
                    scrapName = "ScrapWhite";
                    break;
                case ItemTier.Tier2:
                    scrapName = "ScrapGreen";
                    break;
                case ItemTier.Tier3:
                    scrapName = "ScrapRed";
                    break;
                case ItemTier.Boss:
                    scrapName = "ScrapYellow";
                    break;
                default:
                    return null;
            }
            try
            {
                // The name is resolved at call time. An unknown name gives ItemIndex.None and
                // returns null, and a catalog exception also returns null instead of propagating.
                ItemIndex index = ItemCatalog.FindItemIndex(scrapName);
                return index != ItemIndex.None ? ItemCatalog.GetItemDef(index) : null;
            }
            catch
            {
                return null;
            }
        }
    }
}
