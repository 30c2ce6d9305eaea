/*
 * Starts the plugin's server side on the test's Game and joins it as clients. Each case is judged
 * by the calls a client receives, the console output, world.txt and the log file. A gated client
 * gets VG_Settings and then PeerInfo, an ungated one gets only PeerInfo, and a refused one gets
 * Error 3.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using Xunit;

namespace PribeLia.Tests
{
    // The plugin on a dedicated server; each test plays the client.
    public class ServerTests : GameTest
    {
        [Fact]
        public void LoadBindsTheConfigPatchesAndRegistersTheCommand()
        {
            // The config written by the first load keeps the admin's SkillCap = 30 beside the
            // other keys.
            string cfg = File.ReadAllText(Path.Combine(LoadDir, "BepInEx", "config", "digi.draravo.gate.cfg"));
            // Newlines around each line make it match only as a whole line, so "ExemptIds = " must
            // have nothing after it.
            foreach (string line in new[] { "Enabled = true", "SeasonId = S2", "SkillCap = 30", "RequireMod = true", "NemesisScore = 5000", "ExemptIds = " })
                Assert.Contains("\n" + line + "\n", cfg);
            Assert.Contains("## Server only. Master switch for the season gate.", cfg);
            Assert.Contains("PribeLia 0.3.1 loaded.", LoadOutput);
            Assert.True(Terminal.commands.ContainsKey("vg_season"));
            Assert.Contains(Plugin.PluginGuid, Harmony.GetPatchInfo(AccessTools.Method(typeof(Player), "TakeInput")).Owners);
        }

        [Fact]
        public void ClientWithThePluginJoinsAndIsGated()
        {
            Remote client = Join(Game.StartServer(0), "111");
            // 30 is the edited SkillCap and 5000 the NemesisScore, and both are sent before the
            // PeerInfo answer.
            Assert.Equal(new[] { "VG_Settings S2 30 5000", "PeerInfo" }, client.Calls);
            Assert.Contains("player 111 joined", Out.ToString());
        }

        /// <summary>
        /// A null version sends no hello. 0.4.0 differs in minor from the loaded 0.3.1, while 0.3.9
        /// shares 0.3 and joins.
        /// </summary>
        [Theory]
        [InlineData(null, false)]
        [InlineData("0.4.0", false)]
        [InlineData("0.3.9", true)]
        public void OnlyTheSameMajorMinorJoins(string version, bool joins)
        {
            Remote client = Join(Game.StartServer(0), "111", version);
            Assert.Equal(joins ? new[] { "VG_Settings S2 30 5000", "PeerInfo" } : new[] { "Error 3" }, client.Calls);
            if (!joins) Assert.Contains("refused 111", Out.ToString());
        }

        [Theory]
        [InlineData("RequireMod", null)]
        [InlineData("Enabled", null)]
        [InlineData("Enabled", Plugin.PluginVersion)]
        public void SwitchedOffEveryoneJoinsUngated(string setting, string version)
        {
            // With either switch off, a client gets only PeerInfo and no settings, whether it
            // sends no hello or a matching one.
            Set(setting, false);
            Assert.Equal(new[] { "PeerInfo" }, Join(Game.StartServer(0), "111", version).Calls);
        }

        [Fact]
        public void ExemptIdsJoinUngatedAsWholeTokens()
        {
            // 222 is exempt, but 76561 only begins with 7656 and so is gated.
            Set("ExemptIds", "7656; 222");
            int port = Game.StartServer(0);
            Assert.Equal(new[] { "PeerInfo" }, Join(port, "222").Calls);
            Assert.Equal(new[] { "VG_Settings S2 30 5000", "PeerInfo" }, Join(port, "76561").Calls);
        }

        [Fact]
        public void NonDedicatedHostGatesNobody()
        {
            // A non-dedicated host has no hello handler, so both clients, with and without a
            // hello, get in ungated.
            int port = Game.StartServer(0, dedicated: false);
            Assert.Equal(new[] { "PeerInfo" }, Join(port, "111", null).Calls);
            Assert.Equal(new[] { "PeerInfo" }, Join(port, "222").Calls);
            Assert.Contains("no handler for the call VG_Hello", Out.ToString());
        }

        [Fact]
        public void FirstConnectionArmsTheCleanedConfigSeason()
        {
            // The label is cleaned to s-3, sent to the client, written to world.txt and logged as
            // armed on first run.
            Set("SeasonId", " s-3! ");
            Assert.Equal("VG_Settings s-3 30 5000", Join(Game.StartServer(0), "111").Calls[0]);
            Assert.Equal("vg_season s-3", File.ReadAllText(Path.Combine(Dir, "world.txt")).Trim());
            Assert.EndsWith("|server|armed|s-3 (first run)", File.ReadAllText(LogFile).Trim());
        }

        [Fact]
        public void TheWorldKeyWinsOverAChangedConfigUntilAnAdminArms()
        {
            // The stored S1 beats the config's S4 for every join, and the mismatch warning prints
            // once across two joins.
            File.WriteAllText(Path.Combine(Dir, "world.txt"), "vg_season S1\n");
            Set("SeasonId", "S4");
            int port = Game.StartServer(0);
            Assert.Equal("VG_Settings S1 30 5000", Join(port, "111").Calls[0]);
            Assert.Equal("VG_Settings S1 30 5000", Join(port, "222").Calls[0]);
            Assert.Single(Out.ToString().Split('\n'), l => l.Contains("SeasonId in the config is 'S4'"));

            // The bare command reports both seasons, and arm moves the world to the config's S4,
            // which the next joiner 333 receives.
            Game.Run("vg_season");
            Assert.Contains("[gate] armed: S1, config: S4 (DIFFERENT", Out.ToString());
            Game.Run("vg_season arm");
            Assert.Contains("[gate] world armed for season 'S4' (was S1)", Out.ToString());
            Assert.Equal("VG_Settings S4 30 5000", Join(port, "333").Calls[0]);
        }

        [Fact]
        public void OnlyAnAdminArmsFromAClient()
        {
            // Only 222 is an admin, so 111 gets a refusal while 222 arms the default S2 over S1.
            File.WriteAllText(Path.Combine(Dir, "adminlist.txt"), "222\n");
            File.WriteAllText(Path.Combine(Dir, "world.txt"), "vg_season S1\n");
            int port = Game.StartServer(0);
            Remote[] clients = { Join(port, "111"), Join(port, "222") };
            foreach (Remote client in clients)
            {
                client.Rpc.Invoke("VG_Season", "arm");
                Until(() => client.Calls.Last().StartsWith("VG_Msg"), client);
            }
            Assert.Equal("VG_Msg only an admin can arm a season.", clients[0].Calls.Last());
            Assert.StartsWith("VG_Msg world armed for season 'S2' (was S1)", clients[1].Calls.Last());
        }

        [Fact]
        public void ReportsLandInTheLogMadeSafe()
        {
            Remote client = Join(Game.StartServer(0), "111");
            client.Rpc.Invoke("VG_Report", "reset", "Ragna|x\ny");
            client.Rpc.Invoke("VG_Report", "forget", "Ragna");
            Until(() => File.Exists(LogFile) && File.ReadAllLines(LogFile).Length == 3, client);
            string[] log = File.ReadAllLines(LogFile);
            // Entries read time|id|kind|text, with '|' in the text turned to '/' and the newline
            // turned to a space.
            Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\|111\|reset\|Ragna/x y$", log[1]);
            Assert.EndsWith("|111|forget|Ragna", log[2]);
            Assert.Contains("professions: ", Out.ToString());
        }
    }
}
