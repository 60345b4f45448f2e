using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace SimpleFishingTrap
{
    /// <summary>
    /// Restricts placement to within a radius of water. This patches
    /// <c>Player.UpdatePlacementGhost</c> — the method that runs every frame while the build
    /// preview exists — to force the ghost into its "invalid" state whenever no water is
    /// within range. Paired with a prefix on the actual placement call, the ghost also
    /// refuses to commit.
    /// </summary>
    internal static class Placement
    {
        // cached once — called every frame while the hammer is out
        private static readonly FieldInfo GhostField =
            AccessTools.Field(typeof(Player), "m_placementGhost");
        private static readonly FieldInfo StatusField =
            AccessTools.Field(typeof(Player), "m_placementStatus");
        private static readonly MethodInfo SetGhostValid =
            AccessTools.Method(typeof(Player), "SetPlacementGhostValid");

        // resolved lazily from the status field's own enum type
        private static object _invalidStatus;
        private static object _validStatus;

        private const int RingSamples = 16;
        private const float MinWaterDepth = 0.05f; // how far below the water level the ground must be

        internal static bool IsOurs(GameObject go) =>
            go != null && go.name.StartsWith(TrapPrefab.PrefabName, System.StringComparison.Ordinal);

        /// <summary>True if a trap standing at <paramref name="pos"/> is close enough to water.</summary>
        internal static bool NearWater(Vector3 pos)
        {
            ZoneSystem zs = ZoneSystem.instance;
            // Before the zone system exists there is no water level to compare against, so
            // placement is allowed rather than blocked.
            if (zs == null) return true; // can't tell yet; let placement happen

            float water = zs.m_waterLevel;

            // The base has to actually be at the waterline, not on a cliff above it.
            if (pos.y - water > ConfigSync.MaxHeightAboveWater) return false;

            // Standing in water already counts.
            if (IsWater(zs, pos, water)) return true;

            // Otherwise look for water on rings around the spot, out to the configured distance.
            float range = ConfigSync.MaxWaterDistance;
            // With a distance of zero, only water directly under the spot counts.
            if (range <= 0f) return false;

            // The inner ring is checked before the outer one, so the search returns early for
            // water close by.
            foreach (float frac in new[] { 0.5f, 1f })
            {
                float r = range * frac;
                for (int i = 0; i < RingSamples; i++)
                {
                    // Sixteen samples spaced 2π/16 apart, one every 22.5 degrees. With a range of
                    // 0.25 the rings sit at radii 0.125 and 0.25.
                    float angle = i * Mathf.PI * 2f / RingSamples;
                    Vector3 p = new Vector3(pos.x + Mathf.Cos(angle) * r,
                                            pos.y,
                                            pos.z + Mathf.Sin(angle) * r);
                    if (IsWater(zs, p, water)) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Ground has to sit more than MinWaterDepth below the surface. Ground level with the water
        /// line does not count, so wet sand at the shore fails.
        /// </summary>
        private static bool IsWater(ZoneSystem zs, Vector3 p, float water) =>
            zs.GetGroundHeight(p) < water - MinWaterDepth;

        private static void EnsureStatusValues()
        {
            // The lookup runs once, and the cached invalid value marks that it has been done. If
            // the status field is missing, both values stay null.
            if (_invalidStatus != null || StatusField == null) return;
            // Enum type is resolved from the field's own declared type (a real Valheim type at
            // runtime) so we don't need to reference Valheim's enum name directly.
            System.Type t = StatusField.FieldType;
            _validStatus = System.Enum.Parse(t, "Valid");
            _invalidStatus = System.Enum.Parse(t, "Invalid");
        }

        /// <summary>Postfix: downgrade ghost status when a trap isn't near water.</summary>
        internal static void UpdatePlacementGhost_Postfix(Player __instance)
        {
            try
            {
                if (GhostField == null || StatusField == null) return;

                var ghost = GhostField.GetValue(__instance) as GameObject;
                if (!IsOurs(ghost)) return;

                EnsureStatusValues();
                // Only a ghost that is currently valid gets downgraded, which leaves every other
                // reason for invalidity in place.
                if (!object.Equals(StatusField.GetValue(__instance), _validStatus)) return; // already invalid, nothing to do

                if (!NearWater(ghost.transform.position))
                {
                    StatusField.SetValue(__instance, _invalidStatus);
                    // Setting the status alone does not recolour the ghost. This call updates the
                    // visual when the method exists.
                    SetGhostValid?.Invoke(__instance, new object[] { false });
                }
            }
            catch (System.Exception e) { Plugin.Log.LogDebug($"Placement check error: {e.Message}"); }
        }

        /// <summary>Prefix: refuse actual placement when the ghost is (still) not near water.</summary>
        internal static bool TryPlacePiece_Prefix(Player __instance, Piece __0, ref bool __result)
        {
            // The piece is the first argument whichever of the two patched placement methods is
            // hooked, so it is read by position as __0.
            if (__0 == null || !IsOurs(__0.gameObject)) return true; // not ours, continue normally

            var ghost = GhostField?.GetValue(__instance) as GameObject;
            // Without a ghost there is no position to test, so placement goes ahead.
            if (ghost == null || NearWater(ghost.transform.position)) return true; // fine, continue

            __instance.Message(MessageHud.MessageType.Center,
                $"Must be placed within {ConfigSync.MaxWaterDistance:0.##}m of water");
            // When the original is skipped, __result is what the caller sees, so it has to report
            // failure explicitly.
            __result = false;
            return false; // skip the original — nothing gets placed
        }
    }

    /// <summary>
    /// Localization lookup via reflection, so the helper compiles regardless of its exact
    /// members in a given Valheim version: <c>Localization.instance.Localize("$token")</c>.
    /// Used only for display strings; returns the input unchanged if nothing translates it.
    /// </summary>
    internal static class Loc
    {
        private static PropertyInfo _instance;
        private static MethodInfo _localize;
        private static bool _looked;

        internal static string Localize(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            try
            {
                // The flag is set before the lookup, so a failed lookup is never retried, and
                // later calls return the raw text.
                if (!_looked)
                {
                    _looked = true;
                    System.Type t = AccessTools.TypeByName("Localization");
                    _instance = t == null ? null : AccessTools.Property(t, "instance");
                    _localize = t == null ? null : AccessTools.Method(t, "Localize", new System.Type[] { typeof(string) });
                }
                object inst = _instance?.GetValue(null, null);
                if (inst != null && _localize != null)
                    return _localize.Invoke(inst, new object[] { text }) as string ?? text;
            }
            catch { /* fall through to the raw string */ }
            return text;
        }
    }
}
