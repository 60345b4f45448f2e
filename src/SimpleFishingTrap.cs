/*
 * Lets players build a trap that fills with fish over time, keeps its state on the networked
 * object, and loads the trap's model and textures from files at runtime. ConfigSync decides which
 * settings apply: while a server package is held it uses the server's values, and otherwise the
 * local config. FishTrap's owner adds fish from elapsed server time on a repeating tick. Any
 * client asks the owner to empty the trap, and the owner sends the count back to the player who
 * asked. ObjModel parses an .obj file into one mesh per object or group, and builds a material
 * from the albedo and normal images.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace SimpleFishingTrap
{
    // Server → client settings sync: the server sends its settings to each joining player and on changes.
    internal static class ConfigSync
    {
        /// <summary>
        /// Registered for each new connection and invoked by both send paths, so every side must
        /// use this exact name.
        /// </summary>
        private const string RpcName = "SimpleFishingTrap_SyncConfig";
        /// <summary>
        /// Written as the first int of each package; RPC_Receive drops any package whose first int
        /// differs. Raise it whenever the field list in Build changes.
        /// </summary>
        private const int PackageVersion = 1;

        /// <summary>
        /// These fields only count once HasServerConfig is true. RPC_Receive fills them in the same
        /// order that Build writes them.
        /// </summary>
        private static float _secondsPerFish;
        private static int _maxFish;
        private static bool _catchUp;
        private static string _itemPrefab;
        private static float _maxDistance;
        private static float _maxHeight;
        private static string _recipe;
        private static string _station;

        /// <summary>
        /// Set only after every field of a package has been read. Cleared when the network object
        /// is destroyed.
        /// </summary>
        internal static bool HasServerConfig { get; private set; }

        // Effective values: server's while a synced package is held, local config otherwise.
        internal static float SecondsPerFish => Math.Max(1f, HasServerConfig ? _secondsPerFish : Plugin.SecondsPerFish.Value);
        /// <summary>
        /// SecondsPerFish above is floored at 1 so Advance never divides by zero, and MaxFish is
        /// floored at 1 so UpdateFishVisuals never divides by zero. A configured 0 for either
        /// becomes 1.
        /// </summary>
        internal static int MaxFish => Math.Max(1, HasServerConfig ? _maxFish : Plugin.MaxFish.Value);
        internal static bool CatchUpWhileAway => HasServerConfig ? _catchUp : Plugin.CatchUpWhileAway.Value;
        internal static string ItemPrefab => HasServerConfig ? _itemPrefab : Plugin.ItemPrefab.Value;
        internal static float MaxWaterDistance => HasServerConfig ? _maxDistance : Plugin.MaxWaterDistance.Value;
        internal static float MaxHeightAboveWater => HasServerConfig ? _maxHeight : Plugin.MaxHeightAboveWater.Value;
        internal static string Recipe => HasServerConfig ? _recipe : Plugin.Recipe.Value;
        internal static string CraftingStation => HasServerConfig ? _station : Plugin.CraftingStationName.Value;

        // Registers the receiving RPC on every new peer connection.
        internal static void OnNewConnection_Postfix(ZNetPeer peer)
        {
            // Registered on every connection, the server's own too. The receiving handler ignores
            // packages on the server itself.
            try { peer?.m_rpc?.Register<ZPackage>(RpcName, RPC_Receive); }
            catch (Exception ex) { Plugin.Log.LogWarning("Could not register sync RPC: " + ex.Message); }
        }

        // Sends the server's settings to a joining player.
        internal static void RPC_PeerInfo_Postfix(ZNet __instance, ZRpc rpc)
        {
            // Only a server with enforcement switched on sends anything. Clients reach this
            // postfix and do nothing.
            if (__instance != null && rpc != null && __instance.IsServer() && Plugin.EnforceServerConfig.Value)
            {
                try { rpc.Invoke(RpcName, new object[] { Build() }); }
                catch (Exception ex) { Plugin.Log.LogWarning("Could not send settings to joining player: " + ex.Message); }
            }
        }

        // Forget server settings when leaving a world so single player uses local config again.
        internal static void ZNet_OnDestroy_Postfix()
        {
            // Returns early when nothing was synced, so leaving a world that never sent settings
            // doesn't reapply the recipe.
            if (!HasServerConfig) return;
            HasServerConfig = false;
            // The flag is cleared before this call, so every property read from now on gives local
            // values.
            TrapPrefab.ApplyRecipe();
            Plugin.Log.LogInfo("Left server; using local settings again.");
        }

        // Pushes the server's settings to all connected clients.
        internal static void BroadcastIfServer()
        {
            ZNet zn = ZNet.instance;
            if (zn == null || !zn.IsServer() || !Plugin.EnforceServerConfig.Value) return;
            foreach (ZNetPeer peer in zn.GetPeers())
            {
                if (peer?.m_rpc == null) continue;
                // Each peer gets a newly built package. A failure on one peer is logged and the
                // loop goes on to the others.
                try { peer.m_rpc.Invoke(RpcName, new object[] { Build() }); }
                catch (Exception ex) { Plugin.Log.LogWarning("Sync to a peer failed: " + ex.Message); }
            }
        }

        /// <summary>
        /// The write order is the wire format: int version, float, int, bool, string, float, float,
        /// string, string. Raw config values are sent, and the receiver's properties apply the
        /// 1-second and 1-fish floors. Null strings are replaced so a string is written in every
        /// slot.
        /// </summary>
        private static ZPackage Build()
        {
            var p = new ZPackage();
            p.Write(PackageVersion);
            p.Write(Plugin.SecondsPerFish.Value);
            p.Write(Plugin.MaxFish.Value);
            p.Write(Plugin.CatchUpWhileAway.Value);
            p.Write(Plugin.ItemPrefab.Value ?? "FishRaw");
            p.Write(Plugin.MaxWaterDistance.Value);
            p.Write(Plugin.MaxHeightAboveWater.Value);
            p.Write(Plugin.Recipe.Value ?? "");
            p.Write(Plugin.CraftingStationName.Value ?? "");
            return p;
        }

        private static void RPC_Receive(ZRpc rpc, ZPackage p)
        {
            // Also returns when there is no network instance, so a package arriving without one is
            // ignored.
            if (ZNet.instance == null || ZNet.instance.IsServer()) return; // servers already know
            try
            {
                int version = p.ReadInt();
                // Returns before any field is touched, so a package from an earlier session that
                // was already accepted stays in use.
                if (version != PackageVersion)
                {
                    Plugin.Log.LogWarning($"Server settings format v{version}, expected v{PackageVersion}. " +
                                          "Update the mod to match the server. Using local settings.");
                    return;
                }
                // If a read throws part way, the catch leaves HasServerConfig as it was, but
                // fields read before the failure are already overwritten.
                _secondsPerFish = p.ReadSingle();
                _maxFish = p.ReadInt();
                _catchUp = p.ReadBool();
                _itemPrefab = p.ReadString();
                _maxDistance = p.ReadSingle();
                _maxHeight = p.ReadSingle();
                _recipe = p.ReadString();
                _station = p.ReadString();
                HasServerConfig = true;
                // Runs after the flag is set, so the properties now return the server's recipe and
                // station.
                TrapPrefab.ApplyRecipe();
                Plugin.Log.LogInfo("Using server settings for Simple Fishing Trap.");
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Bad settings package from server: " + ex.Message); }
        }
    }

    /// <summary>
    /// Trap behaviour on the placed piece. Count, progress and last-update time live in the ZDO, so
    /// they persist and are shared. Only the owner changes them in Advance and RPC_Extract, and
    /// every client reads them for hover text and visuals.
    /// </summary>
    public class FishTrap : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Renaming any of these keys makes existing traps read the defaults: count 0, progress 0,
        /// last time 0.
        /// </summary>
        private const string KeyCount = "sft_count";
        private const string KeyProgress = "sft_progress";
        private const string KeyLastTime = "sft_last";
        /// <summary>
        /// Both RPCs are registered in Awake and only on objects that have a ZDO.
        /// </summary>
        private const string RpcExtract = "SFT_Extract";
        private const string RpcGive = "SFT_Give";
        /// <summary>
        /// The interval for InvokeRepeating. Advance measures real elapsed time, so this sets how
        /// often fish are checked for, not how fast they come.
        /// </summary>
        private const float TickSeconds = 2f;
        // With catch-up while away switched off, at most this many seconds count per tick.
        private const float MaxCatchUpWhenDisabled = 10f;

        private ZNetView _nview;
        private Piece _piece;

        // Child objects whose name starts with "FishVisual", sorted by name; the visible count tracks the stored fish.
        private List<GameObject> _fishVisuals;

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            _piece = GetComponent<Piece>();
            // Without a ZDO no RPCs are registered and Tick is never scheduled, so the object
            // stays inert.
            if (_nview == null || _nview.GetZDO() == null) return;

            _nview.Register(RpcExtract, RPC_Extract);
            _nview.Register<int>(RpcGive, RPC_Give);

            // The true argument includes inactive children, which matters because
            // UpdateFishVisuals hides them. Names are compared ordinally, so "FishVisual10" sorts
            // before "FishVisual2".
            _fishVisuals = GetComponentsInChildren<Transform>(true)
                .Where(t => t.name.StartsWith("FishVisual", StringComparison.OrdinalIgnoreCase))
                .Select(t => t.gameObject)
                .OrderBy(g => g.name, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // The random first delay of 0.5–2 s keeps many traps loaded together from ticking on
            // the same frame.
            InvokeRepeating(nameof(Tick), UnityEngine.Random.Range(0.5f, 2f), TickSeconds);
        }

        private bool Valid => _nview != null && _nview.IsValid();
        /// <summary>
        /// Both accessors read 0 when the view isn't valid, so hover text and visuals fall back to
        /// an empty trap.
        /// </summary>
        private int Count => Valid ? _nview.GetZDO().GetInt(KeyCount, 0) : 0;
        private float Progress => Valid ? _nview.GetZDO().GetFloat(KeyProgress, 0f) : 0f;

        private void Tick()
        {
            if (!Valid) return;
            // Only the owner writes to the ZDO. Every client refreshes its visuals from the synced
            // count.
            if (_nview.IsOwner()) Advance();
            UpdateFishVisuals();
        }

        // Runs on the ZDO owner. Absolute server-time ticks give correct catch-up while players are away.
        private void Advance()
        {
            ZDO zdo = _nview.GetZDO();
            long now = ZNet.instance.GetTime().Ticks;
            long last = zdo.GetLong(KeyLastTime, 0L);
            // The new time is stored before the early return, so the first pass only seeds the
            // timestamp and adds no fish.
            zdo.Set(KeyLastTime, now);
            if (last == 0L) return; // first pass after the ZDO is created

            // ZNet time ticks are 100 ns units. The Max guard turns a clock that went backwards
            // into 0 elapsed seconds instead of negative progress.
            float elapsed = (float)TimeSpan.FromTicks(Math.Max(0L, now - last)).TotalSeconds;
            // For example, if the owner has been away for 3600 s and catch-up is off, only 10 s
            // are counted.
            if (!ConfigSync.CatchUpWhileAway) elapsed = Math.Min(elapsed, MaxCatchUpWhenDisabled);

            int maxFish = ConfigSync.MaxFish;
            int count = zdo.GetInt(KeyCount, 0);
            if (count >= maxFish)
            {
                // Full (e.g. after a capacity cut): don't jump ahead the instant room opens —
                // fish come one interval at a time from the next collection.
                if (zdo.GetFloat(KeyProgress, 0f) != 0f) zdo.Set(KeyProgress, 0f);
                return;
            }

            float spf = ConfigSync.SecondsPerFish;
            float progress = zdo.GetFloat(KeyProgress, 0f) + elapsed;
            // Example with spf 60: stored progress 50 plus elapsed 130 gives 180, so 3 fish are
            // produced and 0 s is left over. Progress 59 plus 2 gives 61, so 1 fish is produced
            // and 1 s is carried over.
            int produced = (int)(progress / spf);
            if (produced > 0)
            {
                // Example with max 10 and count 9: producing 3 fish gives count 10, and the extra
                // 2 are discarded along with their progress.
                count = Math.Min(maxFish, count + produced);
                progress -= produced * spf;
                if (count >= maxFish) progress = 0f; // full: start building the next fish from zero
                zdo.Set(KeyCount, count);
            }
            // Written on every pass, even when no fish were produced, so partial time carries over
            // to the next tick.
            zdo.Set(KeyProgress, progress);
        }

        // Shows a share of the fish visuals matching how full the trap is.
        private void UpdateFishVisuals()
        {
            if (_fishVisuals == null || _fishVisuals.Count == 0) return;
            int max = ConfigSync.MaxFish;
            // Example with 4 visuals and max 10: count 3 gives ceil(4 × 0.3) = 2 shown, and count
            // 1 gives ceil(0.4) = 1, so any fish shows at least one. A count above max is clamped,
            // so all visuals show.
            int shown = Count <= 0 ? 0 : Mathf.CeilToInt(_fishVisuals.Count * Mathf.Clamp01((float)Count / max));
            for (int i = 0; i < _fishVisuals.Count; i++)
                if (_fishVisuals[i] != null && _fishVisuals[i].activeSelf != (i < shown))
                    _fishVisuals[i].SetActive(i < shown);
        }

        // ---- Hover / interaction ----------------------------------------------------------------

        public string GetHoverName() => _piece != null ? _piece.m_name : "Simple Fishing Trap";

        /// <summary>
        /// No extra offset is added to the hover position.
        /// </summary>
        public float GetHoverOffset() => 0f;

        public string GetHoverText()
        {
            if (!Valid) return "";
            int count = Count;
            int max = ConfigSync.MaxFish;
            string txt = $"{GetHoverName()}\nRaw Fish: {count}/{max}";
            if (count >= max)
            {
                txt += "\n<color=orange>Full — empty it to keep catching</color>";
            }
            else
            {
                // On clients that aren't the owner, Progress is the last synced value, so the time
                // shown is approximate. Example with spf 300 and progress 125: 175 s are left,
                // shown as "2:55".
                float remaining = Mathf.Max(0f, ConfigSync.SecondsPerFish - Progress);
                TimeSpan ts = TimeSpan.FromSeconds(remaining);
                // The minutes are truncated TotalMinutes, not wrapped, so 90 minutes shows as
                // "90:00".
                txt += $"\n<color=#a0a0a0>Next fish in ~{(int)ts.TotalMinutes}:{ts.Seconds:00}</color>";
            }
            if (count > 0) txt += "\n[<color=yellow><b>$KEY_Use</b></color>] Collect";
            return Loc.Localize(txt);
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Held presses aren't handled, and returning false leaves them unconsumed.
            if (hold || !Valid) return false;
            // Access is denied when CheckAccess fails, and the interaction still counts as
            // handled.
            if (!PrivateArea.CheckAccess(transform.position, 0f, true, false)) return true;
            // This check uses the synced count only to show a message. RPC_Extract checks the
            // count again on the owner.
            if (Count <= 0)
            {
                user.Message(MessageHud.MessageType.Center, "The trap is empty");
                return true;
            }
            // RPC_Extract acts only on the ZDO owner, which reads the count, resets it and replies
            // to the peer that sent this.
            _nview.InvokeRPC(RpcExtract);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

        // Owner: take the stored fish, reset the pool, hand the count to the instigator.
        private void RPC_Extract(long sender)
        {
            if (!Valid || !_nview.IsOwner()) return;
            ZDO zdo = _nview.GetZDO();
            int count = zdo.GetInt(KeyCount, 0);
            if (count <= 0) return;
            zdo.Set(KeyCount, 0);
            zdo.Set(KeyProgress, 0f);
            zdo.Set(KeyLastTime, ZNet.instance.GetTime().Ticks);
            UpdateFishVisuals();
            // The reply goes to the sender id only, so just the player who asked receives the
            // items.
            _nview.InvokeRPC(sender, RpcGive, count);
        }

        /// <summary>
        /// Runs on the collecting player's client and adds items to that client's local player.
        /// </summary>
        private void RPC_Give(long sender, int count)
        {
            Player player = Player.m_localPlayer;
            if (player == null || count <= 0) return;

            GameObject prefab = TrapPrefab.Find(ConfigSync.ItemPrefab);
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null)
            {
                Plugin.Log.LogError($"Item prefab '{ConfigSync.ItemPrefab}' not found — {count} fish lost.");
                return;
            }

            Inventory inv = player.GetInventory();
            // The floor of 1 ends the loop even if the stack size is 0. Example with count 25 and
            // maxStack 20: a stack of 20 is added, then a stack of 5.
            int maxStack = Math.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
            int remaining = count;
            bool overflowed = false;
            while (remaining > 0)
            {
                int take = Math.Min(remaining, maxStack);
                // Each stack is a fresh clone so stacks don't share item data.
                ItemDrop.ItemData item = drop.m_itemData.Clone();
                item.m_stack = take;
                item.m_dropPrefab = prefab;
                if (inv.CanAddItem(item, -1)) inv.AddItem(item);
                else
                {
                    // A stack that doesn't fit is dropped 0.5 units in front of the player and 1
                    // unit up, and the loop goes on with the next stack.
                    Vector3 at = player.transform.position + player.transform.forward * 0.5f + Vector3.up;
                    ItemDrop.DropItem(item, take, at, Quaternion.identity);
                    overflowed = true;
                }
                remaining -= take;
            }

            string name = Loc.Localize(drop.m_itemData.m_shared.m_name);
            player.Message(MessageHud.MessageType.TopLeft, $"Collected {name} x{count}", 0,
                drop.m_itemData.GetIcon());
            if (overflowed)
                player.Message(MessageHud.MessageType.Center, "Inventory full — some fish dropped at your feet");
        }
    }

    // Loads the trap model from a Wavefront .obj file.
    internal static class ObjModel
    {
        /// <summary>
        /// File names that TrapPrefab.FindFile looks up. LoadTexture returns null when the lookup
        /// gives null.
        /// </summary>
        internal const string ObjFile = "SimpleFishingTrap.obj";
        internal const string AlbedoFile = "SimpleFishingTrap_Albedo.png";
        internal const string NormalFile = "SimpleFishingTrap_Normal.png";
        internal const string IconFile = "SimpleFishingTrap_Icon.png";

        /// <summary>
        /// Corners holds [position, uv, normal] indices, 0-based, with -1 for a missing part. Each
        /// group of three entries is one triangle.
        /// </summary>
        private class ObjObject
        {
            public string Name;
            public readonly List<int[]> Corners = new List<int[]>(); // f-vertex refs, triangle-fan splits already applied
        }

        // Returns a holder with the visual object(s) and, if present, collider box(es), or null on failure.
        internal static GameObject Load(string objPath, Material baseMaterial, Transform holder)
        {
            try
            {
                List<ObjObject> objects = Parse(objPath, out List<Vector3> positions, out List<Vector2> uvs, out List<Vector3> normals);
                if (objects.Count == 0)
                {
                    Plugin.Log.LogWarning("'" + objPath + "' has no faces.");
                    return null;
                }

                // All visual objects share this one instance. Collider objects get no renderer,
                // and their mesh is used only for its bounds.
                Material material = MakeMaterial(baseMaterial); // one shared material across objects
                var root = new GameObject(TrapPrefab.ModelAssetName);
                root.transform.SetParent(holder, false);
                bool hasCollider = false;

                foreach (ObjObject o in objects)
                {
                    Mesh mesh = BuildMesh(o, positions, uvs, normals);
                    if (mesh == null) continue;

                    var go = new GameObject(o.Name);
                    go.transform.SetParent(root.transform, false);
                    // For example, an object "ColliderBase" becomes a BoxCollider whose center and
                    // size come from its mesh bounds, and it is not drawn.
                    if (o.Name.StartsWith("Collider", StringComparison.OrdinalIgnoreCase))
                    {
                        // Objects named Collider* become box colliders fitted to their bounds.
                        var col = go.AddComponent<BoxCollider>();
                        col.center = mesh.bounds.center;
                        col.size = mesh.bounds.size;
                        hasCollider = true;
                    }
                    else
                    {
                        go.AddComponent<MeshFilter>().sharedMesh = mesh;
                        var mr = go.AddComponent<MeshRenderer>();
                        mr.sharedMaterial = material;
                        mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                        mr.receiveShadows = true;
                    }
                }

                if (!hasCollider) Plugin.Log.LogInfo("OBJ has no 'Collider' object; a box will be fitted around the mesh.");
                Plugin.Log.LogInfo($"Loaded OBJ model ({objects.Count} object(s), {positions.Count} vertices).");
                return root;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"Failed to load '{objPath}': {ex}");
                return null;
            }
        }

        /// <summary>
        /// Reads the file in one pass. Positions, UVs and normals are file-wide lists that every
        /// object indexes into, as .obj requires. X is negated to move from .obj's right-handed
        /// axes to Unity's left-handed ones. That mirroring flips triangle winding, which is why
        /// the face corners are stored in reverse.
        /// </summary>
        private static List<ObjObject> Parse(string path, out List<Vector3> positions, out List<Vector2> uvs,
            out List<Vector3> normals)
        {
            positions = new List<Vector3>();
            uvs = new List<Vector2>();
            normals = new List<Vector3>();
            var objects = new List<ObjObject>();
            ObjObject current = null;
            var inv = System.Globalization.CultureInfo.InvariantCulture;

            // Faces that come before any "o" or "g" line go into an object named "Mesh".
            void EnsureObject()
            {
                if (current == null)
                {
                    current = new ObjObject { Name = "Mesh" };
                    objects.Add(current);
                }
            }

            foreach (string line in File.ReadAllLines(path))
            {
                string l = line.Trim();
                // Lines whose first token isn't matched below, such as mtllib, usemtl or s, fall
                // through the switch and are ignored.
                if (l.Length == 0 || l[0] == '#') continue;
                var t = l.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);

                switch (t[0])
                {
                    case "v":
                        positions.Add(new Vector3(-float.Parse(t[1], inv), float.Parse(t[2], inv),
                            float.Parse(t[3], inv)));
                        break;
                    case "vt":
                        // A "vt" line with only u gets v = 0.
                        uvs.Add(new Vector2(float.Parse(t[1], inv), t.Length > 2 ? float.Parse(t[2], inv) : 0f));
                        break;
                    case "vn":
                        normals.Add(new Vector3(-float.Parse(t[1], inv), float.Parse(t[2], inv),
                            float.Parse(t[3], inv)));
                        break;
                    case "o":
                    case "g":
                        // Every "o" or "g" line starts a new object, so a repeated name gives
                        // separate objects. Name tokens are joined again with single spaces.
                        current = new ObjObject { Name = t.Length > 1 ? string.Join(" ", t, 1, t.Length - 1) : "Mesh" };
                        objects.Add(current);
                        break;
                    case "f":
                        EnsureObject();
                        var corners = new List<int[]>();
                        for (int i = 1; i < t.Length; i++)
                            corners.Add(ParseCorner(t[i], positions.Count, uvs.Count, normals.Count));
                        // For a quad a b c d the triangles stored are (a, c, b) and (a, d, c). The
                        // reversed order undoes the winding flip caused by negating X.
                        for (int i = 1; i + 1 < corners.Count; i++) // triangle fan, handles quads and n-gons
                        {
                            current.Corners.Add(corners[0]);
                            current.Corners.Add(corners[i + 1]);
                            current.Corners.Add(corners[i]);
                        }
                        break;
                }
            }
            // Removes objects that ended up with no faces, such as a group line with nothing under
            // it.
            objects.RemoveAll(o => o.Corners.Count == 0);
            return objects;
        }

        /// <summary>
        /// Accepts the forms "v", "v/vt", "v//vn" and "v/vt/vn". A missing or empty part becomes
        /// -1.
        /// </summary>
        private static int[] ParseCorner(string token, int vCount, int vtCount, int vnCount)
        {
            string[] p = token.Split('/');
            return new[] { Index(p, 0, vCount), Index(p, 1, vtCount), Index(p, 2, vnCount) };
        }

        private static int Index(string[] s, int i, int count)
        {
            if (i >= s.Length || s[i].Length == 0) return -1;
            int v = int.Parse(s[i], System.Globalization.CultureInfo.InvariantCulture);
            // Example with 8 elements read: "3" gives 2, and "-1" gives 7, the last one.
            return v > 0 ? v - 1 : count + v; // OBJ is 1-based; negative values are relative to the end
        }

        /// <summary>
        /// A single corner shared by several triangles maps to just one vertex, while the same
        /// position with a different UV or normal gets its own vertex, which keeps UV seams.
        /// </summary>
        private static Mesh BuildMesh(ObjObject o, List<Vector3> pos, List<Vector2> uv, List<Vector3> nrm)
        {
            var vertices = new List<Vector3>();
            var uvs = new List<Vector2>();
            var normals = new List<Vector3>();
            var indices = new List<int>();
            var map = new Dictionary<string, int>(); // one vertex per (position, uv, normal) triple
            bool hasNormals = true;

            foreach (int[] c in o.Corners)
            {
                string key = c[0] + "/" + c[1] + "/" + c[2];
                if (!map.TryGetValue(key, out int index))
                {
                    index = vertices.Count;
                    map[key] = index;
                    vertices.Add(pos[c[0]]);
                    uvs.Add(c[1] >= 0 ? uv[c[1]] : Vector2.zero);
                    if (c[2] >= 0) normals.Add(nrm[c[2]]);
                    else { normals.Add(Vector3.up); hasNormals = false; }
                }
                indices.Add(index);
            }
            if (vertices.Count == 0) return null;

            var mesh = new Mesh { name = o.Name };
            // 16-bit indices can't address more than 65535 vertices, so larger meshes switch to
            // 32-bit indices.
            if (vertices.Count > 65000)
                mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.SetVertices(vertices);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(indices, 0);
            if (hasNormals) mesh.SetNormals(normals);
            else mesh.RecalculateNormals();
            // Tangents are computed after normals are settled. The normal map needs them.
            mesh.RecalculateTangents();
            mesh.RecalculateBounds();
            return mesh;
        }

        private static Material MakeMaterial(Material baseMaterial)
        {
            // Prefer a plain Unity shader with the albedo and normal maps; otherwise copy the chest
            // material and clear its extra maps so only the trap's textures show.
            Shader standard = null;
            // The first shader found in this order wins.
            foreach (string name in new[] { "Standard", "Legacy Shaders/Diffuse", "Diffuse", "Mobile/Diffuse" })
            {
                standard = Shader.Find(name);
                if (standard != null) break;
            }

            if (standard != null)
            {
                var m = new Material(standard)
                {
                    name = "SimpleFishingTrap_Mat"
                };
                var albedo = LoadTexture(TrapPrefab.FindFile(AlbedoFile), false);
                if (albedo != null) m.mainTexture = albedo;
                else Plugin.Log.LogWarning("'" + AlbedoFile + "' not found — model will be untextured.");
                m.color = Color.white;
                // Metallic 0 and glossiness 0.1 give a matte surface.
                if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0f);
                if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 0.1f);

                // Normal maps are loaded linear, not sRGB, because their channels hold directions,
                // not colours.
                var normal = LoadTexture(TrapPrefab.FindFile(NormalFile), true);
                if (normal != null && m.HasProperty("_BumpMap"))
                {
                    m.SetTexture("_BumpMap", normal);
                    // The Standard shader samples _BumpMap only while this keyword is enabled.
                    m.EnableKeyword("_NORMALMAP");
                }

                Plugin.Log.LogInfo("Trap material uses shader '" + standard.name + "'.");
                return m;
            }

            Plugin.Log.LogWarning("No plain Unity shader found; falling back to a copy of the chest material.");
            // With no base material, the game's "Custom/Piece" shader is used directly.
            var mat = baseMaterial != null ? new Material(baseMaterial) : new Material(Shader.Find("Custom/Piece"));
            mat.name = "SimpleFishingTrap_Mat";
            if (mat.HasProperty("_Color")) mat.SetColor("_Color", Color.white);

            var mainTex = LoadTexture(TrapPrefab.FindFile(AlbedoFile), false);
            if (mainTex != null && mat.HasProperty("_MainTex")) mat.SetTexture("_MainTex", mainTex);
            else if (mainTex == null) Plugin.Log.LogWarning("'" + AlbedoFile + "' not found — model will be untextured.");

            var normalTex = LoadTexture(TrapPrefab.FindFile(NormalFile), true);
            if (mat.HasProperty("_BumpMap"))
            {
                // Set even when normalTex is null, so a missing file clears the copied normal map
                // instead of leaving it in place.
                mat.SetTexture("_BumpMap", normalTex);
                if (normalTex != null) mat.EnableKeyword("_NORMALMAP");
            }

            string[] texNames;
            // If listing texture properties throws, only the two main slots are logged and reset.
            try { texNames = mat.GetTexturePropertyNames(); }
            catch { texNames = new[] { "_MainTex", "_BumpMap" }; }
            var sb = new System.Text.StringBuilder();
            foreach (string prop in texNames)
            {
                if (!mat.HasProperty(prop)) continue;
                var tex = mat.GetTexture(prop);
                // Logs each slot before the reset. Tiling and offset are then reset for the main
                // and normal slots only.
                sb.Append($"\n  {prop}: {(tex != null ? tex.name : "none")}, tiling {mat.GetTextureScale(prop)}, offset {mat.GetTextureOffset(prop)}");
                if (prop == "_MainTex" || prop == "_BumpMap")
                {
                    mat.SetTextureScale(prop, Vector2.one);
                    mat.SetTextureOffset(prop, Vector2.zero);
                }
            }
            Plugin.Log.LogInfo($"Trap material shader '{mat.shader.name}', texture slots before reset:{sb}");

            // Clears the copied maps so that only the trap's own textures show.
            foreach (string extra in new[] { "_MetallicGlossMap", "_EmissionMap", "_OcclusionMap", "_DetailAlbedoMap" })
                if (mat.HasProperty(extra)) mat.SetTexture(extra, null);
            if (mat.HasProperty("_Metallic")) mat.SetFloat("_Metallic", 0f);
            if (mat.HasProperty("_Glossiness")) mat.SetFloat("_Glossiness", 0.1f);
            if (mat.HasProperty("_EmissionColor")) mat.SetColor("_EmissionColor", Color.black);
            mat.DisableKeyword("_EMISSION");
            mat.DisableKeyword("_METALLICGLOSSMAP");
            return mat;
        }

        // Runtime image loading via UnityEngine.ImageConversion.LoadImage, resolved by reflection
        // so no direct reference to UnityEngine.ImageConversionModule is needed.
        private static System.Reflection.MethodInfo _loadImage;
        private static Texture2D LoadTexture(string path, bool linear)
        {
            if (path == null) return null;
            try
            {
                // The 2×2 size is only a placeholder, because LoadImage replaces size and data.
                // The true argument asks for mipmaps, and linear picks the colour space.
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear);
                // A false result returns null, and the caller then warns or falls back.
                if (!LoadImage(tex, File.ReadAllBytes(path))) { Plugin.Log.LogWarning("Couldn't read image '" + path + "'."); return null; }
                tex.name = Path.GetFileNameWithoutExtension(path);
                tex.wrapMode = TextureWrapMode.Repeat;
                tex.filterMode = FilterMode.Trilinear;
                tex.anisoLevel = 4;
                return tex;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Couldn't load texture '" + path + "': " + ex.Message);
                return null;
            }
        }

        private static bool LoadImage(Texture2D tex, byte[] data)
        {
            if (_loadImage == null)
            {
                var ext = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule");
                _loadImage = ext?.GetMethod("LoadImage", new[] { typeof(Texture2D), typeof(byte[]) });
                if (_loadImage == null)
                {
                    Plugin.Log.LogError("UnityEngine.ImageConversion.LoadImage not found — textures can't be loaded.");
                    return false;
                }
            }
            // ImageConversion.LoadImage is static, so the call is made with a null target.
            return (bool)_loadImage.Invoke(null, new object[] { tex, data });
        }

        /// <summary>
        /// Loads the image like a model texture, then builds a sprite over the whole image with a
        /// centred pivot, or returns null if loading fails.
        /// </summary>
        internal static Sprite LoadSprite(string path)
        {
            var tex = LoadTexture(path, false);
            if (tex == null) return null;
            // Clamp stops the sprite's edges from sampling the opposite side of the image.
            tex.wrapMode = TextureWrapMode.Clamp;
            return Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f));
        }
    }
}
