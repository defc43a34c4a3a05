// The start: plays the host's part. It builds a small world as the game does, adds the plug-in to an object as
// BepInEx's loader does, and turns typed commands into key presses and frames.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;

/// <summary>
/// Builds one test world and drives it: Run turns a command line into frames or direct changes, and
/// Dispose tears it down. Engine is static, so a new Host's constructor resets it and destroys any
/// earlier Host's world.
/// </summary>
public sealed class Host : IDisposable
{
    public const long LocalPeer = 1001;
    public readonly List<string> Lines = new List<string>();
    public Player Player { get; private set; }
    public BepInExPlugin Plugin { get; private set; }
    public GameObject Scene { get; private set; }
    readonly Action<string> print;
    readonly Action<string> onLog;
    readonly Action<MessageHud.MessageType, string> onMessage;

    public Host(Action<string> print = null)
    {
        this.print = print;
        onLog = Print;
        onMessage = (type, text) => Print("[HUD:" + type + "] " + text);
        // Hooked before anything is built, so output raised while the world and plug-in are
        // created also goes to Print.
        Logger.Logged += onLog;
        MessageHud.Shown += onMessage;
        Engine.Reset();
        new ZDOMan(LocalPeer);
        // Far below the ground, whose top is at y 0, until a water command sets a level.
        Floating.s_waterLevel = -10000f;
        ZInput.Held.Clear();

        var ground = new GameObject("Ground") { layer = LayerMask.NameToLayer("terrain") };
        var box = ground.AddComponent<BoxCollider>();
        // Centre y -5 and height 10 span y -10 to 0, so the top face is y 0.
        box.center = new Vector3(0f, -5f, 0f); box.size = new Vector3(4000f, 10f, 4000f);
        ground.AddComponent<Heightmap>();

        Player = AddPlayer("Player", 1);
        Player.m_localPlayer = Player;
        new GameObject("_EnvMan").AddComponent<EnvMan>();
        new GameObject("_GameCamera").AddComponent<GameCamera>();
        new GameObject("_InventoryGui").AddComponent<InventoryGui>();

        // Added after the player and singletons, because AddComponent on this active object wakes
        // a behaviour at once; StartScene then comes after the plug-in.
        var manager = new GameObject("BepInEx_Manager");
        Plugin = manager.AddComponent<BepInExPlugin>();
        StartScene();
    }

    /// <summary>Adds a player standing at the origin facing +z, as the game spawns one.</summary>
    public Player AddPlayer(string name, long id)
    {
        var go = new GameObject(name) { layer = LayerMask.NameToLayer("character") };
        // Inactive while components are added, so nothing wakes until SetActive(true), which wakes
        // the components in the order added, after m_playerID is set.
        go.SetActive(false);
        go.AddComponent<ZNetView>();
        var player = go.AddComponent<Player>();
        player.m_playerID = id;
        go.SetActive(true);
        return player;
    }

    /// <summary>Runs ZNetScene's Awake as a new scene does, with the game's one hit-effect prefab.</summary>
    public ZNetScene StartScene()
    {
        var templates = new GameObject("_Prefabs");
        // The inactive holder keeps vfx_HitSparks unwoken and out of Nearest's search, like a
        // prefab template.
        templates.SetActive(false);
        new GameObject("vfx_HitSparks").transform.SetParent(templates.transform, false);
        Scene = new GameObject("_NetScene");
        // Inactive until m_prefabs is filled, so ZNetScene's Awake, sent by SetActive(true), sees
        // the list.
        Scene.SetActive(false);
        var scene = Scene.AddComponent<ZNetScene>();
        scene.m_prefabs = new List<GameObject> { templates.transform.GetChild(0).gameObject };
        Scene.SetActive(true);
        return scene;
    }

    public void Print(string line)
    {
        Lines.Add(line);
        print?.Invoke(line);
    }

    /// <summary>Runs frames with the keys held, feeding Player.SetControls as the game's controller does.</summary>
    public void Frames(int count, params KeyCode[] keys)
    {
        for (int i = 0; i < count; i++)
        {
            ZInput.Held.Clear();
            foreach (var key in keys) ZInput.Held.Add(key);
            if (Player.m_localPlayer)
            {
                // With W and D held, move is (1, 0, 1); A and D together cancel to 0.
                var move = new Vector3(Held(KeyCode.D) - Held(KeyCode.A), 0f, Held(KeyCode.W) - Held(KeyCode.S));
                Player.m_localPlayer.SetControls(move, false, false, false, false, false, false,
                    ZInput.Held.Contains(KeyCode.Space), false, false, false, false);
            }
            Engine.Frame();
        }
        // Cleared after the last frame, so no key stays held past this call.
        ZInput.Held.Clear();
    }

    static float Held(KeyCode key) => ZInput.Held.Contains(key) ? 1f : 0f;

    /// <summary>The nearest live object whose name contains the text.</summary>
    public GameObject Nearest(string text) => UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None)
        .Where(t => t.name.Contains(text)).OrderBy(t => Vector3.Distance(t.position, Player.transform.position))
        .Select(t => t.gameObject).FirstOrDefault();

    public void Run(string line)
    {
        // Text from # on is dropped: "wait 5 # settle" runs as "wait 5".
        int hash = line.IndexOf('#');
        if (hash >= 0) line = line.Substring(0, hash);
        var words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return;
        // Invariant culture reads "1.5" the same on every locale; a missing or malformed word
        // throws out of Run.
        float F(int i) => float.Parse(words[i], CultureInfo.InvariantCulture);
        KeyCode Key(string name) => (KeyCode)Enum.Parse(typeof(KeyCode), name, true);
        switch (words[0])
        {
            // One frame with the key down, then one with all keys up, so a release follows.
            case "press": Frames(1, Key(words[1])); Frames(1); break;
            // The last word is the frame count and the words between are keys: "hold w d 50" holds
            // W and D for 50 frames.
            case "hold": Frames(int.Parse(words[words.Length - 1]), words.Skip(1).Take(words.Length - 2).Select(Key).ToArray()); break;
            case "wait": Frames(int.Parse(words[1])); break;
            case "goto": Player.transform.position = new Vector3(F(1), F(2), F(3)); break;
            case "use": Use(words[1]); break;
            case "look":
                // Nearest takes the active object closest to the player whose name contains the
                // word, case-sensitively; the search then walks up through its ancestors.
                var seen = Nearest(words[1]);
                var hover = seen ? seen.GetComponentInParent<Hoverable>() : null;
                Print(hover == null ? "Nothing to look at: " + words[1] : hover.GetHoverText());
                break;
            case "put":
                var open = InventoryGui.instance ? InventoryGui.instance.CurrentContainer : null;
                if (!open) { Print("No container is open."); break; }
                Print(open.GetInventory().AddItem(words[1], int.Parse(words[2])) ? "Put " + words[2] + " " + words[1] : "The container is full.");
                break;
            case "close": if (InventoryGui.IsVisible()) InventoryGui.instance.Hide(); break;
            case "wind": EnvMan.instance.SetWind(new Vector3(F(1), 0f, F(2))); break;
            case "water": Floating.s_waterLevel = F(1); break;
            case "where": Where(); break;
            default: Print("Unknown command: " + words[0]); break;
        }
    }

    void Use(string name)
    {
        var target = Nearest(name);
        var use = target ? target.GetComponentInParent<Interactable>() : null;
        if (use == null) { Print("Nothing to use: " + name); return; }
        use.Interact(Player.m_localPlayer, false, false);
        var open = InventoryGui.instance ? InventoryGui.instance.CurrentContainer : null;
        // Contents print only if the interaction left a container current and the GUI visible.
        if (open && InventoryGui.IsVisible())
            Print("Open: " + open.m_name + " " + open.m_width + "x" + open.m_height + ": " + string.Join(", ",
                open.GetInventory().GetAllItems().Select(i => i.m_name + " x" + i.m_stack)));
    }

    void Where()
    {
        foreach (var root in Engine.Roots()) Print(root.name + " " + root.transform.position);
        Print("Player " + Player.transform.position + (Player.IsAttached() ? " seated on " + Player.GetAttachPoint().name : ""));
        if (GameCamera.instance) Print("Camera distance " + GameCamera.instance.m_actualDistance.ToString("0.00", CultureInfo.InvariantCulture));
    }

    public void Dispose()
    {
        // Destroyed first and at once, since no frame is running, so its OnDisable and OnDestroy
        // run while the rest of the world still exists.
        if (Plugin) UnityEngine.Object.Destroy(Plugin.gameObject);
        Engine.Reset();
        // Unhooked last, so output during teardown still reaches Print.
        Logger.Logged -= onLog;
        MessageHud.Shown -= onMessage;
    }
}
