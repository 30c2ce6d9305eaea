using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace PribeLia
{
    // One world per season, a fresh character when a new season is armed.
    //
    // WHO KNOWS WHAT
    //  server   decides, keeps the log, stores the armed season as a global key
    //  client   obeys
    //
    // HOW A CHARACTER ENTERS A SEASON
    //  1. The client says hello when the connection opens and the server answers
    //     with the armed season id and the rules.
    //  2. A character with no skill points and no crafting stations goes through
    //     the reset silently.
    //  3. Anything else is asked, and input is blocked until the answer is there.
    //     Yes clears it and the log tells the admin. No, or no answer in time,
    //     takes the character back out of the world.
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "digi.draravo.gate";
        public const string PluginName = "PribeLia";
        public const string PluginVersion = "0.3.1";

        private const string LogFile = "pribelia-log.txt";

        /// <summary>
        /// Set first in Awake so Note and Warn work from here on; until then they log nothing and
        /// return.
        /// </summary>
        internal static Plugin Instance;
        private ConfigEntry<bool> _enabled;
        private ConfigEntry<string> _seasonId;
        private ConfigEntry<int> _skillCap;
        private ConfigEntry<int> _nemesisScore;
        private ConfigEntry<bool> _requireMod;
        private ConfigEntry<string> _exempt;

        // ---------- client ----------
        private static bool s_active;
        private static ZRpc s_serverRpc;
        private static bool s_checked;
        private static bool s_pending;
        private static float s_pendingSince;
        private const float AnswerSeconds = 180f;

        // ---------- the season the server is running ----------
        private static string s_season = string.Empty;
        private static int s_cap = 25;
        private static float s_nemesis = 5000f;

        // The keys Star Level System's Nemesis uses for the score and its history.
        private const string NemesisScoreKey = "SLS_NEM_SCORE";
        private const string NemesisDataKey = "SLS_NEM_SCOREDATA";

        // Everything the game lets a character know; all of it is cleared by the
        // reset.
        private static readonly string[] s_clearFields =
        {
            "m_knownRecipes", "m_knownStations", "m_knownMaterial",
            "m_trophies", "m_uniques", "m_knownBiome"
        };

        void Awake()
        {
            Instance = this;
            try
            {
                _enabled = Config.Bind("Server", "Enabled", true,
                    "Server only. Master switch for the season gate.");
                _seasonId = Config.Bind("Server", "SeasonId", "S2",
                    "Server only. Short label for this season. A character is reset once per label; " +
                    "changing the label makes every character go through the gate again.");
                _skillCap = Config.Bind("Server", "SkillCap", 25,
                    new ConfigDescription("Server only. Skills above this level are lowered to it when a character goes through the gate.",
                        new AcceptableValueRange<int>(0, 100)));
                _requireMod = Config.Bind("Server", "RequireMod", true,
                    "Server only. Turn away players who join without this mod (they see the game's " +
                    "'incompatible version' message). When false, players without the mod can join and are NOT gated.");
                _nemesisScore = Config.Bind("Server", "NemesisScore", 5000,
                    new ConfigDescription("Server only. The Star Level System Nemesis score every character is set back to when it " +
                        "goes through the gate (its fight history from earlier seasons is forgotten too). Use the NeutralScore " +
                        "from NemesisSettings.yaml." ,
                        new AcceptableValueRange<int>(0, 100000)));
                _exempt = Config.Bind("Server", "ExemptIds", "",
                    "Server only. Steam ids, separated by commas, that are never gated (for an admin test character).");

                // Patching comes after every config entry is bound, because the patched hooks read
                // those entries on the first connection.
                new Harmony(PluginGuid).PatchAll(typeof(Patches));

                new Terminal.ConsoleCommand("vg_season", "Draravo season gate: `vg_season` shows the armed season, `vg_season arm` (admin) arms the world for the config's SeasonId.",
                    args => ClientSeasonCommand(args));

                Logger.LogInfo(PluginName + " " + PluginVersion + " loaded.");
            }
            catch (Exception e)
            {
                Logger.LogError(PluginName + ": startup failed, mod inactive: " + e);
            }
        }

        internal static void Note(string s) { if (Instance != null) Instance.Logger.LogInfo(PluginName + ": " + s); }
        internal static void Warn(string s) { if (Instance != null) Instance.Logger.LogWarning(PluginName + ": " + s); }

        // Registers the gate's messages on every new connection: the server's on
        // a dedicated server, the client's otherwise, and the client says hello.
        internal static void OnNewConnection(ZNet znet, ZNetPeer peer)
        {
            // The hook also runs for a peer whose rpc is not set up yet; without an rpc nothing
            // can be registered or sent.
            if (Instance == null || peer == null || peer.m_rpc == null) return;
            if (znet.IsServer())
            {
                if (!znet.IsDedicated()) return; // the host's own character in a non-dedicated game is their choice
                ZRpc rpc = peer.m_rpc;
                rpc.Register<string>("VG_Hello", Instance.Server_Hello);
                rpc.Register<string, string>("VG_Report", Instance.Server_Report);
                rpc.Register<string>("VG_Season", Instance.Server_Season);
            }
            else
            {
                // A client clears its state before taking the new rpc, so settings left over from
                // an earlier server never apply here.
                ClearClient();
                s_serverRpc = peer.m_rpc;
                peer.m_rpc.Register<string, int, int>("VG_Settings", Client_Settings);
                peer.m_rpc.Register<string>("VG_Msg", Client_Msg);
                // Hello goes out only after VG_Settings is registered, so the server's reply
                // always has a handler.
                peer.m_rpc.Invoke("VG_Hello", new object[] { PluginVersion });
            }
        }

        // A new connection must not inherit the last server's season.
        private static void ClearClient()
        {
            s_active = false;
            s_season = string.Empty;
            s_serverRpc = null;
            s_checked = false;
            s_pending = false;
        }

        internal static void OnZNetGone() { ClearClient(); }

        // The major.minor part of a version. Both sides must share it, so
        // 0.7.16 against 0.7.17 counts as the same line.
        private static string MajorMinor(string v)
        {
            string[] p = (v ?? string.Empty).Split('.');
            return p.Length >= 2 ? p[0] + "." + p[1] : v;
        }

        // The host a connection came from, empty if it cannot be read.
        private static string HostOf(ZRpc rpc)
        {
            try { return rpc.GetSocket().GetHostName() ?? string.Empty; } catch { return string.Empty; }
        }

        private readonly static ConditionalWeakTable<ZRpc, object> s_hello =
            new ConditionalWeakTable<ZRpc, object>();

        private void Server_Hello(ZRpc rpc, string version)
        {
            // When the gate is switched off, no client is marked as having said hello. Then
            // Server_AllowPeerInfo lets everyone in only because it reads the same switch.
            if (!_enabled.Value) return;
            string host = HostOf(rpc);
            // A client on a different major.minor line is not marked, so with RequireMod on it is
            // refused later, at peer info.
            if (MajorMinor(version) != MajorMinor(PluginVersion))
            {
                Warn("player " + host + " has gate version '" + Rules.LogSafe(version) + "', server has " + PluginVersion + ".");
                return;
            }
            // The marker is stored before the exemption and season checks. An exempt player, or
            // one on a world with no season, is still let through the join check.
            if (!s_hello.TryGetValue(rpc, out _)) s_hello.Add(rpc, new object());
            // The host is compared as one whole token against the list. For example, "7656" does
            // not match "76561".
            if (Rules.Ids(_exempt.Value).Contains(host))
            {
                Note("player " + host + " is exempt; not gated.");
                return;
            }
            string armed;
            try { armed = Season.Armed(Rules.CleanSeason(_seasonId.Value)); }
            catch (Exception e)
            {
                Warn("could not read the armed season, player " + host + " is not gated: " + e.Message);
                return;
            }
            // Armed returns an empty string only when the config label is empty too. In that case
            // the client gets no settings and stays ungated.
            if (string.IsNullOrEmpty(armed)) return;
            // The client clamps these values again, so a changed config range cannot push a client
            // out of bounds.
            rpc.Invoke("VG_Settings", new object[] { armed, _skillCap.Value, _nemesisScore.Value });
        }

        // The season command sent by a client. Only an admin may arm a season.
        private void Server_Season(ZRpc rpc, string what)
        {
            string host = HostOf(rpc);
            string cfg = Rules.CleanSeason(_seasonId.Value);
            string reply;
            try
            {
                // Any other text, including a mistyped word, is answered with the status and
                // changes nothing.
                if (what == "arm") reply = Season.IsAdmin(host) ? Season.Arm(cfg) : "only an admin can arm a season.";
                else reply = Season.Status(cfg);
            }
            catch (Exception e) { reply = "season: " + e.Message; }
            Note("vg_season " + Rules.LogSafe(what) + " from " + host + ": " + reply);
            rpc.Invoke("VG_Msg", new object[] { reply });
        }

        // ---------------------------------------------------------------
        // the professions mod
        // ---------------------------------------------------------------
        // Draravo Professions keeps each player's professions itself, so the
        // gate asks it to forget a character that went through the reset.
        // Without that mod, or against an older release of it, nothing is
        // removed and the log says so.

        // One line per event, for an admin to read:
        //   time|host|kind|details
        // kinds: returning, declined, reset, forget, armed
        // details never contain the | character, so the file stays readable.
        internal static void LogLine(string host, string what, string details)
        {
            string line =
                DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) +
                "|" + Rules.LogSafe(host) +
                "|" + Rules.LogSafe(what) +
                "|" + Rules.LogSafe(details);
            // The log lives next to the config. A failed write only warns, so a locked file never
            // stops a reset or a join.
            try { File.AppendAllText(Path.Combine(BepInEx.Paths.ConfigPath, LogFile), line + "\n"); }
            catch (Exception e) { Warn("could not write " + LogFile + ": " + e.Message); }
        }

        // Called as prefix on ZNet.RPC_PeerInfo. A player whose client never
        // said hello is refused with the game's version error.
        internal static bool Server_AllowPeerInfo(ZNet znet, ZRpc rpc)
        {
            // Everyone is let in unless this is a dedicated server with both the gate and
            // RequireMod switched on.
            if (Instance == null || !znet.IsServer() || !znet.IsDedicated()
                || !Instance._enabled.Value || !Instance._requireMod.Value) return true;
            // The table is keyed on the rpc and holds it weakly, so markers go away with closed
            // connections and need no cleanup.
            if (s_hello.TryGetValue(rpc, out _)) return true;
            Warn("refused " + HostOf(rpc) + ": joined without PribeLia " + PluginVersion + ".");
            rpc.Invoke("Error", new object[] { (int)ZNet.ConnectionStatus.ErrorVersion });
            return false;
        }

        private void Server_Report(ZRpc rpc, string what, string details)
        {
            string host = HostOf(rpc);
            // Any connected client can send "forget", and the details become the name handed to
            // the professions mod.
            if (what == "forget") ForgetProfessions(host, details);
            Note(Rules.LogSafe(host) + "|" + Rules.LogSafe(what) + "|" + Rules.LogSafe(details));
            LogLine(host, what, details);
        }

        // Calls the professions mod's own Forget, if that mod is there.
        private static void ForgetProfessions(string host, string name)
        {
            try
            {
                Type plugin = AccessTools.TypeByName("DraravoProfessions.Plugin");
                // Looked up only by name and signature, so there is no build-time dependency on
                // that mod.
                MethodInfo forget = plugin != null ? plugin.GetMethod("Forget",
                    BindingFlags.Public | BindingFlags.Static) : null;
                if (forget == null)
                {
                    Note("professions: Draravo Professions 0.5.15+ not found, " + Rules.LogSafe(name) + " keeps its record.");
                    return;
                }
                object removed = forget.Invoke(null, new object[] { host, name });
                Note("professions: " + Rules.LogSafe(name) + " (" + host + ") " +
                    (removed is bool && (bool)removed ? "record cleared." : "had no record."));
            }
            catch (Exception e) { Warn("professions: could not clear " + Rules.LogSafe(name) + ": " + e.Message); }
        }

        // ---------------------------------------------------------------
        // client
        // ---------------------------------------------------------------
        private static void Client_Settings(ZRpc rpc, string season, int cap, int nemesis)
        {
            // Only the current server's rpc may turn the gate on. A listen host never gates
            // itself.
            if (rpc != s_serverRpc || ZNet.instance == null || ZNet.instance.IsServer()) return;
            s_season = Rules.CleanSeason(season);
            s_cap = Mathf.Clamp(cap, 0, 100);
            s_nemesis = Mathf.Clamp(nemesis, 0, 100000);
            s_active = true;
            // Clearing s_checked makes Update look at the character again under the new season.
            s_checked = false;
            Note("this server runs the season gate (season " + s_season + ", skill cap " + s_cap + ").");
        }

        private static void Client_Msg(ZRpc rpc, string text)
        {
            if (rpc != s_serverRpc) return;
            Note(text);
            if (Console.instance != null) Console.instance.Print("[gate] " + text);
        }

        private static void ClientSeasonCommand(Terminal.ConsoleEventArgs args)
        {
            string what = args.Length > 1 ? args[1].ToLowerInvariant() : "status";
            // On a server the command runs directly, without an admin check, because only the
            // server console reaches this branch.
            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                string cfg = Instance != null ? Rules.CleanSeason(Instance._seasonId.Value) : string.Empty;
                try { args.Context.AddString("[gate] " + (what == "arm" ? Season.Arm(cfg) : Season.Status(cfg))); }
                catch (Exception e) { args.Context.AddString("[gate] " + e.Message); }
                return;
            }
            if (s_serverRpc == null || !s_serverRpc.IsConnected())
            {
                args.Context.AddString("[gate] not connected to a gated server.");
                return;
            }
            s_serverRpc.Invoke("VG_Season", new object[] { what });
            args.Context.AddString("[gate] asked the server (" + what + ")...");
        }

        // true while the question is up; Player.TakeInput and InventoryGui.Show
        // consult this.
        internal static bool BlockInput() { return s_pending; }

        void Update()
        {
            if (!s_active || ZNet.instance == null || ZNet.instance.IsServer()) return;
            Player p = Player.m_localPlayer;
            if (p == null) return;
            try
            {
                if (s_pending)
                {
                    // an unanswered question is declined, so the player cannot
                    // be left standing in the world forever
                    if (Time.unscaledTime - s_pendingSince > AnswerSeconds) Decline("no answer");
                    return;
                }
                if (s_checked) return;
                // Set before any check, so a character is examined once per season setting, even
                // if an exception follows.
                s_checked = true;

                string already;
                // The marker holds the exact season label the client cleaned, so a different label
                // makes the character go through the gate again.
                if (p.m_customData.TryGetValue(Rules.MarkerKey, out already) && already == s_season)
                {
                    Report("returning", p.GetPlayerName());
                    return;
                }

                float skillPoints = 0f;
                foreach (Skills.Skill sk in p.GetSkills().GetSkillList()) skillPoints += sk.m_level;
                // This throws when the field is missing, and the catch below then declines rather
                // than guessing.
                int stations = ((System.Collections.ICollection)Need(p, "m_knownStations")).Count;

                // A brand-new character is reset without being asked. The reset also gives default
                // items and sets the marker.
                if (Rules.LooksNew(skillPoints, stations))
                {
                    // a character the world has never seen owes nothing
                    Apply(p, "new character");
                    return;
                }

                // every list the game could have changed must be there before
                // anything is removed
                foreach (string f in s_clearFields) Need(p, f);

                // Input is not blocked until this point. If no popup can be shown, the catch logs
                // the player out instead.
                if (!UnifiedPopup.IsAvailable())
                    throw new InvalidOperationException("the game's question window is not available");

                // From here until the answer arrives, TakeInput and InventoryGui.Show are refused
                // through BlockInput.
                s_pending = true;
                s_pendingSince = Time.unscaledTime;
                PopupBase popup = new YesNoPopup("Draravo season gate",
                    "This character has not entered Draravo season " + s_season + " yet.\n\n" +
                    "If you continue, it is changed for good, on this PC and in every world:\n" +
                    "- everything it carries and wears is removed\n" +
                    "- all recipes, build pieces and other unlocks are forgotten\n" +
                    "- skills above " + s_cap + " are lowered to " + s_cap + "\n" +
                    "- its professions and its Nemesis record on this server start over\n\n" +
                    "This cannot be undone. To keep this character as it is, choose No and join with a new or copied character.\n\n" +
                    "Enter the season with this character?",
                    () => { UnifiedPopup.Pop(); Accept(); },
                    () => { UnifiedPopup.Pop(); Decline("chose No"); },
                    false, false);
                UnifiedPopup.Push(popup);
            }
            catch (Exception e)
            {
                Logger.LogError(PluginName + ": gate check failed, nothing was changed, leaving the server: " + e);
                Decline("gate error: " + e.GetType().Name);
            }
        }

        private static void Accept()
        {
            s_pending = false;
            Player p = Player.m_localPlayer;
            // s_active is false after a decline or a disconnect, and then a late Yes does nothing.
            if (p == null || !s_active) return; // left the world while the window was up
            try { Apply(p, "existing character"); }
            catch (Exception e) { if (Instance != null) Instance.Logger.LogError(PluginName + ": reset failed part way: " + e); }
        }

        private static void Decline(string why)
        {
            s_pending = false;
            // Turning the gate off stops Update from asking again before the logout finishes.
            s_active = false; // this world has no gate for this character any more
            Report("declined", why);
            try { if (UnifiedPopup.IsVisible()) UnifiedPopup.Pop(); }
            catch { }
            // Logout runs after the report has been sent, so the server logs the decline while the
            // connection is still open.
            if (Game.instance != null) Game.instance.Logout(true, true);
        }

        private static void Report(string what, string details)
        {
            // Reports go out on a best-effort basis. On a lost connection the event is simply not
            // logged on the server.
            try { if (s_serverRpc != null && s_serverRpc.IsConnected()) s_serverRpc.Invoke("VG_Report", new object[] { what, details }); }
            catch { }
        }

        // the fields the reset works on must exist in this game build and be
        // clearable
        private static object Need(Player p, string field)
        {
            FieldInfo f = AccessTools.Field(typeof(Player), field);
            object v = f != null ? f.GetValue(p) : null;
            // This throws unless the field exists, is not null and has a public Clear() that takes
            // no arguments.
            if (v == null || v.GetType().GetMethod("Clear", Type.EmptyTypes) == null)
                throw new MissingFieldException("Player." + field);
            return v;
        }

        private static void Apply(Player p, string kind)
        {
            var lists = new List<object>();
            // Every field is checked before anything is removed, so a missing field throws while
            // the character is still untouched.
            foreach (string f in s_clearFields) lists.Add(Need(p, f));
            List<Skills.Skill> skills = p.GetSkills().GetSkillList();

            // The count is taken before removal, and it counts stacks, not single items.
            int items = p.GetInventory().GetAllItems().Count;
            p.UnequipAllItems();
            p.GetInventory().RemoveAll();
            // Clear is looked up on the runtime type, so this works for hash sets, lists and
            // dictionaries alike.
            foreach (object l in lists) l.GetType().GetMethod("Clear", Type.EmptyTypes).Invoke(l, null);
            p.SetGuardianPower(string.Empty);
            p.m_guardianPowerCooldown = 0f;
            p.ClearFood();

            int capped = 0;
            foreach (Skills.Skill sk in skills)
            {
                float to;
                if (!Rules.Cap(sk.m_level, s_cap, out to)) continue;
                sk.m_level = to;
                // The accumulator is zeroed only for skills that were lowered, so progress toward
                // the next level is dropped only there.
                sk.m_accumulator = 0f;
                capped++;
            }

            string nemesis = ResetNemesis(p);
            // Default items are given after RemoveAll, so the character is never left with none.
            p.GiveDefaultItems();
            // The marker is written last. If an earlier step throws, the character is asked again
            // on its next join.
            p.m_customData[Rules.MarkerKey] = s_season;

            p.Message(MessageHud.MessageType.Center, "You enter Draravo season " + s_season + " with empty hands.");
            Note("gate applied (" + kind + "): " + items + " item stacks removed, " + capped + " skills lowered to " + s_cap + ", " + nemesis + ".");
            Report("reset", p.GetPlayerName() + ", " + kind + ", " + items + " item stacks removed, " +
                capped + " skills lowered to " + s_cap + ", " + nemesis);
            // The server uses "forget" to clear the professions record for this host and name.
            Report("forget", p.GetPlayerName());
        }

        // ----- Star Level System Nemesis -----
        // The score lives in a static field of that mod and on the player's ZDO,
        // and its history in the player's custom data. All three are set back.
        // If that mod is absent only the keys are touched; a failure is logged
        // and the rest of the reset still applies.
        private static string ResetNemesis(Player p)
        {
            try
            {
                // The history is dropped before the score is set, so nothing from the earlier
                // record is left attached to the new score.
                bool hadData = p.m_customData.Remove(NemesisDataKey);
                ZNetView view = p.GetComponent<ZNetView>();
                ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
                // Stored as a float, the same type as s_nemesis.
                if (zdo != null) zdo.Set(NemesisScoreKey, s_nemesis);

                Type nem = AccessTools.TypeByName("StarLevelSystem.modules.NemesisSystem.NemesisSystem");
                if (nem != null)
                {
                    FieldInfo score = AccessTools.Field(nem, "PlayerScore");
                    if (score != null)
                    {
                        Type scoreType = AccessTools.TypeByName("StarLevelSystem.common.DataObjects+ScoreData");
                        // The static score object is replaced with a fresh default instance, or
                        // with null if that type cannot be found.
                        score.SetValue(null, scoreType != null ? Activator.CreateInstance(scoreType) : null);
                    }
                    FieldInfo cached = AccessTools.Field(nem, "CachedPlayerScore");
                    // Only written when the field really is a float, so SetValue cannot fail on a
                    // type mismatch.
                    if (cached != null && cached.FieldType == typeof(float)) cached.SetValue(null, s_nemesis);
                }
                return "nemesis score set to " + s_nemesis + (hadData ? " (history cleared)" : "");
            }
            catch (Exception e)
            {
                Warn("nemesis reset: " + e.Message);
                return "nemesis reset failed";
            }
        }
    }

    [HarmonyPatch]
    internal static class Patches
    {
        [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
        [HarmonyPostfix]
        private static void ZNet_OnNewConnection(ZNet __instance, ZNetPeer peer)
        {
            try { Plugin.OnNewConnection(__instance, peer); }
            catch (Exception e) { Plugin.Warn("connection hook failed: " + e.Message); }
        }

        // ZNet.RPC_PeerInfo, not a connection hook, because the peer at
        // OnNewConnection time has sent nothing yet. Runs first so the refusal
        // comes before the game handles the join.
        [HarmonyPatch(typeof(ZNet), "RPC_PeerInfo")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static bool ZNet_RPC_PeerInfo(ZNet __instance, ZRpc rpc)
        {
            try { return Plugin.Server_AllowPeerInfo(__instance, rpc); }
            catch (Exception e) { Plugin.Warn("join check failed, player let in: " + e.Message); return true; }
        }

        [HarmonyPatch(typeof(ZNet), "OnDestroy")]
        [HarmonyPostfix]
        private static void ZNet_OnDestroy() { Plugin.OnZNetGone(); }

        [HarmonyPatch(typeof(Player), "TakeInput")]
        [HarmonyPostfix]
        private static void Player_TakeInput(ref bool __result) { if (Plugin.BlockInput()) __result = false; }

        [HarmonyPatch(typeof(InventoryGui), "Show")]
        [HarmonyPrefix]
        private static bool InventoryGui_Show() { return !Plugin.BlockInput(); }
    }
}
