// Stand-in for the game's world, player, pieces and items (assembly assembly_valheim), and the prefabs that the
// plug-in looks up by name. A straight shore: the ground rises from the sea (x < 0) onto land (x > 0).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>
/// Supplies the world the plug-in runs in: ground that climbs 0.5 per unit of x from the water
/// level, no wards, an 8 by 4 player inventory, and placement that always succeeds at the aimed
/// point. Prefabs.Create builds the prefabs: Wood, LeatherScraps, FishRaw, and a Hammer whose build
/// table holds the workbench and a chest with three wear states, a container and a net view.
/// </summary>
public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public class Localization
{
    private readonly Dictionary<string, string> m_words = new Dictionary<string, string>
    {
        ["KEY_Use"] = "E", ["item_wood"] = "Wood", ["item_leatherscraps"] = "Leather scraps",
        ["item_fish_raw"] = "Raw Fish", ["item_hammer"] = "Hammer",
    };

    public static Localization instance { get; } = new Localization();

    // Replaces the $tokens it knows and leaves the rest.
    public string Localize(string text) =>
        Regex.Replace(text, @"\$(\w+)", m => m_words.TryGetValue(m.Groups[1].Value, out string word) ? word : m.Value);
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public float m_waterLevel = 30f;

    private void Awake() => instance = this;

    public float GetGroundHeight(Vector3 p) => m_waterLevel + 0.5f * p.x;
}

public static class PrivateArea
{
    // This world has no wards, so access is allowed everywhere.
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false) => true;
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();

    private void Awake() => instance = this;

    public GameObject GetItemPrefab(string name) => m_items.Find(item => item.name == name);
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public GameObject m_dropPrefab;

        public ItemData Clone() => (ItemData)MemberwiseClone();
        /// <summary>
        /// Always null in this stub; the game's ItemData returns the icon sprite held in its shared
        /// data.
        /// </summary>
        public Sprite GetIcon() => null;

        public class SharedData
        {
            public string m_name = "";
            public int m_maxStackSize = 1;
            public PieceTable m_buildPieces;
        }
    }

    // Puts a copy of the item's drop prefab, holding that stack, on the ground.
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        GameObject go = Object.Instantiate(item.m_dropPrefab, null, false);
        go.transform.position = position;
        ItemDrop drop = go.GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount;
        return drop;
    }
}

public class PieceTable
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class CraftingStation : MonoBehaviour { }

public class Container : MonoBehaviour { }

public class WearNTear : MonoBehaviour
{
    public GameObject m_new, m_worn, m_broken;
    public bool m_noRoofWear = true;
}

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Crafting }

    public string m_name = "";
    public string m_description = "";
    public PieceCategory m_category;
    public bool m_groundOnly;
    public bool m_noInWater;
    public Sprite m_icon;
    public Requirement[] m_resources = new Requirement[0];
    public CraftingStation m_craftingStation;

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_recover = true;
    }
}

// A grid of slots; a stack holds up to its item's m_maxStackSize.
public class Inventory
{
    private readonly int m_width, m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Inventory(int width, int height)
    {
        m_width = width;
        m_height = height;
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        int max = item.m_shared.m_maxStackSize;
        int room = (m_width * m_height - m_inventory.Count) * max +
                   m_inventory.Where(i => i.m_shared == item.m_shared).Sum(i => max - i.m_stack);
        return room >= (stack < 0 ? item.m_stack : stack);
    }

    // Tops up the stacks already held, then fills empty slots.
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (!CanAddItem(item)) return false;
        int max = item.m_shared.m_maxStackSize, left = item.m_stack;
        foreach (ItemDrop.ItemData held in m_inventory.Where(i => i.m_shared == item.m_shared && i.m_stack < max))
        {
            int n = Math.Min(left, max - held.m_stack);
            held.m_stack += n;
            left -= n;
        }
        for (; left > 0; left -= max)
        {
            ItemDrop.ItemData stack = item.Clone();
            stack.m_stack = Math.Min(left, max);
            m_inventory.Add(stack);
        }
        return true;
    }
}

public class Humanoid : MonoBehaviour
{
    /// <summary>
    /// Prints "[type] message" to the console, where the tests read it; the game shows a player's
    /// messages on its HUD. Amount and icon are ignored here.
    /// </summary>
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) => Console.WriteLine($"[{type}] {msg}");
}

public class Player : Humanoid
{
    public enum PlacementStatus { Valid, Invalid }

    public static Player m_localPlayer;
    public GameObject m_placementGhost;
    public PlacementStatus m_placementStatus;
    public bool m_placementGhostValid;
    public GameObject m_lastPlaced;
    private readonly Inventory m_inventory = new Inventory(8, 4);

    private void Awake() => m_localPlayer = this;

    public Inventory GetInventory() => m_inventory;

    // Puts a ghost of the selected piece at the aimed point; the ghost gets no ZDO.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlacementGhost(Piece selected, Vector3 aimPoint)
    {
        if (m_placementGhost != null) Object.Destroy(m_placementGhost);
        ZNetView.m_forceDisableInit = true;
        m_placementGhost = Object.Instantiate(selected.gameObject, null, false);
        ZNetView.m_forceDisableInit = false;
        m_placementGhost.transform.position = aimPoint;
        m_placementStatus = PlacementStatus.Valid;
        SetPlacementGhostValid(true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetPlacementGhostValid(bool valid) => m_placementGhostValid = valid;

    // Places a copy of the piece where the ghost stands.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryPlacePiece(Piece piece)
    {
        if (m_placementGhost == null) return false;
        m_lastPlaced = Object.Instantiate(piece.gameObject, null, false);
        m_lastPlaced.transform.position = m_placementGhost.transform.position;
        return true;
    }
}

// The prefabs of the scene, under an inactive holder so that none of them wakes.
public static class Prefabs
{
    public static List<GameObject> Create()
    {
        var holder = new GameObject("Prefabs");
        holder.SetActive(false);
        var prefabs = new List<GameObject>();
        GameObject Make(string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(holder.transform, false);
            prefabs.Add(go);
            return go;
        }
        ItemDrop Item(string name, string token, int stack)
        {
            ItemDrop item = Make(name).AddComponent<ItemDrop>();
            item.m_itemData.m_shared = new ItemDrop.ItemData.SharedData { m_name = token, m_maxStackSize = stack };
            item.m_itemData.m_dropPrefab = item.gameObject;
            return item;
        }

        ItemDrop wood = Item("Wood", "$item_wood", 50);
        Item("LeatherScraps", "$item_leatherscraps", 50);
        Item("FishRaw", "$item_fish_raw", 20);
        ItemDrop hammer = Item("Hammer", "$item_hammer", 1);

        GameObject bench = Make("piece_workbench");
        Piece benchPiece = bench.AddComponent<Piece>();
        benchPiece.m_name = "Workbench";
        benchPiece.m_resources = new[] { new Piece.Requirement { m_resItem = wood, m_amount = 10 } };
        bench.AddComponent<CraftingStation>();

        GameObject chest = Make("piece_chest_wood");
        Piece chestPiece = chest.AddComponent<Piece>();
        chestPiece.m_name = "Chest";
        chestPiece.m_resources = new[] { new Piece.Requirement { m_resItem = wood, m_amount = 10 } };
        chestPiece.m_craftingStation = bench.GetComponent<CraftingStation>();
        chestPiece.m_groundOnly = chestPiece.m_noInWater = true;
        WearNTear wear = chest.AddComponent<WearNTear>();
        var material = new Material(Shader.Find("Custom/Piece")) { name = "chest" };
        GameObject State(string name)
        {
            var state = new GameObject(name);
            state.transform.SetParent(chest.transform, false);
            state.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "chest" };
            state.AddComponent<MeshRenderer>().sharedMaterial = material;
            return state;
        }
        wear.m_new = State("New");
        wear.m_worn = State("Worn");
        wear.m_broken = State("Broken");
        chest.AddComponent<Container>();
        chest.AddComponent<ZNetView>();
        chest.AddComponent<BoxCollider>().size = new Vector3(1.5f, 1f, 1f);

        hammer.m_itemData.m_shared.m_buildPieces = new PieceTable { m_pieces = { bench, chest } };
        return prefabs;
    }
}
