// Stand-in for the game (Valheim's own classes, global namespace): a plain host that lets the plugin
// run. A world is a GameObject with ZNet, MessageHud, Chat, EnemyHud and Game; players and creatures
// are Characters with a sphere collider and a ZDO that keeps their position and health. A routed RPC
// to this node runs its handler here, as it would arrive over the wire; one to another peer is
// printed as sent. The methods the plugin patches are called every frame where the game calls them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;
using Object = UnityEngine.Object;

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public string m_worldName = "";
    public bool m_isServer = true;
    public bool m_dedicated;
    /// <summary>The connected peers; on a client, its only peer is the server.</summary>
    public readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private static long s_uid;

    public class PlayerInfo
    {
        public string m_name;
    }

    private void Awake()
    {
        instance = this;
        s_uid = NewUID();
        ZRoutedRpc.instance = new ZRoutedRpc();
        ZDOMan.instance = new ZDOMan();
    }

    private void OnDestroy()
    {
        instance = null;
        ZRoutedRpc.instance = null;
        ZDOMan.instance = null;
    }

    public static long NewUID() => Random.Shared.NextInt64(1, long.MaxValue);
    public static long GetUID() => s_uid;
    public bool IsServer() => m_isServer;
    public bool IsDedicated() => m_dedicated;
    public ZNetPeer GetServerPeer() => m_isServer ? null : m_peers.FirstOrDefault();
    public ZNetPeer GetPeer(long uid) => m_peers.FirstOrDefault(p => p.m_uid == uid);
    public List<ZNetPeer> GetPeers() => m_peers;
    public string GetWorldName() => m_worldName;

    /// <summary>The hosting player unless the server is dedicated, then each ready peer.</summary>
    public List<PlayerInfo> GetPlayerList()
    {
        var list = new List<PlayerInfo>();
        if (!m_dedicated && Game.instance != null) list.Add(new PlayerInfo { m_name = Game.instance.GetPlayerProfile().GetName() });
        list.AddRange(m_peers.Where(p => p.IsReady()).Select(p => new PlayerInfo { m_name = p.m_playerName }));
        return list;
    }
}

public class ZNetPeer
{
    public long m_uid = ZNet.NewUID();
    public string m_playerName;
    public ZDOID m_characterID = ZDOID.None;
    public bool m_ready = true;
    public bool IsReady() => m_ready;
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    private readonly Dictionary<string, Action<long, ZPackage>> _handlers = new Dictionary<string, Action<long, ZPackage>>();

    public void Register(string name, Action<long> f) => _handlers[name] = (s, p) => f(s);
    public void Register<T>(string name, Action<long, T> f) => _handlers[name] = (s, p) => f(s, p.Read<T>());
    public void Register<T, U>(string name, Action<long, T, U> f) => _handlers[name] = (s, p) => f(s, p.Read<T>(), p.Read<U>());
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) =>
        _handlers[name] = (s, p) => f(s, p.Read<T>(), p.Read<U>(), p.Read<V>());

    public void InvokeRoutedRPC(long target, string method, params object[] args)
    {
        if (target == ZNet.GetUID()) { Deliver(target, method, args); return; }
        string to = ZNet.instance?.GetPeer(target)?.m_playerName ?? target.ToString();
        System.Console.WriteLine($"-> {to}: {method}({string.Join(", ", args.Select(ZPackage.Show))})");
    }

    /// <summary>A call that arrives at this node from sender: the arguments go through the wire format.</summary>
    public void Deliver(long sender, string method, params object[] args)
    {
        var pkg = new ZPackage();
        foreach (object a in args) pkg.WriteObject(a);
        if (_handlers.TryGetValue(method, out var handler)) handler(sender, new ZPackage(pkg.GetArray()));
        else Debug.LogWarning("no handler for RPC " + method);
    }
}

public class ZPackage
{
    private readonly MemoryStream _stream;
    private readonly BinaryWriter _writer;
    private readonly BinaryReader _reader;
    /// <summary>What was written, for printing a sent package.</summary>
    private readonly List<object> _written = new List<object>();

    public ZPackage() : this(Array.Empty<byte>()) { }

    public ZPackage(byte[] data)
    {
        _stream = new MemoryStream();
        _stream.Write(data, 0, data.Length);
        _stream.Position = 0;
        _writer = new BinaryWriter(_stream);
        _reader = new BinaryReader(_stream);
    }

    public byte[] GetArray() => _stream.ToArray();
    public void Write(int v) { _writer.Write(v); _written.Add(v); }
    public void Write(string v) { _writer.Write(v); _written.Add(v); }
    public void Write(bool v) { _writer.Write(v); _written.Add(v); }
    public void Write(float v) { _writer.Write(v); _written.Add(v); }
    public void Write(Vector3 v) { _writer.Write(v.x); _writer.Write(v.y); _writer.Write(v.z); _written.Add(v); }
    public void Write(ZPackage v) { byte[] b = v.GetArray(); _writer.Write(b.Length); _writer.Write(b); _written.Add(v); }
    public int ReadInt() => _reader.ReadInt32();
    public string ReadString() => _reader.ReadString();
    public bool ReadBool() => _reader.ReadBoolean();
    public float ReadSingle() => _reader.ReadSingle();
    public Vector3 ReadVector3() => new Vector3(_reader.ReadSingle(), _reader.ReadSingle(), _reader.ReadSingle());
    public ZPackage ReadPackage() => new ZPackage(_reader.ReadBytes(_reader.ReadInt32()));

    internal void WriteObject(object o)
    {
        switch (o)
        {
            case int i: Write(i); break;
            case string s: Write(s); break;
            case bool b: Write(b); break;
            case float f: Write(f); break;
            case Vector3 v: Write(v); break;
            case ZPackage p: Write(p); break;
            default: throw new NotSupportedException("RPC argument " + o?.GetType());
        }
    }

    internal T Read<T>()
    {
        Type t = typeof(T);
        object v = t == typeof(int) ? ReadInt() : t == typeof(string) ? ReadString() : t == typeof(bool) ? ReadBool()
            : t == typeof(float) ? ReadSingle() : t == typeof(Vector3) ? ReadVector3() : (object)ReadPackage();
        return (T)v;
    }

    internal static string Show(object o) => o is float f ? f.ToString("0.##", CultureInfo.InvariantCulture)
        : o is ZPackage p ? "[" + string.Join(", ", p._written.Select(Show)) + "]" : o.ToString();
}

public readonly struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = default;
    public readonly long UserID;
    public readonly uint ID;
    public ZDOID(long user, uint id) { UserID = user; ID = id; }
    public bool IsNone() => UserID == 0 && ID == 0;
    public bool Equals(ZDOID o) => UserID == o.UserID && ID == o.ID;
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
}

public class ZDO
{
    public ZDOID m_uid;
    private Vector3 _position;
    private readonly Dictionary<string, float> _floats = new Dictionary<string, float>();
    public Vector3 GetPosition() => _position;
    public void SetPosition(Vector3 p) => _position = p;
    public float GetFloat(string name, float defaultValue) => _floats.TryGetValue(name, out float v) ? v : defaultValue;
    public void Set(string name, float value) => _floats[name] = value;
}

public class ZDOMan
{
    public static ZDOMan instance;
    private readonly Dictionary<ZDOID, ZDO> _objects = new Dictionary<ZDOID, ZDO>();
    private uint _next;

    public ZDO CreateNewZDO()
    {
        var zdo = new ZDO { m_uid = new ZDOID(ZNet.GetUID(), ++_next) };
        _objects[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => _objects.TryGetValue(id, out ZDO zdo) ? zdo : null;
    public void DestroyZDO(ZDO zdo) => _objects.Remove(zdo.m_uid);
}

public class PlayerProfile
{
    private readonly string _name;
    public PlayerProfile(string name) { _name = name; }
    public string GetName() => _name;
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public PlayerProfile m_playerProfile = new PlayerProfile("");

    private void Awake() => instance = this;
    private void OnDestroy() => instance = null;

    /// <summary>The engine runs it once the world is up: it spawns the local player unless the server is dedicated.</summary>
    private void Start()
    {
        if (ZNet.instance.IsDedicated()) return;
        var go = new GameObject(m_playerProfile.GetName());
        Player.m_localPlayer = go.AddComponent<Player>();
        Player.m_localPlayer.m_name = m_playerProfile.GetName();
        go.AddComponent<PlayerController>();
    }

    public PlayerProfile GetPlayerProfile() => m_playerProfile;
}

public interface Hoverable
{
    string GetHoverName();
}

public class Character : MonoBehaviour, Hoverable
{
    internal static readonly List<Character> s_characters = new List<Character>();
    public string m_name = "";
    public bool m_tamed;
    public float m_health = 100f;
    public float m_maxHealth = 100f;
    private ZDO _zdo;

    protected virtual void Awake()
    {
        s_characters.Add(this);
        gameObject.layer = LayerMask.NameToLayer("character");
        Collider body = gameObject.AddComponent<Collider>();
        body.center = Vector3.up;
        body.radius = 0.8f;
        _zdo = ZDOMan.instance?.CreateNewZDO();
    }

    /// <summary>The game keeps the ZDO in step with the body.</summary>
    private void Update()
    {
        if (_zdo == null) return;
        _zdo.SetPosition(transform.position);
        _zdo.Set("health", m_health);
        _zdo.Set("max_health", m_maxHealth);
    }

    protected virtual void OnDestroy()
    {
        s_characters.Remove(this);
        if (_zdo != null) ZDOMan.instance?.DestroyZDO(_zdo);
    }

    public string GetHoverName() => m_name;
    public virtual bool IsPlayer() => false;
    public bool IsTamed() => m_tamed;
    public float GetHealth() => m_health;
    public float GetMaxHealth() => m_maxHealth;
    public bool IsDead() => m_health <= 0f;
    public ZDOID GetZDOID() => _zdo?.m_uid ?? ZDOID.None;
}

public class Player : Character
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public static List<Player> GetAllPlayers() => s_players;
    public string GetPlayerName() => m_name;
    public override bool IsPlayer() => true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput() => !Menu.IsVisible() && !InventoryGui.IsVisible() && !Minimap.IsOpen() && !StoreGui.IsVisible();
}

/// <summary>The local player's movement: W walks him forward while the game takes input.</summary>
public class PlayerController : MonoBehaviour
{
    private void Update()
    {
        var player = GetComponentInParent<Player>();
        if (TakeInput() && player.TakeInput() && Input.GetKey(KeyCode.W))
            player.transform.position += player.transform.forward * (4f * Time.deltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput() => !(Chat.instance != null && Chat.instance.HasFocus()) && !Console.IsVisible() && !TextInput.IsVisible();
}

/// <summary>The camera behind the local player; it captures the mouse in the world unless a game menu is open.</summary>
public class GameCamera : MonoBehaviour
{
    public Vector3 m_offset = new Vector3(0f, 2f, -4f);

    private void LateUpdate()
    {
        if (Player.m_localPlayer == null) return;
        transform.position = Player.m_localPlayer.transform.position + m_offset;
        UpdateMouseCapture();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateMouseCapture()
    {
        bool menu = Menu.IsVisible() || InventoryGui.IsVisible() || Minimap.IsOpen() || StoreGui.IsVisible() || Console.IsVisible()
                    || TextInput.IsVisible() || (Chat.instance != null && Chat.instance.HasFocus());
        Cursor.lockState = menu ? CursorLockMode.None : CursorLockMode.Locked;
        Cursor.visible = menu;
    }
}

/// <summary>The game's bars over characters: one for each other character within m_maxShowDistance of the local player.</summary>
public class EnemyHud : MonoBehaviour
{
    public class HudData
    {
        public Character m_character;
        public GameObject m_gui;
    }

    public float m_maxShowDistance = 30f;
    private readonly Dictionary<Character, HudData> m_huds = new Dictionary<Character, HudData>();

    private void LateUpdate()
    {
        if (Player.m_localPlayer != null) UpdateHuds(Player.m_localPlayer, Time.deltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateHuds(Player player, float dt)
    {
        bool InRange(Character c) => Vector3.Distance(c.transform.position, player.transform.position) <= m_maxShowDistance;
        foreach (Character c in Character.s_characters)
            if (c != player && !m_huds.ContainsKey(c) && InRange(c))
                m_huds[c] = new HudData { m_character = c, m_gui = new GameObject("hud " + c.m_name) };
        foreach (HudData hud in m_huds.Values.ToList())
            if (!Character.s_characters.Contains(hud.m_character) || !InRange(hud.m_character))
            {
                Object.Destroy(hud.m_gui);
                m_huds.Remove(hud.m_character);
            }
    }

    /// <summary>The names over which a bar is shown, for the host's screen.</summary>
    public IEnumerable<string> ShownBars() =>
        m_huds.Values.Where(h => h.m_gui.activeSelf).Select(h => Localization.instance.Localize(h.m_character.m_name));
}

public class Localization
{
    public static Localization instance { get; } = new Localization();
    private readonly Dictionary<string, string> _words = new Dictionary<string, string>();
    public void AddWord(string key, string text) => _words[key] = text;
    public string Localize(string text) => Regex.Replace(text, @"\$(\w+)", m => _words.TryGetValue(m.Groups[1].Value, out string w) ? w : m.Value);
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance;
    private void Awake() => instance = this;
    private void OnDestroy() => instance = null;

    /// <summary>
    /// Prints the type and text to the console and ignores amount, icon, notice and log, where the
    /// game shows the message on its HUD.
    /// </summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool notice = false, bool log = true) =>
        System.Console.WriteLine($"[{type}] {text}");
}

public class Chat : MonoBehaviour
{
    public static Chat instance;
    public bool m_focused;
    private void Awake() => instance = this;
    private void OnDestroy() => instance = null;
    public bool HasFocus() => m_focused;
}

public class Console { public static bool m_visible; public static bool IsVisible() => m_visible; }
public class TextInput { public static bool m_visible; public static bool IsVisible() => m_visible; }
public class Menu { public static bool m_visible; public static bool IsVisible() => m_visible; }
public class InventoryGui { public static bool m_visible; public static bool IsVisible() => m_visible; }
public class Minimap { public static bool m_open; public static bool IsOpen() => m_open; }
public class StoreGui { public static bool m_visible; public static bool IsVisible() => m_visible; }
