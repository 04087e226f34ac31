// Stand-in for the game's network layer (ZNet, peers and sockets, ZRoutedRpc, ZPackage, ZDOs and
// containers), in one process: the hosting instance is the server and handles what is addressed
// to it; what goes to a connected peer is recorded on that peer. No wire.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Splatform;
using UnityEngine;

public interface ISocket
{
    string GetHostName();
}

/// <summary>A plain socket that knows its remote host name.</summary>
public class ZSocket2 : ISocket
{
    private readonly string _hostName;
    public ZSocket2(string hostName) { _hostName = hostName; }
    public string GetHostName() => _hostName;
}

public class ZPlayFabSocket : ISocket
{
    private readonly string _hostName;
    private readonly PlatformUserID m_platformPlayerId;

    public ZPlayFabSocket(PlatformUserID platformPlayerId, string hostName)
    {
        m_platformPlayerId = platformPlayerId;
        _hostName = hostName;
    }

    public string GetHostName() => _hostName;
}

public class ZNetPeer
{
    public long m_uid;
    public long m_playerID;
    public string m_playerName = string.Empty;
    public ZDOID m_characterID;
    public string m_playfabId = string.Empty;
    public ISocket m_socket;

    /// <summary>What was sent to this peer: the RPC's name and its arguments, in order.</summary>
    public readonly List<KeyValuePair<string, object[]>> m_sent = new List<KeyValuePair<string, object[]>>();
}

public partial class ZNet : MonoBehaviour
{
    public static ZNet instance;
    private static long _uid;
    private bool m_isServer;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private readonly List<PlayerInfo> m_players = new List<PlayerInfo>();
    /// <summary>The server's admin list: host names and platform user ids.</summary>
    public readonly List<string> m_adminList = new List<string>();

    public struct PlayerInfo
    {
        public string m_name;
        public ZDOID m_characterID;
    }

    internal void Setup(long uid, bool isServer)
    {
        _uid = uid;
        m_isServer = isServer;
    }

    public static long GetUID() => _uid;
    public bool IsServer() => m_isServer;
    public List<ZNetPeer> GetConnectedPeers() => new List<ZNetPeer>(m_peers);
    public ZNetPeer GetPeer(long uid) => m_peers.FirstOrDefault(p => p.m_uid == uid);
    public ZNetPeer GetServerPeer() => m_isServer ? null : m_peers.FirstOrDefault();
    public List<PlayerInfo> GetPlayerList() => m_players;
    public bool IsAdmin(string hostName) => !string.IsNullOrEmpty(hostName) && m_adminList.Contains(hostName);
    public bool PlayerIsAdmin(PlatformUserID user) => user.IsValid && m_adminList.Contains(user.ToString());

    /// <summary>A peer connects; a peer with a name is on the player list too.</summary>
    public void AddPeer(ZNetPeer peer)
    {
        m_peers.Add(peer);
        if (!string.IsNullOrEmpty(peer.m_playerName))
            AddPlayerInfo(peer.m_playerName, peer.m_characterID);
    }

    public void AddPlayerInfo(string name, ZDOID characterID) =>
        m_players.Add(new PlayerInfo { m_name = name, m_characterID = characterID });

    /// <summary>A remote player connects: a peer of that platform identity, with its own uid and player id.</summary>
    public ZNetPeer Join(string name, string identity)
    {
        long uid = _uid + 1 + m_peers.Count;
        var peer = new ZNetPeer
        {
            m_uid = uid, m_playerID = uid + 100, m_playerName = name, m_characterID = new ZDOID(uid, 1),
            m_socket = new ZPlayFabSocket(new PlatformUserID(identity), identity)
        };
        AddPeer(peer);
        return peer;
    }
}

public class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;
    private readonly Dictionary<string, Action<long, object[]>> m_functions = new Dictionary<string, Action<long, object[]>>();

    public void Register<T>(string name, Action<long, T> f) =>
        m_functions[name] = (sender, a) => f(sender, (T)a[0]);

    public void Register<T, U>(string name, Action<long, T, U> f) =>
        m_functions[name] = (sender, a) => f(sender, (T)a[0], (U)a[1]);

    public void Register<T, U, V>(string name, Action<long, T, U, V> f) =>
        m_functions[name] = (sender, a) => f(sender, (T)a[0], (U)a[1], (V)a[2]);

    /// <summary>
    /// Runs this instance's handler when the target is this instance or everybody, and records the
    /// call on the peers it goes to (a client sends through its server peer).
    /// </summary>
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        foreach (ZNetPeer peer in ZNet.instance.GetConnectedPeers())
        {
            if (targetPeerID == Everybody || peer.m_uid == targetPeerID || !ZNet.instance.IsServer())
                peer.m_sent.Add(new KeyValuePair<string, object[]>(methodName, parameters));
        }
        // The handler gets the caller's own argument objects in this stub; the game serializes the
        // arguments into a package, so the handler reads copies.
        if (targetPeerID == Everybody || targetPeerID == ZNet.GetUID())
            HandleRoutedRPC(ZNet.GetUID(), methodName, parameters);
    }

    /// <summary>A routed call arriving at this instance from a sender.</summary>
    public void HandleRoutedRPC(long sender, string methodName, params object[] parameters)
    {
        if (m_functions.TryGetValue(methodName, out Action<long, object[]> function))
            function(sender, parameters);
    }

    private long GetServerPeerID()
    {
        if (ZNet.instance == null) return 0L;
        return ZNet.instance.IsServer() ? ZNet.GetUID() : ZNet.instance.GetServerPeer()?.m_uid ?? 0L;
    }
}

/// <summary>Bytes written and read in order.</summary>
public class ZPackage
{
    private readonly MemoryStream m_stream;
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage() : this(new byte[0]) { }
    public ZPackage(string base64) : this(Convert.FromBase64String(base64)) { }

    public ZPackage(byte[] data)
    {
        m_stream = new MemoryStream();
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public void Write(byte data) => m_writer.Write(data);
    public void Write(int data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data ?? string.Empty);
    public byte ReadByte() => m_reader.ReadByte();
    public int ReadInt() => m_reader.ReadInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();
    public byte[] GetArray() => m_stream.ToArray();
    public string GetBase64() => Convert.ToBase64String(GetArray());
}

public struct ZDOID
{
    public long UserID;
    public uint ID;
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
}

public class ZDO
{
    private readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    private readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();
    public ZDOID m_uid;
    public long m_owner;

    public bool IsOwner() => m_owner == ZNet.GetUID();
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => m_ints.TryGetValue(hash, out int value) ? value : defaultValue;
    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    /// <summary>
    /// Both Set overloads here only store the value; the game's ZDO also raises its data revision
    /// so that peers receive the change.
    /// </summary>
    public void Set(int hash, int value) => m_ints[hash] = value;
    public string GetString(int hash, string defaultValue = "") => m_strings.TryGetValue(hash, out string value) ? value : defaultValue;
    public void Set(int hash, string value) => m_strings[hash] = value;
}

public class ZDOMan
{
    public static ZDOMan instance;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private uint m_nextUid = 1;

    /// <summary>
    /// The position is ignored in this stub; the game stores it on the ZDO and files the ZDO under
    /// that position's zone.
    /// </summary>
    public ZDO CreateNewZDO(Vector3 position)
    {
        var zdo = new ZDO { m_uid = new ZDOID(ZNet.GetUID(), m_nextUid++), m_owner = ZNet.GetUID() };
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }
}

public static class ZDOVars
{
    public static readonly int s_items = "items".GetStableHashCode();
    public static readonly int s_chestItem = "ChestItem".GetStableHashCode();
    public static readonly int s_legItem = "LegItem".GetStableHashCode();
    public static readonly int s_helmetItem = "HelmetItem".GetStableHashCode();
    public static readonly int s_shoulderItem = "ShoulderItem".GetStableHashCode();
    public static readonly int s_shoulderItemQuality = "ShoulderItemQuality".GetStableHashCode();
    public static readonly int s_utilityItem = "UtilityItem".GetStableHashCode();
    public static readonly int s_leftItem = "LeftItem".GetStableHashCode();
    public static readonly int s_leftItemQuality = "LeftItemQuality".GetStableHashCode();
    public static readonly int s_rightItem = "RightItem".GetStableHashCode();
    public static readonly int s_rightItemQuality = "RightItemQuality".GetStableHashCode();
    public static readonly int s_leftBackItem = "LeftBackItem".GetStableHashCode();
    public static readonly int s_leftBackItemQuality = "LeftBackItemQuality".GetStableHashCode();
    public static readonly int s_rightBackItem = "RightBackItem".GetStableHashCode();
    public static readonly int s_rightBackItemQuality = "RightBackItemQuality".GetStableHashCode();
}

public class ZNetView : MonoBehaviour
{
    public ZDO m_zdo;
    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
}

/// <summary>A chest: its inventory, saved into its ZDO.</summary>
public class Container : MonoBehaviour
{
    public ZNetView m_nview;
    public Inventory m_inventory = new Inventory("Chest", null, 5, 2);

    public Inventory GetInventory() => m_inventory;

    /// <summary>
    /// Awake only finds the ZNetView in this stub, so Stash has to call Save itself; the game's
    /// Container also loads its inventory from the ZDO and saves it whenever the inventory changes.
    /// </summary>
    private void Awake() => m_nview = GetComponent<ZNetView>();

    /// <summary>
    /// Moves items of a prefab from a stack of the local inventory into a new chest and returns the
    /// chest's ZDO (null when no stack holds that many). A stored chest's area is not loaded: only
    /// its ZDO is left.
    /// </summary>
    public static ZDO Stash(string prefabName, int amount, bool stored)
    {
        Inventory inventory = Player.m_localPlayer.GetInventory();
        ItemDrop.ItemData item = inventory.GetAllItems().FirstOrDefault(i => i.m_dropPrefab.name == prefabName && i.m_stack >= amount);
        if (item == null || amount < 1) return null;
        var chest = new GameObject("Chest");
        chest.AddComponent<ZNetView>().m_zdo = ZDOMan.instance.CreateNewZDO(Vector3.zero);
        Container container = chest.AddComponent<Container>();
        container.m_inventory.AddItem(item.m_dropPrefab, amount, item.m_quality);
        inventory.RemoveItem(item, amount);
        container.Save();
        if (stored) Destroy(chest);
        return container.m_nview.GetZDO();
    }

    private void Save()
    {
        var package = new ZPackage();
        m_inventory.Save(package);
        m_nview.GetZDO().Set(ZDOVars.s_items, package.GetBase64());
    }
}
