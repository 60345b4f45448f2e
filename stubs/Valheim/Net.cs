// Stand-in for the game's scene and networking (assembly assembly_valheim): the prefab index, ZDOs owned by this
// machine, and a host on 127.0.0.1 that clients join over TCP, carrying ZPackages between ZRpc endpoints.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using UnityEngine;

/// <summary>
/// ZNet accepts sockets on a background thread and, on its own Update, wraps each one in a ZNetPeer
/// with a ZRpc. Each ZRpc reads frames on its own thread into a queue, and ZNet.Update drains that
/// queue on the main thread and then drops peers whose connection has ended. A joining client sends
/// PeerInfo with its name, and only a machine that is still the server registers the handler that
/// stores it.
/// </summary>
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    private readonly Dictionary<string, GameObject> m_namedPrefabs = new Dictionary<string, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs) m_namedPrefabs[prefab.name] = prefab;
    }

    private void OnDestroy() => instance = null;

    public GameObject GetPrefab(string name) => m_namedPrefabs.TryGetValue(name, out GameObject prefab) ? prefab : null;
}

public class ZDO
{
    private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();

    public void Set(string name, object value) => m_values[name] = value;
    public int GetInt(string name, int defaultValue = 0) => Get(name, defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => Get(name, defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => Get(name, defaultValue);

    private T Get<T>(string name, T defaultValue) => m_values.TryGetValue(name, out object v) ? (T)v : defaultValue;
}

public class ZNetView : MonoBehaviour
{
    // Set while a placement ghost is made, so that the ghost gets no ZDO.
    public static bool m_forceDisableInit;

    private ZDO m_zdo;
    private Dictionary<string, Delegate> m_functions;

    private void Awake()
    {
        if (m_forceDisableInit) return;
        m_zdo = new ZDO();
        m_functions = new Dictionary<string, Delegate>();
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null;
    /// <summary>
    /// True whenever the view has a ZDO, so every synced object here counts as owned by this
    /// machine; in the game, ownership belongs to the ZDO and can lie with another peer.
    /// </summary>
    public bool IsOwner() => m_zdo != null;

    public void Register(string name, Action<long> f) => m_functions[name] = f;
    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = f;

    // The owner is this machine, so the call runs here.
    public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(ZNet.GetUID(), method, parameters);

    // The only peer whose objects this machine holds is itself, so the call runs here.
    public void InvokeRPC(long targetID, string method, params object[] parameters) =>
        m_functions[method].DynamicInvoke(new object[] { ZNet.GetUID() }.Concat(parameters).ToArray());
}

public class ZPackage
{
    private readonly MemoryStream m_stream = new MemoryStream();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public ZPackage(byte[] data) : this()
    {
        m_stream.Write(data);
        m_stream.Position = 0;
    }

    public void Write(int data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data);
    public int ReadInt() => m_reader.ReadInt32();
    public float ReadSingle() => m_reader.ReadSingle();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();
    public byte[] GetArray() => m_stream.ToArray();
}

// One end of a connection: calls go out as (method, package) frames; frames that come in wait for Update.
public class ZRpc : IDisposable
{
    private readonly Socket m_socket;
    private readonly BinaryWriter m_writer;
    private readonly ConcurrentQueue<(string, byte[])> m_received = new ConcurrentQueue<(string, byte[])>();
    private readonly Dictionary<string, Action<ZRpc, ZPackage>> m_functions = new Dictionary<string, Action<ZRpc, ZPackage>>();
    private volatile bool m_connected = true;

    public ZRpc(Socket socket)
    {
        m_socket = socket;
        m_writer = new BinaryWriter(new NetworkStream(socket));
        new Thread(Receive) { IsBackground = true }.Start();
    }

    public void Register<T>(string name, Action<ZRpc, T> f) where T : ZPackage => m_functions[name] = (rpc, pkg) => f(rpc, (T)pkg);

    public void Invoke(string method, params object[] parameters)
    {
        // Only parameters[0], cast to ZPackage, is sent and any later parameters are ignored,
        // whereas the game's ZRpc serializes every parameter it is given.
        byte[] data = parameters.Length > 0 ? ((ZPackage)parameters[0]).GetArray() : new byte[0];
        lock (m_writer)
        {
            m_writer.Write(method);
            m_writer.Write(data.Length);
            m_writer.Write(data);
            m_writer.Flush();
        }
    }

    public bool IsConnected() => m_connected;

    // Runs the calls that have come in, on the main thread.
    public void Update()
    {
        while (m_received.TryDequeue(out (string method, byte[] data) call))
            if (m_functions.TryGetValue(call.method, out Action<ZRpc, ZPackage> f)) f(this, new ZPackage(call.data));
    }

    private void Receive()
    {
        try
        {
            var reader = new BinaryReader(new NetworkStream(m_socket));
            while (true)
            {
                string method = reader.ReadString();
                m_received.Enqueue((method, reader.ReadBytes(reader.ReadInt32())));
            }
        }
        catch (Exception e) when (e is IOException || e is ObjectDisposedException) { m_connected = false; }
    }

    public void Dispose() => m_socket.Close();
}

public class ZNetPeer
{
    public ZRpc m_rpc;
    public string m_playerName = "";
}

// Alone or hosting, this machine is the server; a client joins a host on this machine.
public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    private static readonly long s_uid = DateTime.UtcNow.Ticks;

    // Seconds of game time; it starts above zero and moves with the frames.
    public double m_netTime = 2040.0;
    private bool m_isServer = true;
    private TcpListener m_listener;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private readonly ConcurrentQueue<Socket> m_accepted = new ConcurrentQueue<Socket>();

    private void Awake() => instance = this;

    public static long GetUID() => s_uid;
    public bool IsServer() => m_isServer;
    public List<ZNetPeer> GetPeers() => m_peers;
    public DateTime GetTime() => new DateTime(TimeSpan.FromSeconds(m_netTime).Ticks);

    public void Host(int port)
    {
        m_listener = new TcpListener(IPAddress.Loopback, port);
        m_listener.Start();
        new Thread(() =>
        {
            try { while (true) m_accepted.Enqueue(m_listener.AcceptSocket()); }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException) { }
        }) { IsBackground = true }.Start();
    }

    // Connects to a host on this machine and sends it this player's info.
    public void Join(int port, string playerName)
    {
        m_isServer = false;
        var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        socket.Connect(IPAddress.Loopback, port);
        var info = new ZPackage();
        info.Write(playerName);
        Connect(socket).m_rpc.Invoke("PeerInfo", info);
    }

    private ZNetPeer Connect(Socket socket)
    {
        var peer = new ZNetPeer { m_rpc = new ZRpc(socket) };
        m_peers.Add(peer);
        OnNewConnection(peer);
        return peer;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnNewConnection(ZNetPeer peer)
    {
        if (m_isServer) peer.m_rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        ZNetPeer peer = m_peers.Find(p => p.m_rpc == rpc);
        peer.m_playerName = pkg.ReadString();
        Console.WriteLine($"{peer.m_playerName} joined.");
    }

    private void Update()
    {
        m_netTime += Time.deltaTime;
        while (m_accepted.TryDequeue(out Socket socket)) Connect(socket);
        foreach (ZNetPeer peer in m_peers.ToArray()) peer.m_rpc.Update();
        m_peers.RemoveAll(p => !p.m_rpc.IsConnected());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        m_listener?.Stop();
        foreach (ZNetPeer peer in m_peers) peer.m_rpc.Dispose();
        instance = null;
    }
}
