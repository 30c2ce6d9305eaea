// Stand-in for the mod Star Level System: where its Nemesis system keeps the local player's score.
namespace StarLevelSystem.common
{
    public static class DataObjects
    {
        public class ScoreData
        {
            public float Score;
        }
    }
}

namespace StarLevelSystem.modules.NemesisSystem
{
    public static class NemesisSystem
    {
        public static common.DataObjects.ScoreData PlayerScore;
        public static float CachedPlayerScore;
    }
}
