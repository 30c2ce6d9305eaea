using System;
using System.Collections;
using System.Reflection;
using HarmonyLib;

namespace PribeLia
{
    // The armed season is a global key of the world, kept by ZoneSystem, so
    // the game saves it into the world file itself.
    internal static class Season
    {
        internal const string Key = "vg_season";

        // the config value the last mismatch warning was given for, so it is
        // given once
        private static string s_warnedFor;

        // ----- the armed season -----

        // The server's answer for a connection. The key in the world wins over
        // the config: the config is only the value for the next time an admin
        // asks, and a world that is already running after a new season has been
        // armed must stay where it is.
        internal static string Armed(string cfg)
        {
            string cur = Read();
            if (string.IsNullOrEmpty(cur))
            {
                // Reached only if the cleaned config is empty, which CleanSeason never returns.
                // Nothing is armed in that case.
                if (string.IsNullOrEmpty(cfg)) return cfg;
                // The first connection to a world with no armed season arms the config label and
                // records it in the log.
                Write(cfg);
                Plugin.Note("season '" + cfg + "' armed from the config: this world had no armed season yet.");
                Plugin.LogLine("server", "armed", cfg + " (first run)");
                return cfg;
            }
            // The comparison ignores case, so "s3" in the config matches "S3" in the world. The
            // config's spelling is returned.
            if (Same(cur, cfg)) return cfg;
            // The warning is given once for each distinct config value, so that every joining
            // player does not repeat it.
            if (s_warnedFor != cfg)
            {
                s_warnedFor = cfg;
                Plugin.Warn("SeasonId in the config is '" + cfg + "' but this world is armed for '" + cur + "'. The gate keeps using '" +
                    cur + "'. If a new season is really meant to start, an admin runs `vg_season arm` in game.");
            }
            return cur;
        }

        internal static string Status(string cfg)
        {
            string cur = Read();
            return "armed: " + (string.IsNullOrEmpty(cur) ? "(none)" : cur) +
                ", config: " + cfg + (Same(cur, cfg) ? " (same)" : " (DIFFERENT - run `vg_season arm` to switch the world to the config value)");
        }

        internal static string Arm(string cfg)
        {
            if (string.IsNullOrEmpty(cfg)) return "config SeasonId is empty, nothing armed.";
            string cur = Read();
            if (Same(cur, cfg)) return "world is already armed for '" + cfg + "'.";
            Write(cfg);
            // The mismatch warning is reset, so a later difference between config and world is
            // warned about again.
            s_warnedFor = null;
            Plugin.Note("season armed by admin: '" + cur + "' -> '" + cfg + "'. Every character that does not carry this mark is asked to reset on its next join.");
            Plugin.LogLine("server", "armed", cfg + " (was " + (cur ?? "none") + ")");
            return "world armed for season '" + cfg + "' (was " + (cur ?? "none") + "). Characters without this mark are asked to reset on their next join.";
        }

        // ----- reading and writing the key -----

        internal static bool Same(string a, string b)
        {
            // Returns false when a is null or empty, so an unarmed world never counts as the same
            // as any config value.
            return !string.IsNullOrEmpty(a) && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        private static IDictionary Values()
        {
            ZoneSystem zs = ZoneSystem.instance;
            if (zs == null) throw new InvalidOperationException("ZoneSystem is not up yet");
            FieldInfo f = AccessTools.Field(typeof(ZoneSystem), "m_globalKeysValues");
            IDictionary d = f != null ? f.GetValue(zs) as IDictionary : null;
            if (d == null) throw new MissingFieldException("ZoneSystem.m_globalKeysValues");
            return d;
        }

        // null means the key is not there
        private static string Read()
        {
            IDictionary values = Values();
            foreach (DictionaryEntry e in values)
            {
                string k = e.Key as string;
                // The key is matched without regard to case, and the stored value is cleaned
                // again, so hand-edited values come out in the same form.
                if (k != null && string.Equals(k, Key, StringComparison.OrdinalIgnoreCase)) return Rules.CleanSeason(e.Value as string);
            }
            return null;
        }

        private static void Write(string label)
        {
            ZoneSystem zs = ZoneSystem.instance;
            MethodInfo set = AccessTools.Method(typeof(ZoneSystem), "SetGlobalKey", new[] { typeof(string), typeof(string) });
            // With the two-argument form available, the label is stored as the key's value.
            if (set != null) set.Invoke(zs, new object[] { Key, label });
            else
            {
                // a game build that only takes the key names the value after a
                // space, the way the console does
                MethodInfo one = AccessTools.Method(typeof(ZoneSystem), "SetGlobalKey", new[] { typeof(string) });
                if (one == null) throw new MissingMethodException("ZoneSystem.SetGlobalKey");
                one.Invoke(zs, new object[] { Key + " " + label });
            }
            // Reading the key back catches a game build that accepts the call but stores the value
            // in some other way.
            string now = Read();
            if (!Same(now, label))
            {
                // the value did not stick, so the single argument form is tried
                // once more
                MethodInfo one = AccessTools.Method(typeof(ZoneSystem), "SetGlobalKey", new[] { typeof(string) });
                if (one != null)
                {
                    one.Invoke(zs, new object[] { Key + " " + label });
                    now = Read();
                }
                // The exception reaches the caller. In Armed it leaves the player ungated, and in
                // Arm it goes back as the reply.
                if (!Same(now, label)) throw new InvalidOperationException("global key did not stick (read back '" + now + "')");
            }
        }

        // ----- who may arm -----

        // true if the host is in the server's admin list (adminlist.txt)
        internal static bool IsAdmin(string host)
        {
            ZNet net = ZNet.instance;
            if (net == null || string.IsNullOrEmpty(host)) return false;
            FieldInfo f = AccessTools.Field(typeof(ZNet), "m_adminList");
            object list = f != null ? f.GetValue(net) : null;
            if (list == null) return false;
            // The game's own id check is preferred. If the call fails, the plain Contains on the
            // list is used instead.
            MethodInfo contains = AccessTools.Method(typeof(ZNet), "ListContainsId");
            if (contains != null)
            {
                try { return (bool)contains.Invoke(net, new object[] { list, host }); } catch { }
            }
            MethodInfo m = list.GetType().GetMethod("Contains", new[] { typeof(string) });
            return m != null && ((bool)m.Invoke(list, new object[] { host }));
        }
    }
}
