// Stand-in for the game program and BepInEx's start: runs a dedicated server or a client on
// 127.0.0.1 with the plugins named on the command line installed, about 20 frames a second.
//   server DIR [--port N] [PLUGIN.dll ...]
//   client DIR ID [--port N] [PLUGIN.dll ...]
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

public class Game : MonoBehaviour
{
    public static Game instance;
    private readonly string m_dir;
    private readonly InventoryGui m_inventoryGui = new InventoryGui();
    private bool m_server;
    public bool m_quit;
    public DateTime m_started = DateTime.UtcNow;

    public Game(string dir)
    {
        instance = this;
        m_dir = Path.GetFullPath(dir);
        Paths.ConfigPath = Path.Combine(m_dir, "BepInEx", "config");
        Directory.CreateDirectory(Paths.ConfigPath);
        new Console();
    }

    private string CharacterFile { get { return Path.Combine(m_dir, "character.json"); } }

    public static int Main(string[] args)
    {
        List<string> rest = args.ToList();
        int at = rest.IndexOf("--port"), port = 2456;
        if (at >= 0 && at + 1 < rest.Count) { port = int.Parse(rest[at + 1]); rest.RemoveRange(at, 2); }
        bool server = rest.FirstOrDefault() == "server";
        if (rest.Count < (server ? 2 : 3) || !server && rest[0] != "client")
        {
            System.Console.Error.WriteLine("usage: server DIR [--port N] [PLUGIN.dll ...] | client DIR ID [--port N] [PLUGIN.dll ...]");
            return 2;
        }
        var game = new Game(rest[1]);
        foreach (string plugin in rest.Skip(server ? 2 : 3)) Chainloader.Load(Path.GetFullPath(plugin));
        if (server) System.Console.WriteLine("dedicated server on 127.0.0.1:" + game.StartServer(port));
        else game.Connect(port, rest[2]);

        var typed = new ConcurrentQueue<string>();
        new Thread(() => { for (string line; (line = System.Console.ReadLine()) != null;) typed.Enqueue(line); }) { IsBackground = true }.Start();
        while (!game.m_quit)
        {
            while (typed.TryDequeue(out string line)) game.Run(line);
            game.Frame();
            Thread.Sleep(50);
        }
        return 0;
    }

    // A dedicated server (or a host that plays too) with the world and the admin list of DIR.
    public int StartServer(int port, bool dedicated = true)
    {
        m_server = true;
        new ZoneSystem(Path.Combine(m_dir, "world.txt"));
        var net = new ZNet(true, dedicated);
        string admins = Path.Combine(m_dir, "adminlist.txt");
        if (File.Exists(admins)) net.m_adminList.AddRange(File.ReadAllLines(admins).Select(l => l.Trim()).Where(l => l.Length > 0));
        return net.Listen(port);
    }

    public void Connect(int port, string id)
    {
        m_server = false;
        new ZNet(false, false).Connect(port, id);
    }

    public void Frame()
    {
        // Unity advances Time.unscaledTime by itself; here each frame sets it from the wall clock
        // since m_started, so moving m_started back makes that much time seem to have passed.
        Time.unscaledTime = (float)(DateTime.UtcNow - m_started).TotalSeconds;
        ZNet.instance?.Update();
        Chainloader.Update();
    }

    // One typed line: the client's own words first, anything else goes to the console.
    public void Run(string line)
    {
        line = line.Trim();
        if (line.Length == 0) return;
        if (m_server) { Console.instance.TryRunCommand(line); return; }
        switch (line)
        {
            case "yes":
            case "no": UnifiedPopup.Press(line == "yes"); break;
            case "inventory":
                m_inventoryGui.m_visible = false;
                m_inventoryGui.Show();
                if (!m_inventoryGui.m_visible) System.Console.WriteLine("the inventory does not open");
                break;
            case "move":
                Player player = Player.m_localPlayer;
                System.Console.WriteLine(player == null ? "no character" : player.TakeInput() ? "the character moves" : "the character does not move");
                break;
            case "quit": Logout(true, true); break;
            default: Console.instance.TryRunCommand(line); break;
        }
    }

    internal void SpawnPlayer()
    {
        Player.m_localPlayer = Player.Load(CharacterFile);
        Player.m_localPlayer.AddComponent(new ZNetView());
        System.Console.WriteLine(Player.m_localPlayer.GetPlayerName() + " is in the world");
    }

    // Leaving a world: the character is saved, its windows close and the connection ends.
    internal void Leave(bool save)
    {
        if (save && Player.m_localPlayer != null) Player.m_localPlayer.Save(CharacterFile);
        Player.m_localPlayer = null;
        while (UnifiedPopup.IsVisible()) UnifiedPopup.Pop();
        ZNet.instance?.OnDestroy();
    }

    /// <summary>
    /// changeToStartScene is ignored: leaving always ends the frame loop in Main, where the game
    /// would go back to its start scene.
    /// </summary>
    public void Logout(bool save, bool changeToStartScene)
    {
        Leave(save);
        m_quit = true;
    }
}
