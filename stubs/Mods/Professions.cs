// Stand-in for the mod Draravo Professions: each player's professions, one record a line
// (host|character name|profession) in professions.txt beside the config.
using System.IO;
using System.Linq;
using BepInEx;

namespace DraravoProfessions
{
    public class Plugin
    {
        // Removes the records of that character of that host; true if there were any.
        public static bool Forget(string host, string name)
        {
            string file = Path.Combine(Paths.ConfigPath, "professions.txt");
            if (!File.Exists(file)) return false;
            string[] records = File.ReadAllLines(file);
            string[] kept = records.Where(r => !r.StartsWith(host + "|" + name + "|")).ToArray();
            File.WriteAllLines(file, kept);
            return kept.Length < records.Length;
        }
    }
}
