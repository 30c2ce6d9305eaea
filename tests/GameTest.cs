using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using PribeLia;
using Xunit;

// The plugin's statics and Harmony's patches are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PribeLia.Tests
{
    // The plugin is installed once, as the game loads it; each test then runs one side, a server
    // or a client, in a game of its own, and plays the other side through a ZRpc.
    public abstract class GameTest : IDisposable
    {
        protected static readonly string LoadDir, LoadOutput;
        protected readonly StringWriter Out = new StringWriter();
        protected readonly string Dir;
        protected readonly Game Game;
        private TcpListener m_listener;

        static GameTest()
        {
            LoadDir = NewDir();
            new Game(LoadDir);
            // an admin's edit before the first start
            File.WriteAllText(Path.Combine(Paths.ConfigPath, "digi.draravo.gate.cfg"), "[Server]\nSkillCap = 30\n");
            var output = new StringWriter();
            System.Console.SetOut(output);
            Chainloader.Load(typeof(Plugin).Assembly.Location);
            LoadOutput = output.ToString();
        }

        protected GameTest()
        {
            System.Console.SetOut(Out);
            Dir = NewDir();
            Game = new Game(Dir);
            Set("Enabled", true);
            Set("RequireMod", true);
            Set("ExemptIds", "");
            Set("SeasonId", "S2");
        }

        public void Dispose()
        {
            Game.Logout(false, false);
            m_listener?.Stop();
        }

        private static string NewDir() { return Directory.CreateTempSubdirectory("pribelia").FullName; }

        protected static void Set<T>(string key, T value)
        {
            Chainloader.Plugins.OfType<Plugin>().Single().Config.Bind("Server", key, value, "").Value = value;
        }

        protected string LogFile { get { return Path.Combine(Paths.ConfigPath, "pribelia-log.txt"); } }

        // Runs the game's frames, and the other side's calls, until the condition holds.
        protected void Until(Func<bool> done, Remote other)
        {
            for (int i = 0; i < 500 && !done(); i++)
            {
                Game.Frame();
                other.Rpc.Update();
                Thread.Sleep(10);
            }
            Assert.True(done(), "timed out; output:\n" + Out);
        }

        // A client that joins the server of this test, saying hello with that version unless it is null.
        protected Remote Join(int port, string id, string version = Plugin.PluginVersion)
        {
            var client = new Remote(ZSocket.Connect(port, id));
            if (version != null) client.Rpc.Invoke("VG_Hello", version);
            client.Rpc.Invoke("PeerInfo");
            Until(() => client.Calls.Contains("PeerInfo") || client.Calls.Contains("Error 3"), client);
            return client;
        }

        // The server that the client of this test joins: it answers the hello with these settings
        // (none if season is null) and the PeerInfo with its own, which spawns the character.
        protected Remote Serve(string id, string season = "S3", int cap = 25, int nemesis = 4000)
        {
            var accepted = new ConcurrentQueue<ZSocket>();
            m_listener?.Stop();
            m_listener = ZSocket.Listen(0, accepted);
            Game.Connect(((System.Net.IPEndPoint)m_listener.LocalEndpoint).Port, id);
            ZSocket socket = null;
            for (int i = 0; i < 500 && !accepted.TryDequeue(out socket); i++) Thread.Sleep(10);
            var server = new Remote(socket);
            Until(() => server.Calls.Contains("PeerInfo"), server);
            Assert.Equal("VG_Hello " + Plugin.PluginVersion, server.Calls[0]);
            if (season != null) server.Rpc.Invoke("VG_Settings", season, cap, nemesis);
            server.Rpc.Invoke("PeerInfo");
            Until(() => Player.m_localPlayer != null, server);
            return server;
        }

        protected void WriteCharacter(string json) { File.WriteAllText(Path.Combine(Dir, "character.json"), json); }

        // The other side: every call it gets is kept as "Name arg arg".
        protected sealed class Remote
        {
            public readonly ZRpc Rpc;
            public readonly List<string> Calls = new List<string>();

            public Remote(ZSocket socket)
            {
                Rpc = new ZRpc(socket);
                Rpc.Register("PeerInfo", r => Calls.Add("PeerInfo"));
                Rpc.Register<int>("Error", (r, a) => Calls.Add("Error " + a));
                Rpc.Register<string>("VG_Hello", (r, a) => Calls.Add("VG_Hello " + a));
                Rpc.Register<string>("VG_Msg", (r, a) => Calls.Add("VG_Msg " + a));
                Rpc.Register<string>("VG_Season", (r, a) => Calls.Add("VG_Season " + a));
                Rpc.Register<string, string>("VG_Report", (r, a, b) => Calls.Add("VG_Report " + a + " " + b));
                Rpc.Register<string, int, int>("VG_Settings", (r, a, b, c) => Calls.Add("VG_Settings " + a + " " + b + " " + c));
            }
        }
    }
}
