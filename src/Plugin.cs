/*
 * BepInEx entry point that binds the mod's settings, applies the Harmony patches and keeps
 * settings live. Awake fills the static Instance, Log and PluginDir first, since the patch hooks
 * and TrapPrefab read them. It then binds the config entries, points their change events at
 * OnSettingsChanged, applies the patches and starts a file watcher. The watcher only raises a
 * flag, and Update does the reload and reapply on the next frame. OnDestroy tears down the watcher
 * and every patch made under this plugin's GUID.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;

namespace SimpleFishingTrap
{
    [BepInPlugin(ModGuid, ModName, ModVersion)]
    public class Plugin : BaseUnityPlugin
    {
        public const string ModGuid = "MiviTix.SimpleFishingTrap";
        public const string ModName = "SimpleFishingTrap";
        public const string ModVersion = "0.1.0";

        /// <summary>
        /// Static so the static patch classes can reach the logger and plugin folder without
        /// holding a Plugin reference.
        /// </summary>
        internal static Plugin Instance;
        internal static BepInEx.Logging.ManualLogSource Log;
        internal static string PluginDir;

        // ----- config (BepInEx auto-writes <GUID>.cfg in BepInEx/config) -----
        internal static ConfigEntry<float> SecondsPerFish;
        internal static ConfigEntry<int> MaxFish;
        internal static ConfigEntry<bool> CatchUpWhileAway;
        internal static ConfigEntry<string> ItemPrefab;
        internal static ConfigEntry<float> MaxWaterDistance;
        internal static ConfigEntry<float> MaxHeightAboveWater;
        internal static ConfigEntry<string> Recipe;
        internal static ConfigEntry<string> CraftingStationName;
        internal static ConfigEntry<bool> EnforceServerConfig;

        private Harmony _harmony;
        private FileSystemWatcher _watcher;
        /// <summary>
        /// Volatile because FileSystemWatcher raises its events on a worker thread, while Update
        /// reads and clears the flag on Unity's main thread.
        /// </summary>
        private volatile bool _reloadRequested;

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            // TrapPrefab.FindFile looks here, and in its Assets subfolder, before searching the
            // whole plugins tree.
            PluginDir = Path.GetDirectoryName(Info.Location);

            // ===== Catching =====
            SecondsPerFish = Config.Bind("1 - Catching", "Seconds Per Fish", 180f,
                new ConfigDescription("How long each Raw Fish takes to catch (180 = 3 minutes).",
                    new AcceptableValueRange<float>(10f, 3600f)));
            // Values outside the AcceptableValueRange, here 1 to 100, are clamped by BepInEx
            // rather than rejected.
            MaxFish = Config.Bind("1 - Catching", "Trap Capacity", 10,
                new ConfigDescription("How many Raw Fish a trap holds. A full trap stops catching until it is emptied.",
                    new AcceptableValueRange<int>(1, 100)));
            CatchUpWhileAway = Config.Bind("1 - Catching", "Catch While Away", true,
                "On: traps keep catching while nobody is nearby (like bee hives), and catch up when you return. " +
                "Off: traps only catch while their area is loaded.");
            ItemPrefab = Config.Bind("1 - Catching", "Item Prefab", "FishRaw",
                "Prefab name of the item the trap produces. Leave as FishRaw for vanilla Raw Fish.");

            // ===== Placement =====
            // Both limits matter: one is sideways distance to water, the other is height above it.
            MaxWaterDistance = Config.Bind("2 - Placement", "Max Distance From Water", 0.25f,
                new ConfigDescription("How close (sideways, in metres) the trap must be to water to be placed.",
                    new AcceptableValueRange<float>(0f, 5f)));
            MaxHeightAboveWater = Config.Bind("2 - Placement", "Max Height Above Water", 0.25f,
                new ConfigDescription("How far above the water surface the trap's base may be. Raise this (to ~1.5) to allow placing traps on docks.",
                    new AcceptableValueRange<float>(0f, 5f)));

            // ===== Building =====
            Recipe = Config.Bind("3 - Building", "Recipe", "Wood:6, LeatherScraps:10",
                "Build cost as ItemPrefab:Amount pairs, comma-separated.");
            CraftingStationName = Config.Bind("3 - Building", "Crafting Station", "piece_workbench",
                "Prefab name of the station that must be nearby to build the trap. Leave empty for none.");

            // ===== Server =====
            EnforceServerConfig = Config.Bind("4 - Server", "Enforce Server Settings", true,
                "SERVER ONLY. Sends the server's settings to every player who joins, so catch rate, capacity, " +
                "placement rules and build cost are the same for everyone.");

            // ===== apply live =====
            Recipe.SettingChanged += (_, __) => OnSettingsChanged();
            CraftingStationName.SettingChanged += (_, __) => OnSettingsChanged();
            SecondsPerFish.SettingChanged += (_, __) => OnSettingsChanged();
            MaxFish.SettingChanged += (_, __) => OnSettingsChanged();
            CatchUpWhileAway.SettingChanged += (_, __) => OnSettingsChanged();
            ItemPrefab.SettingChanged += (_, __) => OnSettingsChanged();
            MaxWaterDistance.SettingChanged += (_, __) => OnSettingsChanged();
            MaxHeightAboveWater.SettingChanged += (_, __) => OnSettingsChanged();

            // The GUID is the Harmony id, which lets UnpatchSelf remove only these patches.
            // Patching comes after Log is set because TryPatch logs through it.
            _harmony = new Harmony(ModGuid);
            Patches.ApplyAll(_harmony);
            SetupConfigWatcher();
            Log.LogInfo($"{ModName} {ModVersion} loaded.");
        }

        /// <summary>
        /// Safe to call before any scene loads, because ApplyRecipe returns early while
        /// TrapPrefab.Prefab is still null.
        /// </summary>
        internal static void OnSettingsChanged()
        {
            TrapPrefab.ApplyRecipe();
            ConfigSync.BroadcastIfServer();
        }

        private void Update()
        {
            if (!_reloadRequested) return;
            // The flag is cleared before reloading, so a burst of file events in one frame gives a
            // single reload, while an event that arrives mid-reload queues another.
            _reloadRequested = false;
            try { Config.Reload(); Log.LogInfo("Config reloaded from disk."); }
            catch (Exception e) { Log.LogWarning($"Could not reload config: {e.Message}"); }
            // Runs even when the reload throws, reapplying whatever values Config currently holds.
            OnSettingsChanged();
        }

        private void SetupConfigWatcher()
        {
            try
            {
                // Filtering on the config file's own name keeps writes to other files in the
                // config folder from triggering reloads.
                _watcher = new FileSystemWatcher(Paths.ConfigPath,
                    Path.GetFileName(Config.ConfigFilePath));
                _watcher.Changed += (_, __) => _reloadRequested = true;
                // Created and Renamed are watched too, so a save that replaces the file instead of
                // writing into it is still caught.
                _watcher.Created += (_, __) => _reloadRequested = true;
                _watcher.Renamed += (_, __) => _reloadRequested = true;
                _watcher.EnableRaisingEvents = true;
            }
            catch (Exception e) { Log.LogWarning($"Config watcher unavailable ({e.Message}); edits apply on restart."); }
        }

        private void OnDestroy()
        {
            // Disposing first stops any further reload requests before the patches are removed.
            _watcher?.Dispose();
            _harmony?.UnpatchSelf();
        }
    }
}
