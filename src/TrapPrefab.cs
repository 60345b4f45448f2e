using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace SimpleFishingTrap
{
    /// <summary>
    /// Clones the vanilla wooden chest as the trap's base and strips out the storage behaviour,
    /// leaving a free-standing buildable piece with a custom catch script attached. The prefab
    /// is registered with the scene and added to the Hammer's build table.
    /// </summary>
    internal static class TrapPrefab
    {
        internal const string PrefabName = "SimpleFishingTrap";
        private const string BasePrefabName = "piece_chest_wood";
        private const string HammerName = "Hammer";

        internal const string BundleFileName = "simplefishingtrap";
        internal const string ModelAssetName = "SimpleFishingTrap_Model";
        internal const string IconAssetName = "SimpleFishingTrap_Icon";

        internal static GameObject Prefab;

        private static GameObject _holder;
        private static AssetBundle _bundle;
        private static bool _bundleTried;

        // the live scene's prefab list, captured the first time we see one (see Find)
        private static List<GameObject> _sceneList;

        internal static void Register(ZNetScene scene)
        {
            if (scene?.m_prefabs == null) return;
            // The list is captured before Build runs, because Find needs it to locate the base
            // chest while Awake is still executing.
            _sceneList = scene.m_prefabs; // remember it for Find() — see below

            // The prefab is built only once. Later scene loads reuse it and only add it to the new
            // scene's list.
            if (Prefab == null) Prefab = Build();
            if (Prefab == null) return;

            // ZNetScene.m_prefabs is where networked objects are looked up by name, so the
            // trap has to be in it.
            if (!scene.m_prefabs.Contains(Prefab)) scene.m_prefabs.Add(Prefab);

            ItemDrop hammer = Find(HammerName)?.GetComponent<ItemDrop>();
            PieceTable table = hammer?.m_itemData?.m_shared?.m_buildPieces;
            if (table == null)
            {
                Plugin.Log.LogError("Couldn't find the Hammer's build table — the trap won't appear in the build menu.");
            }
            else if (!table.m_pieces.Contains(Prefab))
            {
                table.m_pieces.Add(Prefab);
            }

            // The recipe needs item prefabs that can be found by name, so it is applied after
            // registration and again on every scene load.
            ApplyRecipe();
        }

        // Looks a prefab up by name: first through ZNetScene.GetPrefab, then in the captured
        // scene prefab list, and finally through ObjectDB.GetItemPrefab.
        internal static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            GameObject go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            if (go != null) return go;
            // While ZNetScene.Awake is still running, its instance may not be usable yet;
            // walking the live m_prefabs list directly finds the prefabs either way.
            if (_sceneList != null)
                foreach (GameObject p in _sceneList)
                    if (p != null && p.name == name) return p;
            return ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        }

        private static GameObject Build()
        {
            GameObject baseChest = Find(BasePrefabName);
            if (baseChest == null)
            {
                Plugin.Log.LogError($"Base prefab '{BasePrefabName}' not found — Simple Fishing Trap disabled.");
                return null;
            }

            // A hidden, inactive holder keeps the template from ever rendering or running
            // its components.
            if (_holder == null)
            {
                _holder = new GameObject("SimpleFishingTrap_Prefabs");
                _holder.SetActive(false);
                Object.DontDestroyOnLoad(_holder);
            }

            // Cloning under the inactive holder keeps the copy inactive, so the chest's Awake
            // logic never runs on the template.
            GameObject go = Object.Instantiate(baseChest, _holder.transform, false);
            go.name = PrefabName;

            // Remove anything that lets it accept items — it's not a container.
            foreach (Container c in go.GetComponentsInChildren<Container>(true))
                Object.DestroyImmediate(c);

            // Everything below is worth knowing if a future Valheim update changes which
            // components the wooden chest ships with — each one affects how the
            // piece builds, decays, or gets snapped.
            Piece piece = go.GetComponent<Piece>(); // required — basis for the whole clone
            // Piece is read without a null check, so the base prefab must carry a Piece on its
            // root.
            piece.m_name = "Simple Fishing Trap";
            piece.m_description = "Slowly catches Raw Fish. Must be placed right next to water. " +
                                  "Holds a limited number of fish — empty it to keep it catching.";
            piece.m_category = Piece.PieceCategory.Crafting;
            // Clearing these two lets the trap be placed off the ground and in water.
            piece.m_groundOnly = false;
            piece.m_noInWater = false;

            WearNTear wnt = go.GetComponent<WearNTear>(); // null-safe in case a Valheim update removes it
            if (wnt != null) wnt.m_noRoofWear = false;

            bool custom = TrySwapInModel(go, wnt, piece);
            if (!custom) Plugin.Log.LogInfo("No custom model found ('SimpleFishingTrap.obj' next to the DLL) — using placeholder chest model.");

            // FishTrap is added last, so it sits on the final root after every chest part has been
            // removed.
            go.AddComponent<FishTrap>();
            return go;
        }

        /// <summary>
        /// Replaces the cloned chest's visuals and colliders with a custom model, taken from an
        /// AssetBundle or an OBJ file next to the DLL. A copy of the model is placed under each
        /// of the WearNTear state objects (new / worn / broken), or under the root if there are none.
        /// Also sets the build-menu icon if one is found. Returns false when no model was found.
        /// </summary>
        private static bool TrySwapInModel(GameObject go, WearNTear wnt, Piece piece)
        {
            // materials the placeholder chest used — applied to OBJ meshes (which have no material of their own)
            Renderer srcRend = go.GetComponentInChildren<Renderer>(true);
            // This is read before step 1 destroys the renderers. Reading it later would leave OBJ
            // meshes with no material.
            Material material = srcRend != null ? srcRend.sharedMaterial : null;

            GameObject proto = null;
            Sprite icon = null;
            string source = null;

            AssetBundle bundle = LoadBundle();
            if (bundle != null)
            {
                // A bundle without the named asset falls back to its first GameObject or Sprite,
                // so a single-model bundle works whatever its asset is called.
                proto = bundle.LoadAsset<GameObject>(ModelAssetName)
                        ?? bundle.LoadAllAssets<GameObject>().FirstOrDefault();
                icon = bundle.LoadAsset<Sprite>(IconAssetName)
                       ?? bundle.LoadAllAssets<Sprite>().FirstOrDefault();
                if (proto != null) source = "AssetBundle";
            }

            if (proto == null)
            {
                string objPath = FindFile(ObjModel.ObjFile);
                if (objPath != null)
                {
                    proto = ObjModel.Load(objPath, material, _holder.transform); // holder is inactive → proto stays inactive
                    if (proto != null) source = objPath;
                }
            }

            if (icon == null) icon = ObjModel.LoadSprite(FindFile(ObjModel.IconFile));
            if (icon != null) piece.m_icon = icon;

            if (proto == null) return false;

            Plugin.Log.LogInfo($"Using custom trap model from {source}.");

            // ---- 1. Strip the chest's visuals and colliders.
            foreach (LODGroup lod in go.GetComponentsInChildren<LODGroup>(true)) Object.DestroyImmediate(lod);
            // LODGroups are removed before renderers, so no group is left pointing at renderers
            // that no longer exist.
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true)) Object.DestroyImmediate(r);
            foreach (MeshFilter mf in go.GetComponentsInChildren<MeshFilter>(true)) Object.DestroyImmediate(mf);
            // Colliders are removed along with the visuals. The model's own colliders, or the
            // fallback box, replace them.
            foreach (Collider col in go.GetComponentsInChildren<Collider>(true)) Object.DestroyImmediate(col);

            // ---- 2. Collect the parts that show the wear states — WearNTear keeps these itself,
            //         and Valheim picks between them as the piece's health drops, so each one
            //         gets its own copy of the model.
            var parts = new List<Transform>();
            if (wnt != null)
            {
                foreach (GameObject o in new[] { wnt.m_new, wnt.m_worn, wnt.m_broken })
                    if (o != null && !parts.Contains(o.transform)) parts.Add(o.transform);
            }
            if (parts.Count == 0) parts.Add(go.transform); // e.g. a modded piece without WearNTear — model is always shown

            int pieceLayer = LayerMask.NameToLayer("piece");
            Shader pieceShader = Shader.Find("Custom/Piece"); // same shader every other buildable piece uses

            foreach (Transform parent in parts)
            {
                GameObject inst = Object.Instantiate(proto, parent, false);
                inst.name = ModelAssetName;
                inst.transform.localPosition = Vector3.zero;
                inst.transform.localRotation = Quaternion.identity;

                // A negative layer means the "piece" layer is missing, and in that case the
                // imported layers are kept.
                foreach (Transform t in inst.GetComponentsInChildren<Transform>(true))
                    if (pieceLayer >= 0) t.gameObject.layer = pieceLayer;

                // OBJ-imported or default-shader materials are switched to the piece shader
                // so they render like other buildable pieces.
                if (pieceShader != null)
                    foreach (Renderer r in inst.GetComponentsInChildren<Renderer>(true))
                        foreach (Material m in r.sharedMaterials)
                            if (m != null && m.shader != null && m.shader.name == "Standard") m.shader = pieceShader;

                // This runs once for each wear-state copy, so every state gets its own collider.
                if (inst.GetComponentInChildren<Collider>(true) == null) AddFallbackCollider(inst);
            }
            return true;
        }

        /// <summary>Fallback box collider around the model's first mesh — used when the model ships no collider of its own.</summary>
        private static void AddFallbackCollider(GameObject inst)
        {
            MeshFilter mf = inst.GetComponentInChildren<MeshFilter>(true);
            BoxCollider box = inst.AddComponent<BoxCollider>();
            if (mf != null && mf.sharedMesh != null)
            {
                // Mesh bounds are in the mesh's local space, so the box is only accurate when the
                // first mesh sits at the model's origin without scaling.
                Bounds b = mf.sharedMesh.bounds;
                box.center = b.center;
                box.size = b.size;
            }
            Plugin.Log.LogWarning("Model has no collider; added a box collider around the first mesh.");
        }

        /// <summary>Searches sensibly: right next to the DLL, its Assets subfolder, then anywhere under plugins.</summary>
        internal static string FindFile(string fileName)
        {
            // The two fixed locations are checked before the recursive search, so a file next to
            // the DLL wins over copies elsewhere in plugins.
            var candidates = new List<string> { Path.Combine(Plugin.PluginDir, fileName), Path.Combine(Path.Combine(Plugin.PluginDir, "Assets"), fileName) };
            foreach (string path in candidates) if (File.Exists(path)) return path;

            try
            {
                string[] hits = Directory.GetFiles(Paths.PluginPath, fileName, SearchOption.AllDirectories);
                // When several copies are found, the first one returned by the directory search is
                // used.
                if (hits.Length > 0) return hits[0];
            }
            catch { /* plugins folder unreadable — treat as not found */ }
            return null;
        }

        private static AssetBundle LoadBundle()
        {
            // The load is tried only once. A missing or broken bundle is not looked up again on
            // later scene loads.
            if (_bundleTried) return _bundle;
            _bundleTried = true;

            string path = FindFile(BundleFileName);
            if (path == null) return null;
            try
            {
                _bundle = AssetBundle.LoadFromFile(path);
                if (_bundle != null) Plugin.Log.LogInfo($"Loaded model bundle: {path}");
            }
            catch (System.Exception e) { Plugin.Log.LogWarning($"Couldn't load bundle '{path}': {e.Message}"); }
            return _bundle;
        }

        /// <summary>
        /// Applies the configured recipe and crafting station. Called on register and live
        /// from config changes.
        /// </summary>
        internal static void ApplyRecipe()
        {
            if (Prefab == null) return;
            Piece piece = Prefab.GetComponent<Piece>();
            if (piece == null) return;

            var reqs = new List<Piece.Requirement>();
            // Both ',' and ';' separate entries. For example, "Wood:6;Stone" gives Wood x6 and
            // Stone x1, because a missing count defaults to 1.
            foreach (string entry in (ConfigSync.Recipe ?? "").Split(new[] { ',', ';' }, System.StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = entry.Split(':');
                string name = parts[0].Trim();
                int count = 1;
                // A count that cannot be parsed becomes 1, while a parsed zero or a negative count
                // drops the entry.
                if (parts.Length > 1 && !int.TryParse(parts[1].Trim(), out count)) count = 1;
                if (name.Length == 0 || count <= 0) continue;

                ItemDrop item = Find(name)?.GetComponent<ItemDrop>();
                if (item == null)
                {
                    Plugin.Log.LogWarning($"Recipe item '{name}' not found (prefab names are case-sensitive).");
                    continue;
                }
                // m_recover lets the materials be returned when the piece is deconstructed.
                reqs.Add(new Piece.Requirement { m_resItem = item, m_amount = count, m_recover = true });
            }

            if (reqs.Count == 0)
            {
                // Never ship a free-to-build trap — if the config somehow resolves to nothing,
                // fall back to a sensible default rather than a 0-cost piece.
                Plugin.Log.LogWarning("Recipe is empty or invalid — falling back to Wood:6, LeatherScraps:10.");
                ItemDrop wood = Find("Wood")?.GetComponent<ItemDrop>();
                ItemDrop leather = Find("LeatherScraps")?.GetComponent<ItemDrop>();
                // If the default items are missing as well, the list stays empty and the piece
                // ends up with no cost.
                if (wood != null) reqs.Add(new Piece.Requirement { m_resItem = wood, m_amount = 6, m_recover = true });
                if (leather != null) reqs.Add(new Piece.Requirement { m_resItem = leather, m_amount = 10, m_recover = true });
            }

            piece.m_resources = reqs.ToArray();

            string stationName = ConfigSync.CraftingStation;
            // A blank name clears the station requirement. A name that cannot be resolved also
            // leaves it null, and this is logged below.
            piece.m_craftingStation = string.IsNullOrWhiteSpace(stationName)
                ? null
                : Find(stationName.Trim())?.GetComponent<CraftingStation>();
            if (!string.IsNullOrWhiteSpace(stationName) && piece.m_craftingStation == null)
                Plugin.Log.LogWarning($"Crafting station '{stationName}' not found — trap can be built anywhere.");
        }
    }
}
