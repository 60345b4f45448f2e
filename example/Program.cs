// The start: does the loader's part (paths, the plug-in's GameObject) and the game's (the scene, the network,
// the player), then runs frames in real time while it reads the player's commands from standard input.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx;
using SimpleFishingTrap;
using UnityEngine;

/// <summary>
/// Holds the state that Load, Command and Quit share: the game object that carries the game's
/// systems, and the last trap placed.
/// </summary>
public static class Session
{
    public const string Commands =
        "Commands: menu | place <x> <z> | wait <seconds> | away <seconds> | look | use | inventory | quit";
    /// <summary>
    /// Wait runs frames of this length while a counter starting at zero stays below the seconds
    /// asked for, so "wait 0.25" runs three frames (at 0, 0.1 and 0.2) and advances game time by
    /// about 0.3 seconds.
    /// </summary>
    private const float Step = 0.1f;

    private static GameObject s_game;

    /// <summary>
    /// Set only when Place succeeds; look and use report that there is no trap while it is null.
    /// </summary>
    public static GameObject Trap { get; private set; }

    // Loads the plug-in as the loader does, then the game; net is empty, "host <port>" or "join <port>".
    public static void Load(string gameDir, params string[] net)
    {
        // The paths are set before the plug-in is added because BaseUnityPlugin's constructor
        // builds its config file path from Paths.ConfigPath, and AddComponent wakes the plug-in at
        // once.
        Paths.ConfigPath = Path.Combine(gameDir, "BepInEx", "config");
        Paths.PluginPath = Path.Combine(gameDir, "BepInEx", "plugins");
        Directory.CreateDirectory(Paths.PluginPath);
        new GameObject("BepInEx_Manager").AddComponent<Plugin>();

        s_game = new GameObject("_GameMain");
        // While the object is inactive, AddComponent runs no Awake, so ObjectDB and ZNetScene
        // receive their prefab lists before SetActive(true) wakes all four components.
        s_game.SetActive(false);
        ZNet znet = s_game.AddComponent<ZNet>();
        s_game.AddComponent<ZoneSystem>();
        var prefabs = Prefabs.Create();
        // ObjectDB gets only the prefabs that carry an ItemDrop; ZNetScene gets all of them.
        s_game.AddComponent<ObjectDB>().m_items = prefabs.FindAll(p => p.GetComponent<ItemDrop>() != null);
        s_game.AddComponent<ZNetScene>().m_prefabs = prefabs;
        s_game.SetActive(true);
        // Any other form of net starts no network; Main has already checked that the port parses
        // as an integer.
        if (net.Length == 2 && net[0] == "host") znet.Host(int.Parse(net[1]));
        if (net.Length == 2 && net[0] == "join") znet.Join(int.Parse(net[1]), Environment.UserName);

        var player = new GameObject("Player");
        player.transform.position = new Vector3(1f, 30.5f, -2f);
        player.AddComponent<Player>();
        Trap = null;
    }

    // Quitting destroys the game, so ZNet closes its connections, and then everything else, the plug-in last.
    public static void Quit()
    {
        UnityEngine.Object.Destroy(s_game);
        // OrderBy on a bool puts false before true, so every behaviour that is not the Plugin is
        // destroyed first; the game's own behaviours already left the live list when s_game was
        // destroyed.
        foreach (MonoBehaviour b in UnityEngine.Object.FindObjectsOfType<MonoBehaviour>().OrderBy(b => b is Plugin))
            UnityEngine.Object.Destroy(b.gameObject);
    }

    // Game time passes in frames.
    public static void Wait(float seconds)
    {
        for (float t = 0f; t < seconds; t += Step) Time.Frame(Step);
    }

    public static void Command(string line)
    {
        string[] a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        Player player = Player.m_localPlayer;
        float x = 0f, z = 0f;
        // True when every argument after the command word parses as an invariant-culture float,
        // and also when there are no arguments; "place 1 north" makes it false, so the place case
        // is skipped and the default prints the command list.
        bool numbers = a.Skip(1).All(s => float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out _));
        if (numbers && a.Length > 1) x = float.Parse(a[1], CultureInfo.InvariantCulture);
        if (numbers && a.Length > 2) z = float.Parse(a[2], CultureInfo.InvariantCulture);
        // The switch key is the command word plus its argument count, so "place 3 -4" gives "place
        // 2"; an empty or blank line gives "" and falls to the default.
        switch (a.Length > 0 ? a[0] + " " + (a.Length - 1) : "")
        {
            case "menu 0":
                Menu();
                break;
            case "place 2" when numbers:
                Place(player, x, z);
                break;
            case "wait 1" when numbers:
                Wait(x);
                break;
            case "away 1" when numbers:
                // Moves the network clock ahead by x seconds at once, without running any frames,
                // unlike wait.
                ZNet.instance.m_netTime += x;
                break;
            case "look 0":
                Console.WriteLine(Trap != null ? Trap.GetComponent<Hoverable>().GetHoverText() : "No trap placed yet.");
                break;
            case "use 0":
                if (Trap != null) Trap.GetComponent<Interactable>().Interact(player, false, false);
                else Console.WriteLine("No trap placed yet.");
                break;
            case "inventory 0":
                foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
                    Console.WriteLine($"{Localization.instance.Localize(item.m_shared.m_name)} x{item.m_stack}");
                Console.WriteLine($"({player.GetInventory().GetAllItems().Count} of 32 slots used)");
                break;
            default:
                Console.WriteLine(Commands);
                break;
        }
    }

    // The Hammer's build menu: each piece's name, cost and crafting station.
    private static void Menu()
    {
        ItemDrop hammer = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>();
        foreach (GameObject go in hammer.m_itemData.m_shared.m_buildPieces.m_pieces)
        {
            Piece piece = go.GetComponent<Piece>();
            // Each resource prints as its item name and amount; a piece with no resources prints
            // as free.
            string cost = string.Join(", ", piece.m_resources.Select(r => $"{r.m_resItem.name} x{r.m_amount}"));
            string station = piece.m_craftingStation != null ? "at " + piece.m_craftingStation.name : "(no crafting station)";
            Console.WriteLine($"{piece.m_name}: {(cost.Length > 0 ? cost : "free")} {station}");
        }
    }

    // Aims the trap at (x, ground, z), shows the ghost's status, then tries to place it.
    private static void Place(Player player, float x, float z)
    {
        Piece piece = ZNetScene.instance.GetPrefab("SimpleFishingTrap").GetComponent<Piece>();
        // The y passed in is 0; the ghost's height comes from the ground height that ZoneSystem
        // reports at (x, z).
        var point = new Vector3(x, ZoneSystem.instance.GetGroundHeight(new Vector3(x, 0f, z)), z);
        player.UpdatePlacementGhost(piece, point);
        Console.WriteLine($"Ghost at {point}: {player.m_placementStatus}");
        // The ghost was updated just before, so the printed status and this placement use the same
        // point.
        bool placed = player.TryPlacePiece(piece);
        if (placed) Trap = player.m_lastPlaced;
        Console.WriteLine(placed ? "Placed." : "Not placed.");
    }
}

public static class Program
{
    public static int Main(string[] args)
    {
        // Accepts the game folder alone, or followed by host or join and an integer port: "game
        // host 2456" passes, while "game host" or "game join abc" prints the usage and returns 2.
        if (args.Length != 1 && !(args.Length == 3 && (args[1] == "host" || args[1] == "join") && int.TryParse(args[2], out _)))
        {
            Console.WriteLine("Usage: dotnet run --project example -- <game folder> [host <port> | join <port>]");
            return 2;
        }
        Session.Load(args[0], args.Skip(1).ToArray());
        Console.WriteLine(Session.Commands);

        var lines = new BlockingCollection<string>();
        // Console.ReadLine blocks, so input is read on its own thread while the main loop keeps
        // running frames; as a background thread it does not keep the process alive after Main
        // returns.
        new Thread(() =>
        {
            for (string l; (l = Console.ReadLine()) != null;) lines.Add(l);
            // At end of input the collection is closed, and the main loop ends once every queued
            // line has been taken.
            lines.CompleteAdding();
        }) { IsBackground = true }.Start();

        var clock = Stopwatch.StartNew();
        double last = 0;
        while (!lines.IsCompleted)
        {
            // Waits at most 20 milliseconds for a line, so with no input a frame still runs about
            // every 20 milliseconds.
            if (lines.TryTake(out string line, 20))
            {
                if (line.Trim() == "quit") break;
                Session.Command(line);
                // The clock mark is reset after a command, so the real time the command took is
                // not added to the next frame; this includes any frames that wait ran itself.
                last = clock.Elapsed.TotalSeconds;
            }
            double now = clock.Elapsed.TotalSeconds;
            // Each frame advances game time by the real seconds since the previous frame.
            Time.Frame((float)(now - last));
            last = now;
        }
        Session.Quit();
        return 0;
    }
}
