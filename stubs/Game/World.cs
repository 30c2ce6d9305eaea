// Stand-in for the game's world, character and screen: global keys, the local player and its
// skills and inventory, the popup window, the inventory window and the console.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using UnityEngine;

public class ZoneSystem
{
    public static ZoneSystem instance;
    private readonly Dictionary<string, string> m_globalKeysValues = new Dictionary<string, string>();
    private readonly string m_file;

    // The world's keys, one "name value" a line in the world file.
    public ZoneSystem(string file)
    {
        instance = this;
        m_file = file;
        if (File.Exists(file)) foreach (string line in File.ReadAllLines(file)) Set(line);
    }

    // "name value", the way the console takes it
    public void SetGlobalKey(string name)
    {
        Set(name);
        // Each key is written to the world file as soon as it is set, whereas the game keeps
        // global keys with the world and writes them when the world is saved.
        File.WriteAllLines(m_file, m_globalKeysValues.Select(kv => (kv.Key + " " + kv.Value).Trim()));
    }

    private void Set(string nameAndValue)
    {
        string[] parts = nameAndValue.Trim().Split(' ', 2);
        if (parts[0].Length > 0) m_globalKeysValues[parts[0].ToLowerInvariant()] = parts.Length > 1 ? parts[1].Trim() : string.Empty;
    }
}

public class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public class Character : MonoBehaviour
{
    /// <summary>
    /// Prints [type] text to standard output instead of showing it on the HUD, and the tests look
    /// for these lines in the printed output.
    /// </summary>
    public void Message(MessageHud.MessageType type, string msg) { System.Console.WriteLine("[" + type + "] " + msg); }
}

public class Skills : List<Skills.Skill>
{
    public class Skill
    {
        public string m_name;
        public float m_level;
        public float m_accumulator;
    }

    public List<Skill> GetSkillList() { return this; }
}

public class Inventory : List<string>
{
    public List<string> GetAllItems() { return this; }
    public void RemoveAll() { Clear(); }
}

public class ZDO
{
    public readonly Dictionary<string, float> m_floats = new Dictionary<string, float>();
    public void Set(string name, float value) { m_floats[name] = value; }
}

public class ZNetView : MonoBehaviour
{
    private readonly ZDO m_zdo = new ZDO();
    /// <summary>
    /// Always true here, since m_zdo is set when the view is created; in the game, a view without a
    /// ZDO is not valid.
    /// </summary>
    public bool IsValid() { return m_zdo != null; }
    public ZDO GetZDO() { return m_zdo; }
}

// The local character, read from its JSON file and saved there on logout.
public class Player : Character
{
    public static Player m_localPlayer;
    private static readonly string[] s_defaultItems = { "Torch" };
    private static readonly JsonSerializerOptions s_json = new JsonSerializerOptions { IncludeFields = true, WriteIndented = true };

    public string m_name = "Newcomer";
    public Skills m_skills = new Skills();
    public Inventory m_inventory = new Inventory();
    public List<string> m_equipped = new List<string>();
    public HashSet<string> m_knownRecipes = new HashSet<string>();
    public Dictionary<string, int> m_knownStations = new Dictionary<string, int>();
    public HashSet<string> m_knownMaterial = new HashSet<string>();
    public HashSet<string> m_trophies = new HashSet<string>();
    public HashSet<string> m_uniques = new HashSet<string>();
    public HashSet<string> m_knownBiome = new HashSet<string>();
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public string m_guardianPower = string.Empty;
    public float m_guardianPowerCooldown;
    public List<string> m_foods = new List<string>();

    public static Player Load(string file)
    {
        return File.Exists(file) ? JsonSerializer.Deserialize<Player>(File.ReadAllText(file), s_json) : new Player();
    }

    public void Save(string file) { File.WriteAllText(file, JsonSerializer.Serialize(this, s_json)); }

    public string GetPlayerName() { return m_name; }
    public Skills GetSkills() { return m_skills; }
    public Inventory GetInventory() { return m_inventory; }
    public void UnequipAllItems() { m_equipped.Clear(); }
    public void SetGuardianPower(string name) { m_guardianPower = name; }
    public void ClearFood() { m_foods.Clear(); }
    public void GiveDefaultItems() { m_inventory.AddRange(s_defaultItems); }

    // Nothing of the stand-in's keeps the character from moving.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput() { return true; }
}

public class PopupBase
{
    public string m_header, m_text;
}

public class YesNoPopup : PopupBase
{
    internal readonly Action m_yes, m_no;

    public YesNoPopup(string header, string text, Action yesCallback, Action noCallback, bool localizeText, bool localizeHeader)
    {
        m_header = header;
        m_text = text;
        m_yes = yesCallback;
        m_no = noCallback;
    }
}

// The popup window: questions are printed, and a typed yes or no presses that button of the top one.
public static class UnifiedPopup
{
    private static readonly List<PopupBase> s_popups = new List<PopupBase>();

    public static bool IsAvailable() { return true; }
    public static bool IsVisible() { return s_popups.Count > 0; }

    public static void Push(PopupBase popup)
    {
        s_popups.Add(popup);
        System.Console.WriteLine("== " + popup.m_header + " ==\n" + popup.m_text + "\n(yes / no)");
    }

    public static void Pop() { if (s_popups.Count > 0) s_popups.RemoveAt(s_popups.Count - 1); }

    internal static void Press(bool yes)
    {
        if (s_popups.LastOrDefault() is YesNoPopup popup) (yes ? popup.m_yes : popup.m_no)();
        else System.Console.WriteLine("no question is up");
    }
}

public class InventoryGui : MonoBehaviour
{
    internal bool m_visible;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show()
    {
        m_visible = true;
        System.Console.WriteLine("inventory: " + string.Join(", ", Player.m_localPlayer?.GetInventory() ?? new Inventory()));
    }
}

// The console's command table, which typed lines run through.
public class Terminal
{
    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>(StringComparer.OrdinalIgnoreCase);

    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleCommand
    {
        private readonly ConsoleEvent m_action;

        public ConsoleCommand(string command, string description, ConsoleEvent action)
        {
            m_action = action;
            commands[command] = this;
        }

        internal void Run(ConsoleEventArgs args) { m_action(args); }
    }

    public class ConsoleEventArgs
    {
        private readonly string[] m_args;
        public readonly Terminal Context;
        public ConsoleEventArgs(string[] args, Terminal context) { m_args = args; Context = context; }
        public int Length { get { return m_args.Length; } }
        public string this[int i] { get { return m_args[i]; } }
    }

    public void AddString(string text) { System.Console.WriteLine(text); }

    internal void TryRunCommand(string line)
    {
        string[] args = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (commands.TryGetValue(args[0], out ConsoleCommand command)) command.Run(new ConsoleEventArgs(args, this));
        else AddString("unknown command " + args[0]);
    }
}

public class Console : Terminal
{
    public static Console instance;
    public Console() { instance = this; }
    public void Print(string text) { AddString(text); }
}
