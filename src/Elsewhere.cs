/*
 * Works out, per moon, whether another mod's config also sets its price, and stores the first
 * place found in Moon.SetElsewhere. Check gathers every other loaded plugin's ConfigFile once and
 * caches it, then tries FindLll before FindAnywhere for each moon. FindLll resolves
 * LethalLevelLoader's level config once, by reflection or else by reading its .cfg text, and looks
 * for a "Route Price" setting in a "Custom Level:" section ending in the moon's key. FindAnywhere
 * scans numeric entries whose section and key name the moon as a whole word next to a price word.
 * All matching ignores case and zero-width spaces.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;

namespace UniversalMoonCostConfig
{
    // Finds moons whose price another mod also sets, so we leave those alone instead of the two fighting over it.
    // LethalLevelLoader's level config is checked first, then every other mod's number settings that name the moon
    // together with a price word.
    internal static class Elsewhere
    {
        
        // where a setting was found: the config it lives in, its section and its name.
        internal sealed class Where
        {
            /// <summary>
            /// File is just the file name with no folder, as CollectConfigs takes it through
            /// Path.GetFileName; Mod is the plugin's display name.
            /// </summary>
            public string Mod, File, Section, Setting;
            public string Extra;  // a note about it, when it is worth one
            /// <summary>
            /// For example "LethalLevelLoader.cfg (Custom Level: Clover 81)".
            /// </summary>
            public string Short { get { return File + " (" + Section + ")"; } }

            public override string ToString()
            {
                // Extra is appended in brackets only when set, so results from FindAnywhere end at
                // the quoted setting name.
                return File + " -> [" + Section + "] -> \"" + Setting + "\"" + (Extra != null ? " (" + Extra + ")" : "");
            }
        }

        /// <summary>
        /// Used both to check whether LethalLevelLoader is loaded and to get its plugin instance.
        /// </summary>
        private const string LllGuid = "imabatby.lethallevelloader";

        /// <summary>
        /// Matched as case-insensitive substrings, so "Prices" or "RouteCost" also count as price
        /// words.
        /// </summary>
        private static readonly string[] PriceWords = { "price", "cost", "route" };

        // every other mod's config - in memory through each one's config object.

        private static List<(string Mod, string File, ConfigFile Cfg)> _files;

        
        // LethalLevelLoader's level config, found through reflection; failing that, its .cfg file read as text.

        private static ConfigFile _lllLevelConfig;
        /// <summary>
        /// Set on the first FindLll call that gets past the loaded check, so the reflection and the
        /// file read run at most once, even if both fail.
        /// </summary>
        private static bool _lllTried;
        private static string _lllFallbackText;

        public static void Check(List<Moon> moons)
        {
            // Later calls reuse this list, so the other mods' configs are gathered only once.
            if (_files == null) _files = CollectConfigs();
            foreach (var m in moons)
            {
                // Cleared first so that a lookup that throws leaves the moon counted as not set
                // elsewhere, not holding an earlier result.
                m.SetElsewhere = null;
                // A LethalLevelLoader match wins; the general scan only runs when FindLll returns
                // null.
                try { m.SetElsewhere = FindLll(m) ?? FindAnywhere(m); } catch { }
            }
        }

        private static List<(string Mod, string File, ConfigFile Cfg)> CollectConfigs()
        {
            var list = new List<(string, string, ConfigFile)>();
            foreach (var pair in Chainloader.PluginInfos)
            {
                var info = pair.Value;
                if (info == null || info.Instance == null) continue;
                // This mod's own price settings would otherwise match every moon, so its config is
                // left out.
                if (info.Metadata.GUID == Plugin.Guid) continue;
                // A plugin whose Config can't be read is dropped alone, without stopping the rest.
                try { list.Add((info.Metadata.Name, Path.GetFileName(info.Instance.Config.ConfigFilePath), info.Instance.Config)); }
                catch { }
            }
            return list;
        }

        private static Where FindLll(Moon m)
        {
            // Without LethalLevelLoader this returns at once and _lllTried stays false.
            if (!Chainloader.PluginInfos.ContainsKey(LllGuid)) return null;
            if (!_lllTried) {
                _lllTried = true;
                try {
                    var asm = Chainloader.PluginInfos[LllGuid].Instance.GetType().Assembly;
                    // Two type names are tried in turn, and the first static field of type
                    // ConfigFile found on that type is taken as the level config.
                    var type = asm.GetType("LethalLevelLoader.Tools.ConfigLoader") ?? asm.GetType("LethalLevelLoader.ConfigLoader");
                    foreach (var f in type?.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic) ?? System.Array.Empty<FieldInfo>())
                        if (f.FieldType == typeof(ConfigFile)) { _lllLevelConfig = f.GetValue(null) as ConfigFile; break; }
                } catch { }
                if (_lllLevelConfig == null) {
                    // Zero-width spaces are stripped so that section headers compare as plain
                    // text.
                    try { _lllFallbackText = File.ReadAllText(Path.Combine(Paths.ConfigPath, "LethalLevelLoader.cfg")).Replace("\u200B", ""); } catch { }
                }
            }

            // For example, the key "Experimentation" matches the section "Custom Level: 41
            // Experimentation", because the character before it is a space.
            var wanted = m.Key;
            if (_lllLevelConfig != null)
                foreach (var d in _lllLevelConfig.Keys) {
                    var section = Clean(d.Section);
                    if (section.StartsWith("Custom Level:", StringComparison.OrdinalIgnoreCase) && EndsWithName(section, wanted) && d.Key.IndexOf("Route Price", StringComparison.OrdinalIgnoreCase) >= 0)
                        return new Where { Mod = "LethalLevelLoader", File = "LethalLevelLoader.cfg", Section = section, Setting = d.Key, Extra = "only used when \"Enable Content Configuration\" in the same section is on" };
                }
            else if (_lllFallbackText != null) {
                string current = null;
                foreach (var raw in _lllFallbackText.Split('\n')) {
                    var l = raw.Trim();
                    // A header line switches the current section, and the brackets are trimmed
                    // off.
                    if (l.StartsWith("[")) { current = l.Trim('[', ']').Trim(); continue; }
                    // Lines outside a matching custom-level section, including those before the
                    // first header, are skipped.
                    if (current == null || !current.StartsWith("Custom Level:", StringComparison.OrdinalIgnoreCase) || !EndsWithName(current, wanted)) continue;
                    int eq = l.IndexOf('=');
                    // eq > 0 requires a non-empty name before '='.
                    if (eq > 0 && l.Substring(0, eq).IndexOf("Route Price", StringComparison.OrdinalIgnoreCase) >= 0)
                        return new Where { Mod = "LethalLevelLoader", File = "LethalLevelLoader.cfg", Section = current, Setting = l.Substring(0, eq).Trim(), Extra = "only used when \"Enable Content Configuration\" in the same section is on" };
                }
            }
            return null;
        }

        private static Where FindAnywhere(Moon m)
        {
            var word = m.Key;
            foreach (var (mod, file, cfg) in _files) {
                if (mod == "LethalLevelLoader") continue;            // its custom-level sections are handled by FindLll
                foreach (var d in cfg.Keys) {
                    // Only int and float entries count, so a bool or string setting naming the
                    // moon is ignored.
                    if (!(cfg[d] is ConfigEntry<int>) && !(cfg[d] is ConfigEntry<float>)) continue;
                    // For example, section "Moons" and key "Titan Price" give "Moons Titan Price",
                    // which matches "Titan" and the word "price".
                    var text = Clean(d.Section) + " " + d.Key;
                    if (!MentionsWord(text, word)) continue;
                    bool priceish = false;
                    foreach (var w in PriceWords)
                        if (text.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0) { priceish = true; break; }
                    if (!priceish) continue;
                    // The first hit wins, in the order the plugins and their keys are enumerated.
                    return new Where { Mod = mod, File = file, Section = Clean(d.Section), Setting = d.Key };
                }
            }
            return null;
        }

        /// <summary>
        /// Null becomes an empty string, so callers can use the result without checks.
        /// </summary>
        private static string Clean(string s) { return (s ?? "").Replace("\u200B", "").Trim(); }

        // the section is named for the moon: "Custom Level: Clover 81"
        private static bool EndsWithName(string section, string name)
        {
            if (!section.EndsWith(name, StringComparison.OrdinalIgnoreCase)) return false;
            // i is the index just before the name; for "Custom Level: Titan" and "tan", that is
            // 'i', a letter, so it is not a match.
            int i = section.Length - name.Length - 1;
            return i < 0 || !char.IsLetter(section[i]);   // not matching inside a longer name
        }

        // whole-word match, so one moon's name doesn't turn up inside another's.

        private static bool MentionsWord(string text, string word)
        {
            int i = 0;
            // After a failed match the search resumes at its end, so "Titan" is still found in
            // "Titanium Titan".
            while ((i = text.IndexOf(word, i, StringComparison.OrdinalIgnoreCase)) >= 0)
            {
                // A digit also blocks the match here, unlike in EndsWithName, which only checks
                // for letters.
                bool before = i == 0 || !char.IsLetterOrDigit(text[i - 1]);
                int end = i + word.Length;
                bool after = end >= text.Length || !char.IsLetterOrDigit(text[end]);
                if (before && after) return true;
                i = end;
            }
            return false;
        }


    }
}
