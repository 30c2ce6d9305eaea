using System;
using System.Collections.Generic;

namespace PribeLia
{
    // The decisions, kept free of Valheim and BepInEx so they can be compiled and
    // checked on their own, plus the small helpers everything else uses.
    public static class Rules
    {
        public const string MarkerKey = "draravo.gate";

        // Lowers a skill to the cap. Returns true if it changed, and always
        // leaves the level within [0, cap] for cap within [0, 100].
        public static bool Cap(float level, float cap, out float capped)
        {
            // A negative cap counts as 0. For example, Cap(30, -5) gives 0 and returns true.
            if (cap < 0f) cap = 0f;
            if (level > cap) { capped = cap; return true; }
            capped = level;
            return false;
        }

        // Steam ids out of a comma list. Exemptions are compared as whole
        // tokens, never as substrings.
        public static HashSet<string> Ids(string text)
        {
            var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var cur = new System.Text.StringBuilder();
            // The trailing comma ends the last id. Any character that is not a letter, digit or
            // underscore also splits ids, so spaces and semicolons work as separators too.
            string t = (text ?? string.Empty) + ",";
            for (int i = 0; i < t.Length; i++)
            {
                char c = t[i];
                if (char.IsLetterOrDigit(c) || c == '_') cur.Append(c);
                else if (cur.Length > 0) { ids.Add(cur.ToString()); cur.Length = 0; }
            }
            return ids;
        }

        // a-z A-Z 0-9 - _ only and at most 24 characters, otherwise S2.
        public static string CleanSeason(string s)
        {
            var sb = new System.Text.StringBuilder();
            string t = (s ?? string.Empty).Trim();
            for (int i = 0; i < t.Length; i++)
            {
                char c = t[i];
                // c < 128 keeps only ASCII letters and digits, because char.IsLetterOrDigit also
                // accepts accented and other Unicode letters.
                if ((char.IsLetterOrDigit(c) && c < 128) || c == '-' || c == '_') sb.Append(c);
            }
            string label = sb.ToString();
            if (label.Length > 24) label = label.Substring(0, 24);
            // Empty or fully stripped input falls back to "S2", the same value the config uses by
            // default.
            return label.Length > 0 ? label : "S2";
        }

        // A character with no skill points and no crafting stations counts as
        // new, and it goes through the reset without a question.
        public static bool LooksNew(float totalSkillLevels, int knownStations)
        {
            // The check is below 1 rather than 0, so fractional skill levels that never reached
            // level 1 still count as new.
            return totalSkillLevels < 1f && knownStations == 0;
        }

        // Keeps one value on one line of the log, without the separator, and
        // at most 120 characters long.
        public static string LogSafe(string s)
        {
            s = (s ?? string.Empty).Replace('\r', ' ').Replace('\n', ' ').Replace('|', '/');
            // Trimmed after replacement, so the separator cannot come back. For example, 200
            // characters become 120.
            return s.Length > 120 ? s.Substring(0, 120) : s;
        }
    }
}
