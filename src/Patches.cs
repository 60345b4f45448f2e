using System;
using System.Reflection;
using HarmonyLib;

namespace SimpleFishingTrap
{
    /// <summary>
    /// Harmony patches are applied by hand (<see cref="ApplyAll"/>) rather than with
    /// [HarmonyPatch] attributes, so that a target missing in a given Valheim version only
    /// disables that one feature. Attribute patching in bulk would throw on an unresolvable
    /// target and abort the whole mod.
    /// </summary>
    internal static class Patches
    {
        internal static void ApplyAll(Harmony h)
        {
            // Register the prefab when the scene loads.
            TryPatch(h, typeof(ZNetScene), new[] { "Awake" },
                Hook(typeof(Patches), nameof(ZNetScene_Awake_Prefix)));

            // Placement-range preview while holding the hammer (cosmetic).
            TryPatch(h, typeof(Player), new[] { "UpdatePlacementGhost" },
                postfix: Hook(typeof(Placement), nameof(Placement.UpdatePlacementGhost_Postfix)));

            // Block placing a trap that's out of water range.
            TryPatch(h, typeof(Player), new[] { "TryPlacePiece", "PlacePiece" },
                Hook(typeof(Placement), nameof(Placement.TryPlacePiece_Prefix)));

            // Config sync.
            TryPatch(h, typeof(ZNet), new[] { "OnNewConnection" },
                postfix: Hook(typeof(ConfigSync), nameof(ConfigSync.OnNewConnection_Postfix)));
            // Peer info arrives after the connection is set up, so this hook gives a second point
            // at which settings can reach a joining client.
            TryPatch(h, typeof(ZNet), new[] { "RPC_PeerInfo" },
                postfix: Hook(typeof(ConfigSync), nameof(ConfigSync.RPC_PeerInfo_Postfix)));
            TryPatch(h, typeof(ZNet), new[] { "OnDestroy" },
                postfix: Hook(typeof(ConfigSync), nameof(ConfigSync.ZNet_OnDestroy_Postfix)));
        }

        // Patch host for the Awake hook — kept as a real member purely so we can grab it
        // with nameof() for the HarmonyMethod constructor.
        private static void ZNetScene_Awake_Prefix(ZNetScene __instance)
        {
            // An exception here would escape into ZNetScene.Awake, so it is logged and swallowed
            // to let the scene finish loading.
            try { TrapPrefab.Register(__instance); }
            catch (Exception e) { Plugin.Log.LogError($"Failed to register Simple Fishing Trap: {e}"); }
        }

        /// <summary>
        /// AccessTools.Method returns null for an unknown name, and the HarmonyMethod then has
        /// nothing to run, so each name passed here must match an existing static hook.
        /// </summary>
        private static HarmonyMethod Hook(Type host, string name)
        {
            // All of our hook methods are statics with unique names, so a lookup by name
            // alone resolves them.
            return new HarmonyMethod(AccessTools.Method(host, name));
        }

        /// <summary>
        /// Names are tried in order and only the first one that resolves gets patched, so a list of
        /// alternatives never patches two methods.
        /// </summary>
        private static void TryPatch(Harmony h, Type type, string[] names,
                                     HarmonyMethod prefix = null, HarmonyMethod postfix = null)
        {
            foreach (string name in names)
            {
                MethodInfo method = AccessTools.Method(type, name);
                if (method == null) continue;
                try { h.Patch(method, prefix: prefix, postfix: postfix); }
                catch (Exception e) { Plugin.Log.LogError($"Failed to patch {type.Name}.{name}: {e.Message}"); }
                // Returning here, even after a failed Patch call, keeps the "could not find"
                // warning for targets that were never found.
                return;
            }
            Plugin.Log.LogWarning($"Could not find {type.Name}.{string.Join("/", names)} — that feature is disabled (a Valheim update probably renamed it).");
        }
    }
}
