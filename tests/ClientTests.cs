/*
 * Xunit tests that run the plugin on a client and check the popup, the printed output, the
 * character and the calls the client sends to the test's end. Each test writes or leaves out
 * character.json, calls Serve, types lines through Game.Run and uses Until to wait for calls
 * before asserting. A skilled character is asked before it is reset, a new one is reset without a
 * question, and one that already carries the season marker is left alone. Declining or not
 * answering logs out and keeps the character as it was.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace PribeLia.Tests
{
    // The plugin on a client; each test plays the server.
    public class ClientTests : GameTest
    {
        /// <summary>
        /// A character with one skill above 25 and one below, two item stacks, known recipes,
        /// stations and biomes, a guardian power and a nemesis entry in custom data, so each part
        /// of a reset can be seen.
        /// </summary>
        private const string Skilled = @"{ ""m_name"": ""Ragna"",
            ""m_skills"": [{ ""m_name"": ""Swords"", ""m_level"": 40, ""m_accumulator"": 0.5 }, { ""m_name"": ""Run"", ""m_level"": 10, ""m_accumulator"": 0.5 }],
            ""m_inventory"": [""Sword"", ""Shield""], ""m_equipped"": [""Sword""],
            ""m_knownRecipes"": [""Sword""], ""m_knownStations"": { ""forge"": 2 }, ""m_knownMaterial"": [""Copper""],
            ""m_trophies"": [""Boar""], ""m_uniques"": [""Eikthyr""], ""m_knownBiome"": [""Meadows""],
            ""m_customData"": { ""SLS_NEM_SCOREDATA"": ""3 fights"" },
            ""m_guardianPower"": ""GP_Eikthyr"", ""m_guardianPowerCooldown"": 300, ""m_foods"": [""Honey""] }";

        [Fact]
        public void ASkilledCharacterIsAskedWithInputBlocked()
        {
            WriteCharacter(Skilled);
            Serve("222");
            Assert.True(UnifiedPopup.IsVisible());
            Game.Run("move");
            Game.Run("inventory");
            Assert.Contains("the character does not move", Out.ToString());
            Assert.Contains("the inventory does not open", Out.ToString());
            Game.Run("yes");
            Game.Run("move");
            Assert.Contains("the character moves", Out.ToString());
        }

        [Fact]
        public void YesResetsTheCharacter()
        {
            WriteCharacter(Skilled);
            Remote server = Serve("222");
            Game.Run("yes");
            Player p = Player.m_localPlayer;
            Assert.Empty(p.m_equipped);
            Assert.Equal(new[] { "Torch" }, p.m_inventory);
            Assert.Empty(p.m_knownRecipes.Concat(p.m_knownStations.Keys).Concat(p.m_knownMaterial).Concat(p.m_trophies).Concat(p.m_uniques).Concat(p.m_knownBiome));
            Assert.Equal("", p.m_guardianPower);
            Assert.Equal(0f, p.m_guardianPowerCooldown);
            Assert.Empty(p.m_foods);
            // Swords drops from 40 to 25 and loses its accumulator, while Run at 10 keeps both its
            // level and its 0.5.
            Assert.Equal(new[] { 25f, 0f, 10f, 0.5f }, p.m_skills.SelectMany(s => new[] { s.m_level, s.m_accumulator }));
            Assert.Equal(4000f, p.GetComponent<ZNetView>().GetZDO().m_floats["SLS_NEM_SCORE"]);
            Assert.Equal("S3", Assert.Single(p.m_customData, kv => kv.Key == Rules.MarkerKey).Value);
            Assert.False(p.m_customData.ContainsKey("SLS_NEM_SCOREDATA"));
            Assert.Contains("[Center] You enter Draravo season S3 with empty hands.", Out.ToString());
            Until(() => server.Calls.Count == 4, server);
            // The third call reports the reset: the two stacks are Sword and Shield, and only
            // Swords counts as lowered.
            Assert.Equal("VG_Report reset Ragna, existing character, 2 item stacks removed, 1 skills lowered to 25, nemesis score set to 4000 (history cleared)", server.Calls[2]);
            Assert.Equal("VG_Report forget Ragna", server.Calls[3]);
        }

        [Theory]
        [InlineData("no", "chose No")]
        [InlineData(null, "no answer")]
        public void NoOrNoAnswerDeclinesAndLogsOut(string typed, string why)
        {
            WriteCharacter(Skilled);
            Remote server = Serve("222");
            if (typed != null) Game.Run(typed);
            else
            {
                // No answer is typed; moving the start back 181 seconds makes the next Frame set
                // Time.unscaledTime that far on.
                Game.m_started = Game.m_started.AddSeconds(-181);
                Game.Frame();
            }
            Until(() => server.Calls.Last().StartsWith("VG_Report declined"), server);
            Assert.Equal("VG_Report declined " + why, server.Calls.Last());
            Assert.Null(ZNet.instance);
            Assert.True(Game.m_quit);
            Assert.False(UnifiedPopup.IsVisible());
            // The file still holds the guardian power, so the character was saved as it was before
            // the question.
            Assert.Contains("GP_Eikthyr", File.ReadAllText(Path.Combine(Dir, "character.json")));
        }

        [Fact]
        public void ANewCharacterIsResetWithoutAQuestion()
        {
            // No character file is written, so Player.Load returns a fresh Newcomer.
            Remote server = Serve("222");
            Until(() => server.Calls.Contains("VG_Report forget Newcomer"), server);
            Assert.StartsWith("VG_Report reset Newcomer, new character", server.Calls[2]);
            Assert.False(UnifiedPopup.IsVisible());
        }

        [Fact]
        public void AReturningCharacterIsLeftAsItIs()
        {
            // The custom data already holds draravo.gate = S3, so nothing is taken away and the
            // report is returning.
            WriteCharacter(@"{ ""m_name"": ""Ragna"", ""m_inventory"": [""Sword""], ""m_customData"": { ""draravo.gate"": ""S3"" } }");
            Remote server = Serve("222");
            Until(() => server.Calls.Count == 3, server);
            Assert.Equal("VG_Report returning Ragna", server.Calls[2]);
            Assert.Equal(new[] { "Sword" }, Player.m_localPlayer.m_inventory);
        }

        [Fact]
        public void LeavingAServerForgetsItsSeason()
        {
            Game.Run("vg_season");
            Assert.Contains("[gate] not connected to a gated server.", Out.ToString());
            WriteCharacter(Skilled);
            Remote first = Serve("222");
            Assert.True(UnifiedPopup.IsVisible());
            // Closing from the test's end makes the client's ZNet.Update find the connection gone
            // and call Leave, which pops the popup and clears ZNet.instance.
            first.Rpc.GetSocket().Close();
            Until(() => ZNet.instance == null, first);
            Assert.False(UnifiedPopup.IsVisible());

            // After a second connection made with season: null, vg_season asks the server with
            // VG_Season status, and no report or popup appears.
            Remote second = Serve("222", season: null);
            Game.Run("vg_season");
            Until(() => second.Calls.Contains("VG_Season status"), second);
            Assert.DoesNotContain(second.Calls, c => c.StartsWith("VG_Report"));
            Assert.False(UnifiedPopup.IsVisible());
        }
    }
}
