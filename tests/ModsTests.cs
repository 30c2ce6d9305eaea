/*
 * Loads the mods' assembly partway through and checks both sides of the plugin against it. As a
 * server, a forget report clears the sender's professions record only once the mods are present.
 * As a client, joining a server overwrites the nemesis scores.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using StarLevelSystem.common;
using StarLevelSystem.modules.NemesisSystem;
using Xunit;

namespace PribeLia.Tests
{
    // The two other mods, missing at first and then installed as the game installs a plugin.
    public class ModsTests : GameTest
    {
        [Fact]
        public void ProfessionsAndNemesisAreSetBackWhenTheModsAreInstalled()
        {
            Remote client = Join(Game.StartServer(0), "111");
            client.Rpc.Invoke("VG_Report", "forget", "Ragna");
            // The mods are not loaded yet, so the forget only logs that the record is kept.
            Until(() => Out.ToString().Contains("Draravo Professions 0.5.15+ not found, Ragna keeps its record."), client);

            Chainloader.Load(Path.Combine(AppContext.BaseDirectory, "Mods.dll"));
            string records = Path.Combine(Paths.ConfigPath, "professions.txt");
            // Both records name Ragna, but only the one keyed by the sender's id 111 may be
            // removed.
            File.WriteAllLines(records, new[] { "111|Ragna|smith", "222|Ragna|cook" });
            client.Rpc.Invoke("VG_Report", "forget", "Ragna");
            Until(() => Out.ToString().Contains("professions: Ragna (111) record cleared."), client);
            Assert.Equal(new[] { "222|Ragna|cook" }, File.ReadAllLines(records));

            // Leaves the server so the same Game can join a served remote as client 222.
            Game.Logout(false, false);
            // Seeds 9000 and 1, values that the join must overwrite.
            Nemesis.Set();
            Serve("222");
            // 4000 is the nemesis value that Serve sends by default, and the live score drops to
            // 0.
            Assert.Equal(4000f, Nemesis.CachedScore());
            Assert.Equal(0f, Nemesis.Score());
        }

        // The mods' types are named only in here, so their assembly loads when the game installs it.
        private static class Nemesis
        {
            /// <summary>
            /// NoInlining keeps each reference to the mods' types inside its own method, so the
            /// test method compiles without them.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static void Set()
            {
                NemesisSystem.PlayerScore = new DataObjects.ScoreData { Score = 9000f };
                NemesisSystem.CachedPlayerScore = 1f;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public static float CachedScore() { return NemesisSystem.CachedPlayerScore; }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public static float Score() { return NemesisSystem.PlayerScore.Score; }
        }
    }
}
