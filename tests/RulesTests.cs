/*
 * Calls Rules' pure helpers directly, with no game running, and checks each result against a
 * worked input.
 */
using Xunit;

namespace PribeLia.Tests
{
    public class RulesTests
    {
        [Fact]
        public void CapLowersOnlyAboveTheCapAndCountsANegativeCapAsZero()
        {
            Assert.True(Rules.Cap(40f, 25f, out float capped));
            Assert.Equal(25f, capped);
            // A value equal to the cap is not above it, so the call returns false while capped
            // still holds 25.
            Assert.False(Rules.Cap(25f, 25f, out capped));
            Assert.Equal(25f, capped);
            // A cap of -5 counts as 0, so 30 is lowered to 0.
            Assert.True(Rules.Cap(30f, -5f, out capped));
            Assert.Equal(0f, capped);
        }

        [Fact]
        public void IdsAreWholeTokensSplitOnAnyOtherCharacter()
        {
            // Commas, semicolons and spaces split tokens, an underscore stays inside a token, and
            // empty pieces are dropped.
            var ids = Rules.Ids("7656, abc;d_1  x,,");
            Assert.Equal(new[] { "7656", "abc", "d_1", "x" }, ids);
            // Lookups ignore case but match only whole tokens, so 76561 does not match 7656.
            Assert.Contains("ABC", ids);
            Assert.DoesNotContain("76561", ids);
            Assert.Empty(Rules.Ids(null));
        }

        [Fact]
        public void CleanSeasonKeepsAsciiLabelsOfAtMost24AndFallsBackToS2()
        {
            // The label is trimmed, '!' is dropped, '-', '_' and case are kept, and non-ASCII
            // letters such as é are removed.
            Assert.Equal("s-3_x", Rules.CleanSeason(" s-3!_x "));
            Assert.Equal("a1", Rules.CleanSeason("aé1"));
            Assert.Equal(new string('a', 24), Rules.CleanSeason(new string('a', 30)));
            // When nothing is left after cleaning, or the input is null, the result is S2.
            Assert.Equal("S2", Rules.CleanSeason("!!"));
            Assert.Equal("S2", Rules.CleanSeason(null));
        }

        [Fact]
        public void LooksNewBelowOneSkillPointWithoutStations()
        {
            Assert.True(Rules.LooksNew(0.9f, 0));
            Assert.False(Rules.LooksNew(1f, 0));
            Assert.False(Rules.LooksNew(0f, 1));
        }

        [Fact]
        public void LogSafeKeepsOneLineWithoutTheSeparatorAndAtMost120()
        {
            // '|' becomes '/', and \r and \n each become a space.
            Assert.Equal("a/b  c", Rules.LogSafe("a|b\r\nc"));
            Assert.Equal("", Rules.LogSafe(null));
            Assert.Equal(120, Rules.LogSafe(new string('|', 200)).Length);
        }
    }
}
