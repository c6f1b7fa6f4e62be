// The host's part for the PartyPlus plugin, through the stand-ins in stubs/: as BepInEx it sets the
// config folder and creates the plugin on a GameObject; as the engine it runs frames of 0.1 s; as the
// game it starts and leaves worlds and plays the other players, the keys and the clicks, read as
// commands, one a line (see README.md). Log lines, messages and RPCs sent to peers print as they happen.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using PartyPlus;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>
/// Keeps what it creates for the current world in _world and _bodies so start, stop and Dispose can
/// destroy it; each input line goes through Run, which asks Do for a frame count and then drives
/// Engine.
/// </summary>
public sealed class Host : IDisposable
{
    public const float FrameTime = 0.1f;
    /// <summary>
    /// Outlives every world: Stop never touches it and only Dispose destroys it, so the plugin and
    /// its config stay loaded across start and stop.
    /// </summary>
    public readonly GameObject Plugin = new GameObject("BepInEx_Manager");
    /// <summary>
    /// Objects destroyed at the next start or stop: world objects, the camera, rocks, mobs, and the
    /// local player, which Stop adds.
    /// </summary>
    private readonly List<GameObject> _world = new List<GameObject>();
    private readonly Dictionary<string, ZNetPeer> _peers = new Dictionary<string, ZNetPeer>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Bodies of joined peers, kept apart from _world so quit can destroy just one; Stop destroys
    /// them all.
    /// </summary>
    private readonly Dictionary<string, GameObject> _bodies = new Dictionary<string, GameObject>(StringComparer.OrdinalIgnoreCase);
    private Camera _camera;

    public Host(string configPath)
    {
        // Must precede AddComponent: BaseUnityPlugin's constructor combines Paths.ConfigPath with
        // the plugin's GUID to find its .cfg file.
        Paths.ConfigPath = configPath;
        // A character named $enemy_troll is listed by this word among the screen's bars, since
        // ShownBars runs names through Localize.
        Localization.instance.AddWord("enemy_troll", "Тролль");
        Localization.instance.AddWord("enemy_greyling", "Грейлинг");
        new Font("AveriaSerifLibre-Bold"); // the game's font, loaded before any plugin
        Plugin.AddComponent<PartyPlusPlugin>();
    }

    public static void Main(string[] args)
    {
        System.Console.InputEncoding = System.Console.OutputEncoding = new UTF8Encoding(false);
        using var host = new Host(args.Length > 0 ? args[0] : Path.Combine("BepInEx", "config"));
        for (string line; (line = System.Console.ReadLine()) != null;)
        {
            // Redirected commands are not seen on the console, so each is echoed before its
            // output.
            if (System.Console.IsInputRedirected) System.Console.WriteLine("> " + line);
            host.Run(line);
        }
    }

    /// <summary>Runs one command and at least one frame; a wrong one prints a line that says so.</summary>
    public void Run(string line)
    {
        // Runs of spaces count as one separator; an empty line or one starting with # runs no
        // frame.
        string[] a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (a.Length == 0 || a[0].StartsWith("#")) return;
        try
        {
            int frames = Do(a);
            if (frames < 0) { System.Console.WriteLine("? unknown command: " + a[0]); return; }
            // At least one frame always runs; past the count it keeps going while Engine still has
            // queued mouse events, so a click, slide or drag is fully played before the next
            // command.
            do Engine.Frame(FrameTime); while (--frames > 0 || Engine.QueuedMouseEvents > 0);
            if (a[0] == "screen") PrintScreen();
        }
        catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is ArgumentException
                                  || e is InvalidOperationException)
        {
            // Missing arguments (IndexOutOfRangeException), bad numbers (FormatException), unknown
            // keys, names or places (ArgumentException) and a missing world or camera
            // (InvalidOperationException) print one line and the host goes on; exceptions of these
            // types raised during the frames are caught too, and any other kind ends the program.
            System.Console.WriteLine($"? {line}: {e.Message}");
        }
    }

    /// <summary>Does the command's part and returns how many frames to run, or -1 for an unknown command.</summary>
    private int Do(string[] a)
    {
        switch (a[0])
        {
            case "start": Stop(); StartWorld(a[1], a[2]); break;
            case "stop": Stop(); break;
            case "join": Join(a); break;
            case "quit":
                // World() is evaluated first, so with no world or an unknown name it throws before
                // anything is removed.
                World().m_peers.Remove(Peer(a[1]));
                _peers.Remove(a[1]);
                if (_bodies.Remove(a[1], out GameObject body)) Object.Destroy(body);
                break;
            case "mob": Body<Character>(a[1], Point(a, 2)); break;
            case "rock":
                var rock = new GameObject("rock") { layer = LayerMask.NameToLayer("static_solid") };
                rock.AddComponent<Collider>().radius = 1f;
                rock.transform.position = Point(a, 1);
                _world.Add(rock);
                break;
            case "rpc":
                // Ping takes a point from words 3 to 5 and joins the rest into one string, so rpc
                // bob Ping 1 0 2 over here sends (1, 0, 2) and "over here"; any other method gets
                // its remaining words as strings, arriving as sent from that peer's uid.
                object[] args = a[2] == "Ping" ? new object[] { Point(a, 3), string.Join(" ", a.Skip(6)) } : a.Skip(3).ToArray<object>();
                ZRoutedRpc.instance.Deliver(Peer(a[1]).m_uid, "PartyPlus_" + a[2], args);
                break;
            case "key": Engine.Press(Key(a[1])); break;
            case "hold": Engine.Hold(Key(a[1])); break;
            case "release": Engine.Release(Key(a[1])); break;
            // GameCamera only moves the camera's position, so the direction set here stays until
            // the next look.
            case "look": Cam().transform.forward = Point(a, 1) - Cam().transform.position; break;
            case "open": case "close": SetOpen(a[1], a[0] == "open"); break;
            case "click": Engine.Click(int.Parse(a[1])); break;
            case "slide": Engine.Slide(int.Parse(a[1]), Number(a[2])); break;
            case "drag":
                Engine.Mouse(EventType.MouseDown, new Vector2(Number(a[1]), Number(a[2])));
                Engine.Mouse(EventType.MouseDrag, new Vector2(Number(a[3]), Number(a[4])));
                Engine.Mouse(EventType.MouseUp, new Vector2(Number(a[3]), Number(a[4])));
                break;
            // Seconds become frames, rounded and at least one: wait 0.34 gives 3.4, so 3 frames;
            // wait 0 gives 1.
            case "wait": return Math.Max(1, (int)Math.Round(Number(a[1]) / FrameTime));
            case "screen": break;
            default: return -1;
        }
        return 1;
    }

    private void StartWorld(string name, string player)
    {
        // The player name dedicated makes a dedicated server: an empty profile name, no camera,
        // and Game.Start spawns no local player.
        bool dedicated = player == "dedicated";
        var world = new GameObject("World");
        _world.Add(world);
        ZNet net = world.AddComponent<ZNet>();
        net.m_worldName = name;
        net.m_dedicated = dedicated;
        world.AddComponent<MessageHud>();
        world.AddComponent<Chat>();
        world.AddComponent<EnemyHud>();
        world.AddComponent<Game>().m_playerProfile = new PlayerProfile(dedicated ? "" : player);
        if (dedicated) return;
        var cam = new GameObject("Main Camera");
        _camera = cam.AddComponent<Camera>();
        cam.AddComponent<GameCamera>();
        _world.Add(cam);
    }

    private void Stop()
    {
        // The local player is made by Game.Start, not by the host, so it is added here to be
        // destroyed with the rest.
        if (Player.m_localPlayer != null) _world.Add(Player.m_localPlayer.gameObject);
        foreach (GameObject go in _world.Concat(_bodies.Values)) Object.Destroy(go);
        _world.Clear();
        _bodies.Clear();
        _peers.Clear();
        _camera = null;
    }

    /// <summary>join name [x y z [hp max]]: a ready peer, with a body where a position is given.</summary>
    private void Join(string[] a)
    {
        var peer = new ZNetPeer { m_playerName = a[1] };
        // join name x y z gives the peer a body, and join name x y z hp max also sets its health;
        // without a position the peer's character stays ZDOID.None.
        if (a.Length >= 5)
        {
            Player p = Body<Player>(a[1], Point(a, 2));
            if (a.Length >= 7) { p.m_health = Number(a[5]); p.m_maxHealth = Number(a[6]); }
            peer.m_characterID = p.GetZDOID();
            _bodies[a[1]] = p.gameObject;
        }
        World().m_peers.Add(peer);
        _peers[a[1]] = peer;
    }

    private T Body<T>(string name, Vector3 at) where T : Character, new()
    {
        // Throws with no world before any object is made; the body's ZDO also needs the ZDOMan the
        // world's ZNet creates.
        World();
        var go = new GameObject(name);
        T c = go.AddComponent<T>();
        c.m_name = name;
        go.transform.position = at;
        // Players are left out because Join tracks them in _bodies, so quit can destroy them
        // alone.
        if (!(c is Player)) _world.Add(go);
        return c;
    }

    private static void SetOpen(string what, bool open)
    {
        switch (what)
        {
            // Chat lives on the world object, so only chat needs a world; the other flags are
            // static and not reset by start or stop.
            case "chat": World(); Chat.instance.m_focused = open; break;
            case "console": Console.m_visible = open; break;
            case "textinput": TextInput.m_visible = open; break;
            case "menu": Menu.m_visible = open; break;
            case "inventory": InventoryGui.m_visible = open; break;
            case "map": Minimap.m_open = open; break;
            case "store": StoreGui.m_visible = open; break;
            default: throw new ArgumentException("nothing called " + what);
        }
    }

    /// <summary>The last frame's GUI record (each text once, the numbered controls), the cursor, the game's input and its bars.</summary>
    private void PrintScreen()
    {
        var seen = new HashSet<string>();
        var fonts = new HashSet<string>();
        foreach (Drawn d in Engine.Record)
        {
            string tint = d.Tint.IsWhite ? "" : " tint " + ColorUtility.ToHtmlStringRGBA(d.Tint);
            // Rich-text tags are removed, shortest match first: <b>Hi</b> prints as Hi.
            string text = System.Text.RegularExpressions.Regex.Replace(d.Text ?? "", "<.*?>", "");
            if (d.Kind == "label") fonts.Add(d.Font ?? "default");
            // Controls print with the number that click and slide take, toggles with on or off,
            // sliders with value and range; windows print their rect; other labels print once per
            // text, and any other kind only when tinted.
            if (d.Control >= 0)
                Print($"[{d.Control}] {d.Kind} «{text}»" + (d.Kind == "toggle" ? (d.Value > 0 ? " on" : " off") : "")
                      + (d.Kind == "slider" ? FormattableString.Invariant($" {d.Value:0.###} ({d.Min}..{d.Max})") : ""));
            else if (d.Kind == "window") Print($"window «{text}» @{d.Rect}");
            else if (d.Kind == "label" ? seen.Add(text) : !d.Tint.IsWhite) Print($"{(d.Kind == "label" ? "«" + text + "»" : d.Kind)} @{d.Rect}{tint}");
        }
        Player me = Player.m_localPlayer;
        string input = me == null ? "no player" : $"controller {(me.GetComponent<PlayerController>().TakeInput() ? "yes" : "no")}, player {(me.TakeInput() ? "yes" : "no")}";
        // Bars come from the first EnemyHud among the world objects; with no world the list is
        // empty.
        var bars = _world.Select(go => go.GetComponent<EnemyHud>()).FirstOrDefault(h => h != null)?.ShownBars() ?? Enumerable.Empty<string>();
        Print($"cursor {Cursor.lockState}, {(Cursor.visible ? "visible" : "hidden")}; game takes input: {input}; "
              + $"game bars over: {string.Join(", ", bars)}; fonts: {string.Join(", ", fonts)}");
    }

    private static void Print(string s) => System.Console.WriteLine("  " + s);
    private ZNetPeer Peer(string name) => _peers.TryGetValue(name, out ZNetPeer p) ? p : throw new ArgumentException("nobody called " + name + " is connected");
    private static ZNet World() => ZNet.instance ?? throw new InvalidOperationException("no world: start one first");
    private Camera Cam() => _camera ?? throw new InvalidOperationException("no camera: start a world hosted by a player");
    /// <summary>
    /// Invariant culture, so 0.5 parses the same under any system locale.
    /// </summary>
    private static float Number(string s) => float.Parse(s, CultureInfo.InvariantCulture);
    private static Vector3 Point(string[] a, int i) => new Vector3(Number(a[i]), Number(a[i + 1]), Number(a[i + 2]));
    private static KeyCode Key(string s) => Enum.Parse<KeyCode>(s, true);

    /// <summary>Leaves the world and destroys the plugin, as closing the game does; its patches go with it.</summary>
    public void Dispose()
    {
        Stop();
        Engine.Frame(FrameTime);
        Object.Destroy(Plugin);
    }
}
