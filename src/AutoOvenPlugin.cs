/*
 * Automates Valheim stone ovens on the server by moving finished food from oven slots into nearby
 * chests, topping up fuel from those chests, and loading cookable items into free slots. Ovens in
 * loaded areas are worked through their live CookingStation components, which are reached both by
 * a periodic scan from Update and by a Harmony prefix on CookingStation.UpdateCooking. A
 * per-station timestamp keeps each oven to one pass per interval across both routes. Ovens in
 * unloaded areas are worked through their ZDO fields instead: cooking time is advanced by hand,
 * and chest inventories are deserialized from and written back to the chest ZDOs. Nothing runs
 * until the stone oven prefab hash has been resolved from ZNetScene, and transfers claim ownership
 * of the chest or oven before writing.
 */
using BepInEx;
using BepInEx.Configuration;
using ConditionalConfigSync;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace AutoOven
{
    /// <summary>
    /// Plugin component that holds the settings, the scan timers and the shared counters used by
    /// both the live and the persisted oven paths. It is declared with a hard dependency on
    /// ConditionalConfigSync, which supplies ConfigSync.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency("_shudnal.ConditionalConfigSync", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class AutoOvenPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "valnerix.autoven";
        public const string PluginName = "Auto Oven";
        public const string PluginVersion = "1.0.15";
        /// <summary>
        /// Name looked up in ZNetScene once per session to get the prefab hash that every oven
        /// check compares against.
        /// </summary>
        private const string StoneOvenPrefabName = "piece_oven";

        /// <summary>
        /// Reused buffer for loaded CookingStation components. Each scan clears and refills it, and
        /// its count appears in the summary log.
        /// </summary>
        private readonly List<CookingStation> ovens = new List<CookingStation>();
        /// <summary>
        /// Maps a station's Unity instance ID to the Time.time at which it may next be processed.
        /// The scan loop and the Harmony hook share it, so an oven reached by both routes within
        /// one interval is serviced once.
        /// </summary>
        private readonly Dictionary<int, float> nextStationScans = new Dictionary<int, float>();
        /// <summary>
        /// The two Automation values are server-only in ConfigSync. The oven paths read them on
        /// each pass rather than caching them.
        /// </summary>
        private ConfigEntry<float> scanDistance;
        private ConfigEntry<float> scanInterval;
        private ConfigEntry<bool> enforceServerConfigSync;
        private ConfigEntry<bool> logScanSummary;
        private ConfigEntry<bool> enableAutoFueling;
        private ConfigSync configSync;
        /// <summary>
        /// Time.time at which Update may start the next scan. It starts at 0, so the first
        /// qualifying frame scans at once.
        /// </summary>
        private float nextScan;
        /// <summary>
        /// Limits the reflection warnings below to a single log line per session, whatever the
        /// message.
        /// </summary>
        private bool adapterWarningLogged;
        /// <summary>
        /// Incremented once per scan. Diagnostic logging is gated on multiples of it: 5 for
        /// proximity lines, 20 for summaries and slot dumps.
        /// </summary>
        private int scanCount;
        /// <summary>
        /// The next three counts are reset at the start of each persisted pass. They feed only the
        /// summary log.
        /// </summary>
        private int persistedOvenCount;
        private int persistedChestCount;
        private int liveSkippedOvenCount;
        /// <summary>
        /// Counts ProcessCookingStation calls that got past the throttle. It is reset only after a
        /// summary is written, so the summary reports passes since the previous summary.
        /// </summary>
        private int hookedStationCount;
        /// <summary>
        /// Zero means the hash is not resolved yet. Every oven path returns early while it is zero.
        /// </summary>
        private int stoneOvenPrefabHash;
        /// <summary>
        /// Static so the Harmony prefix, which has no plugin reference, can forward stations to
        /// this component.
        /// </summary>
        private static AutoOvenPlugin instance;
        /// <summary>
        /// Once set, InitializeStoneOvenHash stops retrying, so a missing prefab is warned about
        /// once and automation stays off.
        /// </summary>
        private bool stoneOvenHashInitializationFailed;

        private void Awake()
        {
            // Assigned before patching, so the prefix can forward calls as soon as the patch is
            // live.
            instance = this;

            // Config.Bind returns the existing value from the plugin's config file when one is
            // present, otherwise the default given here.
            scanDistance = Config.Bind("Automation", "distance", 10f, "Maximum distance in meters between an oven and a chest used for input or output.");
            scanInterval = Config.Bind("Automation", "interval", 3f, "Seconds between server-side oven scans.");
            enforceServerConfigSync = Config.Bind("General", "Enforce_Server_Config_Sync", true, "When enabled, the server controls the automation settings for connected clients.");
            logScanSummary = Config.Bind("General", "Log_Scan_Summary", false, "When enabled, periodically log the number of active ovens found by Auto Oven.");
            enableAutoFueling = Config.Bind("Automation", "Enable_Auto_Fueling", true, "When enabled, nearby chests supply the oven's configured fuel item automatically. Required for unattended ovens to actually finish cooking and free up their slots.");

            // Requires connected peers to run the plugin, and sets the minimum accepted version
            // equal to the current one.
            configSync = new ConfigSync(PluginGuid)
            {
                DisplayName = PluginName,
                CurrentVersion = PluginVersion,
                MinimumRequiredVersion = PluginVersion,
                ModRequired = true,
            };
            configSync.AllowClientConfigUpdatesWhenUnlocked = true;
            // Registered as the locking entry that the other registrations are tied to. Distance
            // and interval are server-only and marked as needing a restart, while logging and
            // auto-fueling are client-only.
            configSync.AddLockingConfigEntry(enforceServerConfigSync);
            configSync.AddConfigEntry(logScanSummary, ConfigSyncMode.ClientOnly);
            configSync.AddConfigEntry(enableAutoFueling, ConfigSyncMode.ClientOnly);
            configSync.AddConfigEntry(scanDistance, ConfigSyncMode.ServerOnly, restartRequired: true);
            configSync.AddConfigEntry(scanInterval, ConfigSyncMode.ServerOnly, restartRequired: true);

            // Applies every HarmonyPatch class in this assembly, which includes the nested
            // UpdateCooking prefix, under the plugin GUID as the Harmony ID.
            Harmony.CreateAndPatchAll(typeof(AutoOvenPlugin).Assembly, PluginGuid);
            Logger.LogInfo($"{PluginName} {PluginVersion} loaded. Automation runs on the server only.");
        }

        /// <summary>
        /// Prefix on the game's private UpdateCooking. It runs just before each loaded station's
        /// cooking update, so ovens are serviced even between scans. Non-oven stations and stations
        /// inside their throttle window return immediately in ProcessCookingStation.
        /// </summary>
        [HarmonyPatch(typeof(CookingStation), "UpdateCooking")]
        private static class CookingStationUpdatePatch
        {
            private static void Prefix(CookingStation __instance)
            {
                // The null-conditional skips forwarding if the plugin has not set instance.
                instance?.ProcessCookingStation(__instance);
            }
        }

        /// <summary>
        /// Runs every frame but does work only on the server. Hash resolution happens before the
        /// player check, so it runs even on an empty server. Scans run only while at least one
        /// player is connected and the interval has elapsed.
        /// </summary>
        private void Update()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return;
            }

            InitializeStoneOvenHash();

            if (ZNet.instance.GetNrOfPlayers() <= 0)
            {
                return;
            }

            if (Time.time < nextScan)
            {
                return;
            }

            // The interval is clamped to at least 0.25 seconds. With the default of 3, a scan at t
            // = 12.0 schedules the next for t = 15.0.
            nextScan = Time.time + Mathf.Max(0.25f, scanInterval.Value);
            ScanOvens();
        }

        /// <summary>
        /// One scan has three steps: it services loaded ovens, then services ovens that exist only
        /// as ZDOs, then writes the optional diagnostics. Both service paths skip ovens handled
        /// elsewhere: live ones by the throttle, persisted ones by the liveness check.
        /// </summary>
        private void ScanOvens()
        {
            scanCount++;

            // Persisted-only ovens still need the direct ZDO path below.
            ovens.Clear();
            // FindObjectsOfType returns only active loaded objects, so unloaded ovens never appear
            // here. That is why the ZDO pass follows.
            ovens.AddRange(FindObjectsOfType<CookingStation>());
            foreach (CookingStation oven in ovens)
            {
                if (oven != null && oven.isActiveAndEnabled)
                {
                    // Non-oven stations, such as campfires, reach this call and are filtered out
                    // inside ProcessCookingStation.
                    ProcessCookingStation(oven);
                }
            }

            ProcessPersistedCookingStations();
            LogPlayerProximityDiagnostics();

            // Every 20th scan when logging is on. The total oven count comes from a fresh
            // enumeration of all ZDOs, not from the counters.
            if (logScanSummary.Value && scanCount % 20 == 0)
            {
                int ovenCount = GetAllPersistedZdos().Count(zdo => zdo.GetPrefab() == stoneOvenPrefabHash);
                Logger.LogInfo($"Scan {scanCount}: found {ovens.Count} active Cooking Stations; " +
                    $"CookingStation update hook processed {hookedStationCount} stations. " +
                    $"Persisted: {persistedOvenCount} oven(s) processed, {liveSkippedOvenCount} skipped as live, " +
                    $"{ovenCount} total Stone Oven ZDO(s) in world, " +
                    $"{persistedChestCount} chest(s), Enable_Auto_Fueling={enableAutoFueling.Value}.");
                hookedStationCount = 0;
            }
        }

        // Diagnostic only: logs, for each persisted oven, the nearest connected
        // player and whether the oven currently has a live instance.
        private void LogPlayerProximityDiagnostics()
        {
            // Runs only on every 5th scan with logging enabled, because it walks every ZDO in the
            // world.
            if (!logScanSummary.Value || scanCount % 5 != 0)
            {
                return;
            }

            if (ZNetScene.instance == null || ZNet.instance == null)
            {
                return;
            }

            // Player positions come from the server's player list, so distances are measured
            // against what the server knows rather than against loaded objects.
            List<ZNet.PlayerInfo> players = ZNet.instance.GetPlayerList();
            if (players.Count == 0)
            {
                Logger.LogInfo("Diagnostics: ZNet.GetPlayerList() returned 0 players server-side.");
                return;
            }

            foreach (ZDO zdo in GetAllPersistedZdos())
            {
                if (zdo.GetPrefab() != stoneOvenPrefabHash)
                {
                    continue;
                }

                // Linear search for the closest player. The list is known to be non-empty here, so
                // nearest is always replaced by a real distance.
                float nearest = float.MaxValue;
                foreach (ZNet.PlayerInfo player in players)
                {
                    float dist = Vector3.Distance(player.m_position, zdo.GetPosition());
                    if (dist < nearest)
                    {
                        nearest = dist;
                    }
                }

                bool hasInstance = ZNetScene.instance.HaveInstance(zdo);
                // This local named instance hides the static plugin field for the rest of the loop
                // body.
                GameObject instance = hasInstance ? ZNetScene.instance.FindInstance(zdo.m_uid) : null;
                bool instanceHasStation = instance != null && instance.GetComponentInChildren<CookingStation>(true) != null;

                Logger.LogInfo($"Diagnostics: Stone Oven {zdo.m_uid} at {zdo.GetPosition()} - " +
                    $"nearest player {nearest:F1}m away, " +
                    $"ZNetScene.HaveInstance={hasInstance}, " +
                    $"hasLiveCookingStation={instanceHasStation}.");
            }
        }
        /// <summary>
        /// Shared entry for the scan loop and the Harmony prefix. It passes only active stone ovens
        /// with a valid network view on the server, once per interval per oven. Unloading comes
        /// first so that finished slots free up before loading. Fueling comes next so the oven can
        /// cook what is loaded.
        /// </summary>
        private void ProcessCookingStation(CookingStation oven)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || oven == null || !oven.isActiveAndEnabled)
            {
                return;
            }

            ZNetView view = oven.GetComponent<ZNetView>();
            if (view == null || !view.IsValid())
            {
                return;
            }

            // Both this path and the persisted path stay idle until InitializeStoneOvenHash has
            // succeeded.
            if (stoneOvenPrefabHash == 0)
            {
                return;
            }

            // CookingStation is also the base class for things like campfires. Process only
            // the stone oven prefab, regardless of whether its GameObject name is customized.
            if (view.GetZDO().GetPrefab() != stoneOvenPrefabHash)
            {
                return;
            }

            // The throttle key is the Unity object ID. If an oven unloads and reloads, it gets a
            // new ID and so a fresh entry. For example, with an interval of 3, an oven processed
            // by a scan at t = 10 is skipped by the hook at t = 11.5 and processed again from t =
            // 13.
            int ovenID = oven.GetInstanceID();
            if (nextStationScans.TryGetValue(ovenID, out float nextStationScan) && Time.time < nextStationScan)
            {
                return;
            }
            nextStationScans[ovenID] = Time.time + Mathf.Max(0.25f, scanInterval.Value);

            hookedStationCount++;

            // Returned nearest first, so each transfer below prefers the closest qualifying chest.
            List<Container> chests = FindNearbyChests(oven.transform.position);
            if (logScanSummary.Value)
            {
                Logger.LogInfo($"Processing Stone Oven '{oven.name}' at {oven.transform.position}: found {chests.Count} nearby chest(s) within {scanDistance.Value}m.");
            }

            UnloadFinishedItems(oven, chests);

            if (enableAutoFueling.Value)
            {
                FuelOven(oven, chests);
            }
            LoadBakeableItems(oven, chests);
        }
        /// <summary>
        /// Called from Update on every server frame, but it does work only until the hash is set or
        /// a failure is recorded. The prefab must carry a CookingStation somewhere in its hierarchy
        /// before its hash is trusted.
        /// </summary>
        private void InitializeStoneOvenHash()
        {
            if (stoneOvenPrefabHash != 0 || stoneOvenHashInitializationFailed || ZNetScene.instance == null)
            {
                return;
            }

            GameObject prefab = ZNetScene.instance.GetPrefab(StoneOvenPrefabName);
            CookingStation template = prefab?.GetComponentInChildren<CookingStation>(true);
            if (template == null)
            {
                stoneOvenHashInitializationFailed = true;
                Logger.LogWarning($"Could not verify Stone Oven prefab '{StoneOvenPrefabName}'. Stone Oven automation remains disabled.");
                return;
            }

            // This hash is what ProcessCookingStation and the ZDO passes compare against a ZDO's
            // prefab value.
            stoneOvenPrefabHash = ZNetScene.instance.GetPrefabHash(prefab);
            // The template values logged here are the same fields the persisted path later reads
            // from the prefab to simulate cooking and fuel.
            Logger.LogInfo($"Detected Stone Oven prefab '{StoneOvenPrefabName}' with hash {stoneOvenPrefabHash} for this server session. " +
                $"m_requireFire={template.m_requireFire}, m_useFuel={template.m_useFuel}, m_useFueldWhileEmpty={template.m_useFueldWhileEmpty}, " +
                $"m_fuelItem={(template.m_fuelItem != null ? template.m_fuelItem.name : "null")}, m_maxFuel={template.m_maxFuel}, m_secPerFuel={template.m_secPerFuel}, " +
                $"slots={template.m_slots.Length}.");
        }

        /// <summary>
        /// Services ovens that exist only as ZDOs. The chest list is built once per pass and then
        /// filtered per oven by distance. Each qualifying oven is then worked in a fixed order. It
        /// is advanced first, so items that finished during the elapsed time are unloaded in the
        /// same pass. Fuel comes before loading.
        /// </summary>
        private void ProcessPersistedCookingStations()
        {
            if (stoneOvenPrefabHash == 0 || ZDOMan.instance == null || ZNetScene.instance == null || ObjectDB.instance == null)
            {
                return;
            }

            // Built from all ZDOs, so it includes chests in both loaded and unloaded areas.
            List<PersistedContainer> chests = FindPersistedContainers();
            persistedOvenCount = 0;
            persistedChestCount = chests.Count;
            liveSkippedOvenCount = 0;

            foreach (ZDO oven in GetAllPersistedZdos())
            {
                if (oven.GetPrefab() != stoneOvenPrefabHash)
                {
                    continue;
                }

                // Loaded ovens are handled through their live CookingStation.
                if (IsCookingStationLive(oven))
                {
                    liveSkippedOvenCount++;
                    continue;
                }

                // Uses the prefab's component only as a source of fixed settings (slots,
                // conversions, fuel rules). All per-oven state is read from the ZDO.
                GameObject prefab = ZNetScene.instance.GetPrefab(stoneOvenPrefabHash);
                CookingStation station = prefab?.GetComponentInChildren<CookingStation>(true);
                if (station == null)
                {
                    continue;
                }

                // A negative distance setting is clamped to 0, which leaves only chests at exactly
                // the oven's position.
                List<PersistedContainer> nearbyChests = chests
                    .Where(container => Vector3.Distance(oven.GetPosition(), container.Zdo.GetPosition()) <= Mathf.Max(0f, scanDistance.Value))
                    .OrderBy(container => Vector3.Distance(oven.GetPosition(), container.Zdo.GetPosition()))
                    .ToList();

                // An oven held by a connected player's client is skipped entirely. Its counter and
                // log line are skipped too.
                if (!ClaimZdoOwnership(oven))
                {
                    continue;
                }
                persistedOvenCount++;

                LogPersistedCookingStationState(oven, station);
                AdvancePersistedCooking(oven, station);
                UnloadPersistedCookingStationItems(oven, station, nearbyChests);
                if (enableAutoFueling.Value)
                {
                    FuelPersistedCookingStation(oven, station, nearbyChests);
                }
                LoadPersistedCookingStationItems(oven, station, nearbyChests);
            }
        }

        private void AdvancePersistedCooking(ZDO oven, CookingStation station)
        {
            // A persisted unloaded oven advances by the game time elapsed since the
            // last pass. The timestamp is updated even when nothing is cooking so the
            // same interval is not applied twice.
            DateTime now = ZNet.instance.GetTime();
            // The start-time field stores the last pass time in ticks. Its default is now, so the
            // first pass over an oven yields zero elapsed time and returns. A previous value 10
            // seconds back yields elapsedSeconds = 10.
            DateTime previousTime = new DateTime(oven.GetLong(ZDOVars.s_startTime, now.Ticks));
            float elapsedSeconds = (float)(now - previousTime).TotalSeconds;
            oven.Set(ZDOVars.s_startTime, now.Ticks);
            if (elapsedSeconds <= 0f)
            {
                return;
            }

            float fuel = oven.GetFloat(ZDOVars.s_fuel, 0f);
            bool hasUncooked = HasUncookedPersistedItem(oven, station);

            if (station.m_useFuel && station.m_secPerFuel > 0 && (station.m_useFueldWhileEmpty || hasUncooked))
            {
                // Fuel burns in proportion to elapsed time, only while a slot holds an uncooked item
                // or the station burns fuel while empty. For example, with m_secPerFuel = 5000
                // and 3 seconds elapsed, fuel drops by 0.0006. It is clamped at 0 so it never goes
                // negative.
                fuel = Mathf.Max(0f, fuel - elapsedSeconds / station.m_secPerFuel);
                oven.Set(ZDOVars.s_fuel, fuel);
            }

            // Cooking counts as active when the template's m_requireFire flag is set, or when the
            // oven uses fuel, has fuel left, and either burns while empty or holds an uncooked
            // item.
            bool fireSatisfied = station.m_requireFire;
            bool fuelSatisfied = station.m_useFuel && fuel > 0f && (station.m_useFueldWhileEmpty || hasUncooked);
            bool active = fireSatisfied || fuelSatisfied;

            if (logScanSummary.Value && scanCount % 20 == 0)
            {
                Logger.LogInfo($"Persisted Stone Oven fuel={fuel:F2}/{station.m_maxFuel}, hasUncookedItem={hasUncooked}, " +
                    $"cooking={active} (fire={fireSatisfied}, fuel={fuelSatisfied}), Enable_Auto_Fueling={enableAutoFueling.Value}.");
            }

            if (!active)
            {
                if (logScanSummary.Value && scanCount % 20 == 0 && station.m_useFuel && fuel <= 0f)
                {
                    Logger.LogWarning("Persisted Stone Oven has no fuel, so cooking cannot progress until fuel is added (manually or via Enable_Auto_Fueling).");
                }
                return;
            }

            // For each slot, the key "slot"+n holds both the item name as a string and the cook
            // time as a float. "slotstatus"+n is 0 while cooking, and this loop writes 1 for done
            // and 2 for burnt. Only slots with status 0 advance.
            for (int slot = 0; slot < station.m_slots.Length; ++slot)
            {
                string item = oven.GetString("slot" + slot, "");
                int status = oven.GetInt("slotstatus" + slot, 0);
                if (item.Length == 0 || status != 0)
                {
                    continue;
                }

                CookingStation.ItemConversion conversion = station.m_conversion.FirstOrDefault(entry => entry.m_from != null && entry.m_from.gameObject.name == item);
                // An item with no matching conversion cannot cook. Its slot is emptied so it does
                // not block loading.
                if (conversion?.m_from == null)
                {
                    oven.Set("slot" + slot, "");
                    oven.Set("slot" + slot, 0f);
                    oven.Set("slotstatus" + slot, 0);
                    continue;
                }

                // With cookTime 20 and a stored time of 15, an elapsed time of 10 gives 25, so the
                // slot becomes done. An elapsed time of 30 gives 45, which is over 40, so the slot
                // becomes burnt when the station can overcook. The burnt check comes first, so a
                // long gap can skip the done state.
                float slotTime = oven.GetFloat("slot" + slot, 0f) + elapsedSeconds;
                if (station.m_canOvercookItems && station.m_overCookedItem != null && slotTime > conversion.m_cookTime * 2f)
                {
                    oven.Set("slot" + slot, station.m_overCookedItem.gameObject.name);
                    oven.Set("slot" + slot, slotTime);
                    oven.Set("slotstatus" + slot, 2);
                    if (logScanSummary.Value)
                    {
                        Logger.LogInfo($"Persisted Stone Oven slot {slot} burnt while unattended.");
                    }
                }
                else if (slotTime > conversion.m_cookTime && conversion.m_to != null)
                {
                    oven.Set("slot" + slot, conversion.m_to.gameObject.name);
                    oven.Set("slot" + slot, slotTime);
                    oven.Set("slotstatus" + slot, 1);
                    if (logScanSummary.Value)
                    {
                        Logger.LogInfo($"Persisted Stone Oven slot {slot} finished cooking while unattended.");
                    }
                }
                else
                {
                    oven.Set("slot" + slot, slotTime);
                }
            }

            // Marks the oven's sector dirty so the changed ZDO is sent out.
            ZDOMan.instance.SetDirtySector(oven);
        }

        /// <summary>
        /// True as soon as any slot holds a name with status 0. Fuel burn and the active check
        /// above depend on this.
        /// </summary>
        private static bool HasUncookedPersistedItem(ZDO oven, CookingStation station)
        {
            for (int slot = 0; slot < station.m_slots.Length; ++slot)
            {
                string item = oven.GetString("slot" + slot, "");
                int status = oven.GetInt("slotstatus" + slot, 0);
                if (item.Length > 0 && status == 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Empties every slot whose status is non-zero, done or burnt. The target is the nearest
        /// chest that already holds the same item and has room, otherwise the nearest chest with
        /// room. If none takes the item, it is dropped one meter above the oven. The slot is
        /// cleared in all three cases. A slot whose item name has no prefab in ObjectDB is left as
        /// it is.
        /// </summary>
        private void UnloadPersistedCookingStationItems(ZDO oven, CookingStation station, List<PersistedContainer> chests)
        {
            for (int slot = 0; slot < station.m_slots.Length; ++slot)
            {
                string item = oven.GetString("slot" + slot, "");
                int status = oven.GetInt("slotstatus" + slot, 0);
                if (item.Length == 0 || status == 0)
                {
                    continue;
                }

                GameObject itemPrefab = ObjectDB.instance.GetItemPrefab(item);
                ItemDrop drop = itemPrefab != null ? itemPrefab.GetComponent<ItemDrop>() : null;
                if (drop == null)
                {
                    continue;
                }

                // One item per slot, so the clone is forced to a stack of 1.
                ItemDrop.ItemData cooked = drop.m_itemData.Clone();
                cooked.m_stack = 1;
                PersistedContainer target = chests.FirstOrDefault(chest =>
                {
                    Inventory inventory = LoadInventory(chest);
                    // Each predicate call deserializes the chest afresh from its ZDO, so it sees
                    // the effects of earlier saves in this pass.
                    return inventory.HaveItem(cooked.m_shared.m_name, true) && inventory.CanAddItem(cooked);
                });
                if (target == null)
                {
                    target = chests.FirstOrDefault(chest => LoadInventory(chest).CanAddItem(cooked));
                }

                bool stored = target != null && TryAddToPersistedContainer(target, cooked);
                if (!stored)
                {
                    // Fallback: drop the finished item on the ground rather than leaving a
                    // cooked slot blocking the oven.
                    ItemDrop.DropItem(cooked, cooked.m_stack, oven.GetPosition() + Vector3.up, Quaternion.identity);
                }

                if (logScanSummary.Value)
                {
                    string destination = stored
                        ? $"chest {target.Zdo.m_uid}"
                        : "the ground fallback";
                    Logger.LogInfo($"Removed completed {item} from persisted Stone Oven slot {slot} and stored it in {destination}.");
                }

                oven.Set("slot" + slot, "");
                oven.Set("slot" + slot, 0f);
                oven.Set("slotstatus" + slot, 0);
                ZDOMan.instance.SetDirtySector(oven);
            }
        }

        /// <summary>
        /// Adds one fuel unit per loop and removes one fuel item from the first claimable chest
        /// that holds it. The loop ends when the maximum is reached or no chest can supply fuel.
        /// For example, with a maximum of 9 and fuel at 6.4, three units are added, which ends at
        /// 9.4.
        /// </summary>
        private void FuelPersistedCookingStation(ZDO oven, CookingStation station, List<PersistedContainer> chests)
        {
            if (station.m_fuelItem == null || station.m_maxFuel <= 0)
            {
                return;
            }

            // The shared item name is the key Inventory.GetItem is given, not the prefab name.
            string fuelName = station.m_fuelItem.m_itemData.m_shared.m_name;
            while (oven.GetFloat(ZDOVars.s_fuel, 0f) < station.m_maxFuel)
            {
                PersistedContainer source = chests.FirstOrDefault(chest =>
                    ClaimZdoOwnership(chest.Zdo) && LoadInventory(chest).GetItem(fuelName) != null);
                if (source == null)
                {
                    return;
                }
                oven.Set(ZDOVars.s_fuel, oven.GetFloat(ZDOVars.s_fuel, 0f) + 1f);
                if (!TryRemoveFromPersistedContainer(source, fuelName))
                {
                    return;
                }
                ZDOMan.instance.SetDirtySector(oven);
            }
        }

        /// <summary>
        /// Moves cookable items from claimable chests, nearest first, into empty oven slots one
        /// unit at a time. The whole method returns as soon as no slot is free. Items are matched
        /// to conversions by drop prefab name.
        /// </summary>
        private void LoadPersistedCookingStationItems(ZDO oven, CookingStation station, List<PersistedContainer> chests)
        {
            foreach (PersistedContainer container in chests)
            {
                if (!ClaimZdoOwnership(container.Zdo))
                {
                    continue;
                }

                Inventory inventory = LoadInventory(container);
                // The item list is copied, because removing units inside the loop changes the
                // inventory.
                foreach (ItemDrop.ItemData item in inventory.GetAllItems().ToList())
                {
                    string itemName = item.m_dropPrefab.name;
                    if (!station.m_conversion.Any(conversion => conversion.m_from != null && conversion.m_from.gameObject.name == itemName))
                    {
                        continue;
                    }

                    // The stack size is captured once, so removing units does not shorten the
                    // loop. A stack of 4 with 2 free slots loads 2 units and then returns.
                    for (int count = item.m_stack, n = 0; n < count; n++)
                    {
                        int freeSlot = FindFreePersistedCookingStationSlot(oven, station);
                        if (freeSlot < 0)
                        {
                            return;
                        }

                        oven.Set("slot" + freeSlot, itemName);
                        oven.Set("slot" + freeSlot, 0f);
                        oven.Set("slotstatus" + freeSlot, 0);
                        oven.Set(ZDOVars.s_cheatedQueued + freeSlot, item.m_cheated);
                        ZDOMan.instance.SetDirtySector(oven);
                        // The slot is read back after writing. If it does not hold the name, it is
                        // cleared and the chest keeps the unit.
                        if (oven.GetString("slot" + freeSlot, "") != itemName)
                        {
                            oven.Set("slot" + freeSlot, "");
                            oven.Set("slot" + freeSlot, 0f);
                            oven.Set("slotstatus" + freeSlot, 0);
                            continue;
                        }
                        // The inventory is saved after each unit, so the chest ZDO stays in step
                        // with the slots already filled.
                        inventory.RemoveItem(item, 1);
                        SaveInventory(container, inventory);
                        if (logScanSummary.Value)
                        {
                            Logger.LogInfo($"Loaded {itemName} into persisted Stone Oven slot {freeSlot} from chest {container.Zdo.m_uid}.");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Every 20th scan with logging on, one line per oven. Each slot is shown as
        /// index='name'/time/status.
        /// </summary>
        private void LogPersistedCookingStationState(ZDO oven, CookingStation station)
        {
            if (!logScanSummary.Value || scanCount % 20 != 0)
            {
                return;
            }

            string[] slots = Enumerable.Range(0, station.m_slots.Length)
                .Select(slot => $"{slot}='{oven.GetString("slot" + slot, "")}'/{oven.GetFloat("slot" + slot, 0f):F2}/{oven.GetInt("slotstatus" + slot, 0)}")
                .ToArray();
            Logger.LogInfo("Persisted Stone Oven slots: " + string.Join(", ", slots) + ".");
        }

        /// <summary>
        /// Returns the first slot index whose name string is empty, or -1 when all slots are
        /// filled.
        /// </summary>
        private static int FindFreePersistedCookingStationSlot(ZDO oven, CookingStation station)
        {
            for (int slot = 0; slot < station.m_slots.Length; ++slot)
            {
                if (oven.GetString("slot" + slot, "").Length == 0)
                {
                    return slot;
                }
            }

            return -1;
        }

        // Persisted inventories are kept with their ZDO, so a chest in an unloaded area
        // can still be read and written through its ZDO.
        private List<PersistedContainer> FindPersistedContainers()
        {
            // Visits every ZDO. It keeps those whose prefab has a Container that passes
            // IsPlayerChest and that are not flagged as in use. Loaded chests are included as
            // well.
            List<PersistedContainer> results = new List<PersistedContainer>();
            foreach (ZDO zdo in GetAllPersistedZdos())
            {
                // Skip containers that are marked as in use.
                if (zdo.GetInt(ZDOVars.s_inUse, 0) == 1)
                {
                    continue;
                }

                GameObject prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
                Container container = prefab?.GetComponentInChildren<Container>(true);
                if (container != null && IsPlayerChest(container))
                {
                    results.Add(new PersistedContainer(zdo, container));
                }
            }
            return results;
        }

        /// <summary>
        /// Case-insensitive substring match on the smelter's m_name.
        /// </summary>
        private static bool IsStoneOven(Smelter smelter)
        {
            return smelter.m_name.IndexOf("oven", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// A container counts as a chest when its m_name contains "chest" in any case. Both the
        /// live and the persisted chest searches use this test.
        /// </summary>
        private static bool IsPlayerChest(Container container)
        {
            return container.m_name.IndexOf("chest", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // Valheim keeps all ZDOs, including persisted ones in unloaded areas, in this private dictionary.
        private static IEnumerable<ZDO> GetAllPersistedZdos()
        {
            // The field is looked up by reflection on each call. The values are copied to a list,
            // so callers can change ZDOs while iterating. If the field is missing or has another
            // type, an empty array is returned.
            FieldInfo byId = typeof(ZDOMan).GetField("m_objectsByID", BindingFlags.Instance | BindingFlags.NonPublic);
            return byId?.GetValue(ZDOMan.instance) is Dictionary<ZDOID, ZDO> objects ? objects.Values.ToList() : Array.Empty<ZDO>();
        }

        /// <summary>
        /// Pairs a chest's ZDO, which holds the serialized items, with its prefab Container, which
        /// supplies the name, background and grid size needed to rebuild an Inventory.
        /// </summary>
        private sealed class PersistedContainer
        {
            public PersistedContainer(ZDO zdo, Container prefab)
            {
                Zdo = zdo;
                Prefab = prefab;
            }

            public ZDO Zdo { get; }
            public Container Prefab { get; }
        }

        /// <summary>
        /// ZDO-based output step for a smelter. The pending output count and input name identify
        /// the conversion. The whole amount goes as one stack to a chest that already holds it,
        /// else to the first chest, else onto the ground. The spawn fields are then cleared.
        /// </summary>
        private void UnloadPersistedSmelterItems(ZDO oven, Smelter smelter, List<PersistedContainer> chests)
        {
            int amount = oven.GetInt(ZDOVars.s_spawnAmount, 0);
            string inputName = oven.GetString(ZDOVars.s_spawnOre, "");
            Smelter.ItemConversion conversion = smelter.m_conversion.FirstOrDefault(entry => entry.m_from != null && entry.m_from.gameObject.name == inputName);
            if (amount <= 0 || conversion?.m_to == null)
            {
                return;
            }

            ItemDrop.ItemData item = conversion.m_to.m_itemData.Clone();
            item.m_stack = amount;
            // Unlike the oven paths, this step does not check for free room first. A failed
            // AddItem falls through to the ground drop.
            PersistedContainer target = chests.FirstOrDefault(chest => LoadInventory(chest).HaveItem(item.m_shared.m_name, true)) ?? chests.FirstOrDefault();
            if (target == null || !TryAddToPersistedContainer(target, item))
            {
                ItemDrop.DropItem(item, item.m_stack, oven.GetPosition() + Vector3.up, Quaternion.identity);
            }

            oven.Set(ZDOVars.s_spawnOre, "");
            oven.Set(ZDOVars.s_spawnAmount, 0);
            ZDOMan.instance.SetDirtySector(oven);
        }

        /// <summary>
        /// ZDO-based smelter fueling. Each loop removes one fuel item from the first chest holding
        /// it and then adds one unit, until the maximum is reached or removal fails.
        /// </summary>
        private void FuelPersistedSmelter(ZDO oven, Smelter smelter, List<PersistedContainer> chests)
        {
            if (smelter.m_fuelItem == null || smelter.m_maxFuel <= 0)
            {
                return;
            }

            string fuelName = smelter.m_fuelItem.m_itemData.m_shared.m_name;
            while (oven.GetFloat(ZDOVars.s_fuel, 0f) < smelter.m_maxFuel)
            {
                PersistedContainer source = chests.FirstOrDefault(chest => LoadInventory(chest).GetItem(fuelName) != null);
                if (source == null || !TryRemoveFromPersistedContainer(source, fuelName))
                {
                    return;
                }

                oven.Set(ZDOVars.s_fuel, oven.GetFloat(ZDOVars.s_fuel, 0f) + 1f);
                ZDOMan.instance.SetDirtySector(oven);
            }
        }

        /// <summary>
        /// Queues smelter input from chests into the ZDO's "item"+n entries and increments the
        /// queued count, stopping at m_maxOre. Each matching inventory entry gives one unit per
        /// visit, so a chest with one stack of 20 ore adds only 1 in a call.
        /// </summary>
        private void LoadPersistedSmelterItems(ZDO oven, Smelter smelter, List<PersistedContainer> chests)
        {
            foreach (PersistedContainer container in chests)
            {
                Inventory inventory = LoadInventory(container);
                foreach (ItemDrop.ItemData item in inventory.GetAllItems().ToList())
                {
                    if (oven.GetInt(ZDOVars.s_queued, 0) >= smelter.m_maxOre)
                    {
                        return;
                    }

                    string itemName = item.m_dropPrefab.name;
                    if (smelter.m_conversion.Any(conversion => conversion.m_from != null && conversion.m_from.gameObject.name == itemName))
                    {
                        inventory.RemoveItem(item, 1);
                        SaveInventory(container, inventory);

                        // The current queued count is used as the next index. With 3 queued, the
                        // item is written to "item3" and the count becomes 4.
                        int destinationSlot = oven.GetInt(ZDOVars.s_queued, 0);
                        oven.Set("item" + destinationSlot, itemName);
                        oven.Set(ZDOVars.s_queued, destinationSlot + 1);
                        oven.Set(ZDOVars.s_cheatedQueued, item.m_cheated);
                        ZDOMan.instance.SetDirtySector(oven);
                    }
                }
            }
        }

        /// <summary>
        /// Builds a fresh Inventory from the prefab's dimensions and fills it from the ZDO's
        /// serialized bytes. It stays empty when the chest has no item data. Changes affect only
        /// this copy until SaveInventory writes it back.
        /// </summary>
        private static Inventory LoadInventory(PersistedContainer container)
        {
            Inventory inventory = new Inventory(container.Prefab.m_name, container.Prefab.m_bkg, container.Prefab.m_width, container.Prefab.m_height);
            byte[] items = container.Zdo.GetByteArray(ZDOVars.s_items, null);
            if (items != null)
            {
                inventory.Load(new ZPackage(items));
            }
            return inventory;
        }

        /// <summary>
        /// Serializes the inventory back into the chest ZDO and marks its sector dirty.
        /// </summary>
        private static void SaveInventory(PersistedContainer container, Inventory inventory)
        {
            ZPackage package = new ZPackage();
            inventory.Save(package);
            container.Zdo.Set(ZDOVars.s_items, package.GetArray());
            ZDOMan.instance.SetDirtySector(container.Zdo);
        }

        /// <summary>
        /// Claims the chest ZDO and loads a copy. The copy is saved only when AddItem succeeds, so
        /// a full chest is left unchanged.
        /// </summary>
        private static bool TryAddToPersistedContainer(PersistedContainer container, ItemDrop.ItemData item)
        {
            if (!ClaimZdoOwnership(container.Zdo))
            {
                return false;
            }

            Inventory inventory = LoadInventory(container);
            if (!inventory.AddItem(item))
            {
                return false;
            }

            SaveInventory(container, inventory);
            return true;
        }

        /// <summary>
        /// Removes one unit of the first item found under the shared name and saves. It returns
        /// false without writing if ownership or the item is missing.
        /// </summary>
        private static bool TryRemoveFromPersistedContainer(PersistedContainer container, string itemName)
        {
            if (!ClaimZdoOwnership(container.Zdo))
            {
                return false;
            }

            Inventory inventory = LoadInventory(container);
            ItemDrop.ItemData item = inventory.GetItem(itemName);
            if (item == null)
            {
                return false;
            }

            inventory.RemoveItem(item, 1);
            SaveInventory(container, inventory);
            return true;
        }

        // An oven with an active, loaded CookingStation is left to Valheim.
        private static bool IsCookingStationLive(ZDO oven)
        {
            // A ZDO with no instance counts as persisted. An instance whose CookingStation is
            // missing or inactive also counts as persisted, so the ZDO path handles it.
            if (!ZNetScene.instance.HaveInstance(oven))
            {
                return false;
            }

            GameObject instance = ZNetScene.instance.FindInstance(oven.m_uid);
            CookingStation station = instance != null ? instance.GetComponentInChildren<CookingStation>(true) : null;
            return station != null && station.isActiveAndEnabled;
        }

        // A player can build a container or fuel source whose persisted ZDO is owned
        // by nobody online. Server-only ovens still need write access to successfully
        // remove items from that chest, so ownership is claimed before a transfer.
        private static bool ClaimZdoOwnership(ZDO zdo)
        {
            // On the server, ownership is taken unless a connected player's client holds it, as
            // that client simulates the ZDO. Elsewhere it is taken only when the ZDO is unowned or
            // already owned by this session.
            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                long holder = zdo.GetOwner();
                // Owner IDs are compared with the character UserIDs of connected players. A ZDO
                // held by an ID that matches no connected player is taken over.
                if (holder != 0 && holder != ZDOMan.GetSessionID() && ZNet.instance.GetPlayerList().Any(player => player.m_characterID.UserID == holder))
                {
                    return false;
                }

                zdo.SetOwner(ZDOMan.GetSessionID());
                // Ownership is reported by reading it back after SetOwner, not assumed.
                return zdo.IsOwner();
            }

            long session = ZDOMan.GetSessionID();
            long owner = zdo.GetOwner();
            if (owner != 0 && owner != session)
            {
                return false;
            }

            zdo.SetOwner(ZDOMan.GetSessionID());
            return zdo.IsOwner();
        }
        /// <summary>
        /// Live counterpart of the persisted smelter unload. It reads the output count from the
        /// smelter's ZDO, stores or drops the output, then claims the smelter view before clearing
        /// the spawn fields.
        /// </summary>
        private void UnloadFinishedSmelterItems(Smelter oven, List<Container> chests)
        {
            ZNetView view = oven.GetComponent<ZNetView>();
            if (view == null || !view.IsValid())
            {
                return;
            }

            ZDO zdo = view.GetZDO();
            int amount = zdo.GetInt(ZDOVars.s_spawnAmount, 0);
            string inputName = zdo.GetString(ZDOVars.s_spawnOre, "");
            Smelter.ItemConversion conversion = oven.m_conversion.FirstOrDefault(entry => entry.m_from != null && entry.m_from.gameObject.name == inputName);
            if (amount <= 0 || conversion?.m_to == null)
            {
                return;
            }

            ItemDrop.ItemData item = conversion.m_to.m_itemData.Clone();
            item.m_stack = amount;
            Container target = chests.FirstOrDefault(chest => chest.GetInventory().HaveItem(item.m_shared.m_name, true)) ?? chests.FirstOrDefault();
            if (target == null || !ClaimContainerOwnership(target) || !target.GetInventory().AddItem(item))
            {
                ItemDrop.DropItem(item, item.m_stack, oven.transform.position + Vector3.up, Quaternion.identity);
            }

            view.ClaimOwnership();
            zdo.Set(ZDOVars.s_spawnOre, "");
            zdo.Set(ZDOVars.s_spawnAmount, 0);
        }

        /// <summary>
        /// Live smelter fueling. It takes one item at a time from the first chest holding fuel that
        /// can be claimed, and adds one unit to the ZDO until the maximum is reached. It returns
        /// when no chest has fuel or the claim fails.
        /// </summary>
        private void FuelSmelter(Smelter oven, List<Container> chests)
        {
            if (oven.m_fuelItem == null || oven.m_maxFuel <= 0)
            {
                return;
            }

            ZNetView view = oven.GetComponent<ZNetView>();
            if (view == null || !view.IsValid())
            {
                return;
            }

            string fuelName = oven.m_fuelItem.m_itemData.m_shared.m_name;
            ZDO zdo = view.GetZDO();
            while (zdo.GetFloat(ZDOVars.s_fuel, 0f) < oven.m_maxFuel)
            {
                Container source = chests.FirstOrDefault(chest => chest.GetInventory().GetItem(fuelName) != null);
                if (source == null || !ClaimContainerOwnership(source))
                {
                    return;
                }

                ItemDrop.ItemData fuel = source.GetInventory().GetItem(fuelName);
                if (fuel == null)
                {
                    continue;
                }

                view.ClaimOwnership();
                source.GetInventory().RemoveItem(fuel, 1);
                zdo.Set(ZDOVars.s_fuel, zdo.GetFloat(ZDOVars.s_fuel, 0f) + 1f);
            }
        }

        /// <summary>
        /// Live smelter loading. Each matching inventory entry in a claimable chest gives one unit
        /// per visit into the next queue index, until the queue reaches m_maxOre.
        /// </summary>
        private void LoadSmelterItems(Smelter oven, List<Container> chests)
        {
            ZNetView view = oven.GetComponent<ZNetView>();
            if (view == null || !view.IsValid())
            {
                return;
            }

            ZDO zdo = view.GetZDO();
            foreach (Container chest in chests)
            {
                foreach (ItemDrop.ItemData item in chest.GetInventory().GetAllItems().ToList())
                {
                    if (zdo.GetInt(ZDOVars.s_queued, 0) >= oven.m_maxOre)
                    {
                        return;
                    }

                    string itemName = item.m_dropPrefab.name;
                    if (oven.m_conversion.Any(conversion => conversion.m_from != null && conversion.m_from.gameObject.name == itemName) && ClaimContainerOwnership(chest))
                    {
                        view.ClaimOwnership();
                        int destinationSlot = zdo.GetInt(ZDOVars.s_queued, 0);
                        chest.GetInventory().RemoveItem(item, 1);
                        zdo.Set("item" + destinationSlot, itemName);
                        zdo.Set(ZDOVars.s_queued, destinationSlot + 1);
                        zdo.Set(ZDOVars.s_cheatedQueued, item.m_cheated);
                    }
                }
            }
        }

        /// <summary>
        /// Searches all loaded containers on every call, so each oven pass does a full scene
        /// search. It keeps active chests within the clamped distance and orders them by ascending
        /// distance.
        /// </summary>
        private List<Container> FindNearbyChests(Vector3 position)
        {
            return FindObjectsOfType<Container>()
                .Where(container => container != null && container.isActiveAndEnabled && IsPlayerChest(container))
                .Select(container => new { Container = container, Distance = Vector3.Distance(position, container.transform.position) })
                .Where(entry => entry.Distance <= Mathf.Max(0f, scanDistance.Value))
                .OrderBy(entry => entry.Distance)
                .Select(entry => entry.Container)
                .ToList();
        }

        /// <summary>
        /// Repeats full passes over the chests while the previous pass placed something.
        /// TryAddToOven moves one unit per inventory entry, so a single stack needs several passes.
        /// With 2 free slots and one stack of 3, pass one fills a slot, pass two fills the other,
        /// and the free-slot check then returns.
        /// </summary>
        private void LoadBakeableItems(CookingStation oven, List<Container> chests)
        {
            bool placedThisPass;
            do
            {
                placedThisPass = false;
                foreach (Container chest in chests)
                {
                    if (!OvenSlots.HasFreeSlot(oven))
                    {
                        return;
                    }

                    foreach (ItemDrop.ItemData item in chest.GetInventory().GetAllItems().ToList())
                    {
                        if (!OvenSlots.HasFreeSlot(oven))
                        {
                            return;
                        }

                        if (TryAddToOven(oven, chest, item))
                        {
                            placedThisPass = true;
                        }
                    }
                }
            } while (placedThisPass);
        }

        private void FuelOven(CookingStation oven, List<Container> chests)
        {
            ItemDrop fuelItem = oven.m_fuelItem;
            if (fuelItem == null || oven.m_maxFuel <= 0)
            {
                return;
            }

            // GetFuel and RPC_AddFuel are non-public, so they are reached by reflection. If either
            // is missing, a one-time warning is logged and fueling is skipped.
            MethodInfo getFuel = oven.GetType().GetMethod("GetFuel", BindingFlags.Instance | BindingFlags.NonPublic);
            MethodInfo rpcAddFuel = oven.GetType().GetMethod("RPC_AddFuel", BindingFlags.Instance | BindingFlags.NonPublic);
            ZNetView view = oven.GetComponent<ZNetView>();
            if (getFuel == null || rpcAddFuel == null || view == null || !view.IsValid())
            {
                LogAdapterWarning("CookingStation fuel API or ZNetView was not found.");
                return;
            }

            string fuelName = fuelItem.m_itemData.m_shared.m_name;
            // Keeps adding single units through the game's own RPC until the oven reports the
            // maximum, or until no chest supplies a unit in a full pass.
            while (Convert.ToSingle(getFuel.Invoke(oven, null)) < oven.m_maxFuel)
            {
                bool loadedFuel = false;
                foreach (Container chest in chests)
                {
                    Inventory inventory = chest.GetInventory();
                    ItemDrop.ItemData fuel = inventory.GetItem(fuelName);
                    if (fuel == null || !ClaimContainerOwnership(chest))
                    {
                        continue;
                    }

                    view.ClaimOwnership();
                    float previousFuel = Convert.ToSingle(getFuel.Invoke(oven, null));
                    // The sender argument is 0. Comparing fuel before and after shows whether the
                    // game accepted the unit. Only then is the item removed from the chest, and if
                    // the game refused, the next chest is tried.
                    rpcAddFuel.Invoke(oven, new object[] { 0L });
                    float newFuel = Convert.ToSingle(getFuel.Invoke(oven, null));
                    if (newFuel <= previousFuel)
                    {
                        continue;
                    }

                    inventory.RemoveItem(fuel, 1);
                    loadedFuel = true;
                    break;
                }

                if (!loadedFuel)
                {
                    return;
                }
            }
        }

        private void UnloadFinishedItems(CookingStation oven, List<Container> chests)
        {
            // TryTakeFinished always returns the lowest-numbered done or burnt slot. The slot must
            // be cleared before the next iteration, or the same slot is taken again.
            while (OvenSlots.TryTakeFinished(oven, out ItemDrop.ItemData cooked, out int slot))
            {
                // Prefers the nearest chest that already holds this item and has room, then the
                // nearest chest with any room.
                Container chest = chests.FirstOrDefault(candidate =>
                {
                    Inventory inventory = candidate.GetInventory();
                    return inventory.HaveItem(cooked.m_shared.m_name, true) && inventory.CanAddItem(cooked);
                });
                if (chest == null)
                {
                    chest = chests.FirstOrDefault(candidate => candidate.GetInventory().CanAddItem(cooked));
                }

                // The chest's network view must be owned before its inventory is changed. If the
                // claim or AddItem fails, the item goes to the ground.
                bool stored = chest != null && ClaimContainerOwnership(chest) && chest.GetInventory().AddItem(cooked);
                if (!stored)
                {
                    // Fallback: drop the finished item on the ground instead of letting the
                    // finished slot stay blocked.
                    ItemDrop.DropItem(cooked, cooked.m_stack, oven.transform.position + Vector3.up, Quaternion.identity);
                }

                if (logScanSummary.Value)
                {
                    string destination = stored
                        ? $"chest '{chest.name}'"
                        : "the ground fallback";
                    Logger.LogInfo($"Removed finished '{cooked.m_shared.m_name}' from oven '{oven.name}' slot {slot} and stored it in {destination}.");
                }

                // If the slot cannot be cleared the loop stops. Otherwise it would find the same
                // finished slot again and add duplicates.
                if (!OvenSlots.RemoveFinished(oven, slot))
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Loads one unit of item into the oven. It checks the network view, the drop prefab name,
        /// a matching conversion, a free slot and chest ownership. It then calls the game's private
        /// RPC_AddItem with sender 0 and confirms that the expected slot now holds the item. The
        /// unit is removed from the chest only after that confirmation.
        /// </summary>
        private bool TryAddToOven(CookingStation oven, Container chest, ItemDrop.ItemData item)
        {
            try
            {
                Inventory inventory = chest.GetInventory();
                ZNetView view = oven.GetComponent<ZNetView>();
                if (view == null || !view.IsValid())
                {
                    LogAdapterWarning("CookingStation has no valid ZNetView.");
                    return false;
                }

                string itemName = item.m_dropPrefab != null ? item.m_dropPrefab.name : null;
                if (itemName == null)
                {
                    if (logScanSummary.Value)
                    {
                        Logger.LogWarning($"Skipped '{item.m_shared.m_name}' from chest '{chest.name}': item has no m_dropPrefab reference.");
                    }
                    return false;
                }

                if (!oven.m_conversion.Any(conversion => conversion.m_from != null && conversion.m_from.gameObject.name == itemName))
                {
                    if (logScanSummary.Value)
                    {
                        Logger.LogInfo($"Skipped '{itemName}': not a bakeable item for oven '{oven.name}' (no matching m_conversion entry).");
                    }
                    return false;
                }

                // The first empty slot is where the item is expected to land.
                int slot = OvenSlots.FindFreeSlot(oven);
                if (slot < 0)
                {
                    if (logScanSummary.Value)
                    {
                        Logger.LogInfo($"Skipped '{itemName}': oven '{oven.name}' has no free slot.");
                    }
                    return false;
                }

                if (!ClaimContainerOwnership(chest))
                {
                    if (logScanSummary.Value)
                    {
                        Logger.LogWarning($"Skipped '{itemName}': could not claim ownership of chest '{chest.name}'.");
                    }
                    return false;
                }
                view.ClaimOwnership();

                // Looked up on every call. If it is missing, the one-time adapter warning is
                // logged and false is returned.
                MethodInfo rpcAddItem = typeof(CookingStation).GetMethod("RPC_AddItem", BindingFlags.Instance | BindingFlags.NonPublic);
                if (rpcAddItem == null)
                {
                    LogAdapterWarning("CookingStation.RPC_AddItem was not found.");
                    return false;
                }

                rpcAddItem.Invoke(oven, new object[] { 0L, itemName, item.m_cheated });
                if (!OvenSlots.SlotContainsItem(oven, slot, itemName))
                {
                    if (logScanSummary.Value)
                    {
                        Logger.LogWarning($"'{itemName}' was not confirmed in oven '{oven.name}' slot {slot} after RPC_AddItem.");
                    }
                    return false;
                }

                // Broadcasts the slot visual to all peers, then removes exactly one unit from the
                // chest stack.
                view.InvokeRPC(ZNetView.Everybody, "RPC_SetSlotVisual", slot, itemName);
                inventory.RemoveItem(item, 1);
                return true;
            }
            catch (Exception exception)
            {
                // Reflection wraps thrown errors, so GetBaseException is used to log the innermost
                // message.
                Logger.LogWarning($"Could not load {item.m_shared.m_name} into an oven: {exception.GetBaseException().Message}");
                return false;
            }
        }

        /// <summary>
        /// Looks for the network view on the container first, then on its parents. Ownership is
        /// confirmed by reading IsOwner after the claim.
        /// </summary>
        private static bool ClaimContainerOwnership(Container container)
        {
            ZNetView view = container.GetComponent<ZNetView>() ?? container.GetComponentInParent<ZNetView>();
            if (view == null || !view.IsValid())
            {
                return false;
            }

            view.ClaimOwnership();
            return view.IsOwner();
        }

        /// <summary>
        /// Shared by every reflection lookup failure, so only the first failure of the session is
        /// logged.
        /// </summary>
        private void LogAdapterWarning(string message)
        {
            if (adapterWarningLogged)
            {
                return;
            }

            adapterWarningLogged = true;
            Logger.LogWarning(message + " Finished-item automation is disabled for this Valheim build.");
        }

        /// <summary>
        /// Static helpers that read and change oven slots through the private GetSlot and SetSlot
        /// methods, found by reflection on each call.
        /// </summary>
        private sealed class OvenSlots
        {
            public static bool HasFreeSlot(CookingStation oven)
            {
                return FindFreeSlot(oven) >= 0;
            }

            /// <summary>
            /// A slot counts as free whenever TryGetSlot reports no item name. Returns -1 when all
            /// slots hold an item.
            /// </summary>
            public static int FindFreeSlot(CookingStation oven)
            {
                for (int slot = 0; slot < oven.m_slots.Length; ++slot)
                {
                    if (!TryGetSlot(oven, slot, out string itemName, out _) || itemName.Length == 0)
                    {
                        return slot;
                    }
                }

                return -1;
            }

            public static bool SlotContainsItem(CookingStation oven, int slot, string itemName)
            {
                return TryGetSlot(oven, slot, out string current, out _) && current == itemName;
            }

            /// <summary>
            /// Item names are resolved through ObjectDB. A finished slot whose name has no ItemDrop
            /// prefab is skipped and stays occupied.
            /// </summary>
            public static bool TryTakeFinished(CookingStation oven, out ItemDrop.ItemData item, out int slot)
            {
                item = null;
                slot = -1;
                for (int current = 0; current < oven.m_slots.Length; ++current)
                {
                    // The slot status is a non-public enum, so it is compared by its names "Done"
                    // and "Burnt".
                    if (!TryGetSlot(oven, current, out string itemName, out object status) || (status?.ToString() != "Done" && status?.ToString() != "Burnt"))
                    {
                        continue;
                    }

                    GameObject itemPrefab = ObjectDB.instance.GetItemPrefab(itemName);
                    ItemDrop drop = itemPrefab != null ? itemPrefab.GetComponent<ItemDrop>() : null;
                    if (drop == null)
                    {
                        continue;
                    }

                    // A clone of the prefab's item data with a stack of 1, matching the single
                    // item a slot holds.
                    item = drop.m_itemData.Clone();
                    item.m_stack = 1;
                    slot = current;
                    return true;
                }

                return false;
            }

            /// <summary>
            /// Resets a slot to an empty name, zero time and NotDone, then calls the private visual
            /// RPC with sender 0 to clear the slot model. It returns true once SetSlot was invoked
            /// and does not read the slot back.
            /// </summary>
            public static bool RemoveFinished(CookingStation oven, int slot)
            {
                ZNetView view = oven.GetComponent<ZNetView>();
                if (view == null || !view.IsValid())
                {
                    return false;
                }

                view.ClaimOwnership();
                // SetSlot is private; its status parameter is an enum resolved through reflection.
                MethodInfo setSlot = oven.GetType().GetMethod("SetSlot", BindingFlags.Instance | BindingFlags.NonPublic);
                if (setSlot == null)
                {
                    return false;
                }

                // SetSlot's fourth parameter is the private status enum. Its type is taken from
                // there so "NotDone" can be parsed by name.
                Type statusType = setSlot.GetParameters()[3].ParameterType;
                object notDone = Enum.Parse(statusType, "NotDone");
                setSlot.Invoke(oven, new object[] { slot, "", 0f, notDone, false });
                oven.GetType().GetMethod("RPC_SetSlotVisual", BindingFlags.Instance | BindingFlags.NonPublic)?.Invoke(oven, new object[] { 0L, slot, "" });
                return true;
            }

            /// <summary>
            /// True when any slot's name equals itemName exactly.
            /// </summary>
            public static bool ContainsItem(CookingStation oven, string itemName)
            {
                for (int slot = 0; slot < oven.m_slots.Length; ++slot)
                {
                    if (TryGetSlot(oven, slot, out string item, out _) && item == itemName)
                    {
                        return true;
                    }
                }

                return false;
            }

            /// <summary>
            /// GetSlot is called with an argument array whose entries stand for the slot index and
            /// four out values. Reflection copies the out values back into the array, where the
            /// name and status are read. It returns false for an empty name as well as for a
            /// missing method.
            /// </summary>
            private static bool TryGetSlot(CookingStation oven, int slot, out string itemName, out object status)
            {
                itemName = "";
                status = null;
                MethodInfo getSlot = oven.GetType().GetMethod("GetSlot", BindingFlags.Instance | BindingFlags.NonPublic);
                if (getSlot == null)
                {
                    return false;
                }

                object[] args = { slot, null, 0f, null, false };
                getSlot.Invoke(oven, args);
                itemName = args[1] as string ?? "";
                status = args[3];
                return itemName.Length > 0;
            }
        }
    }
}
