/*
 * Builds the moon list from the terminal's route pages and writes prices back to them. Discover
 * walks every terminal keyword's nouns to find route nodes (buyRerouteToMoon -2) and the confirm
 * nodes they lead to, keyed by level index. It then makes one Moon per level, with a unique config
 * key, and sorts the list by key. The first price seen for each key is kept in OriginalByKey
 * across Reset and Discover. SetPrice clamps the price and writes it to LethalLevelLoader's
 * RoutePrice when that was resolved, and to both terminal nodes.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using BepInEx.Bootstrap;
using UnityEngine;

namespace UniversalMoonCostConfig
{
    /// <summary>
    /// One per level reachable from a route page. Discover fills in the identity fields; the rest
    /// start at their defaults.
    /// </summary>
    internal sealed class Moon
    {
        public string Key;                 // the config-file section (prefix stripped)  -  what players see and edit
        public string Display;             // what the terminal calls it ("41 Experimentation")
        /// <summary>
        /// Taken from StartOfRound.levels at the index named by the confirm node.
        /// </summary>
        public SelectableLevel Level;
        public TerminalNode Route;         // the route page with itemCost  -  the one that's displayed
        public TerminalNode Confirm;       // the confirm node the route page leads to
        public object Extended;            // LethalLevelLoader's ExtendedLevel, if this is an LLL moon
        /// <summary>
        /// Never negative, because Discover clamps it with Math.Max.
        /// </summary>
        public int Original;               // cost when first seen

        public Elsewhere.Where SetElsewhere; // another mod also sets this moon's price, so we leave it alone.
        public int? Applied;               // what we last wrote (null = never - we leave whatever is there)
        public int Corrections;
        public bool GaveUp;

        /// <summary>
        /// Reads the live terminal cost, falling back to Original when there is no route node.
        /// </summary>
        public int Current { get { return Route != null ? Route.itemCost : Original; } }
    }

    internal static class Moons
    {
        public static readonly List<Moon> All = new List<Moon>();
        public static bool Ready { get; private set; }
        /// <summary>
        /// Case-insensitive and never cleared, so it outlives Reset.
        /// </summary>
        private static readonly Dictionary<string, int> OriginalByKey = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        public static void Reset()
        {
            All.Clear();
            // OriginalByKey is kept, so rediscovery after a scene change still reports the game's
            // own price and not one this mod wrote.
            Ready = false;
        }

        public static bool Discover()
        {
            var sor = StartOfRound.Instance;
            var terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
            // Returns false while the round or the terminal isn't loaded yet; Runner tries again
            // later.
            if (sor == null || sor.levels == null || terminal == null || terminal.terminalNodes == null) return false;
            
            // Each moon has a route page (buyRerouteToMoon -2) that carries the price, whose options lead to the
            // confirm node naming the level it goes to.
            var info = new Dictionary<int, (TerminalNode route, TerminalNode confirm)>();
            foreach (var k in terminal.terminalNodes.allKeywords ?? System.Array.Empty<TerminalKeyword>())
            {
                if (k == null || k.compatibleNouns == null) continue;
                foreach (var target in k.compatibleNouns)
                {
                    var route = target?.result;
                    if (route == null || route.buyRerouteToMoon != -2 || route.terminalOptions == null) continue;
                    foreach (var item in route.terminalOptions)
                    {
                        var confirm = item?.result;
                        if (confirm == null) continue;
                        // The first route found for a level index wins, and indices outside the
                        // levels array are skipped.
                        if (confirm.buyRerouteToMoon >= 0 && confirm.buyRerouteToMoon < sor.levels.Length && !info.ContainsKey(confirm.buyRerouteToMoon))
                            info[confirm.buyRerouteToMoon] = (route, confirm);
                    }
                }
            }

            All.Clear();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in info)
            {
                var level = sor.levels[pair.Key];
                if (level == null) continue;
                var key = ConfigKey(level.PlanetName);
                // A name made only of characters that ConfigKey strips gives an empty key, and
                // that level is skipped.
                if (key.Length == 0) continue;
                // A repeated key gets its level index, so a second "Titan" at index 12 becomes
                // "Titan (12)". Which one is renamed depends on dictionary order.
                if (!seen.Add(key)) { key += " (" + pair.Key + ")"; seen.Add(key); }

                var m = new Moon
                {
                    Key = key,
                    Display = level.PlanetName,
                    Level = level,
                    Route = pair.Value.route,
                    Confirm = pair.Value.confirm,
                    Extended = FindExtendedLevel(level)
                };
                // the price first seen, kept per moon name so a later discovery doesn't take one this mod already set
                if (!OriginalByKey.TryGetValue(key, out m.Original))
                    OriginalByKey[key] = (m.Original = Math.Max(0, m.Route.itemCost));
                All.Add(m);
            }
            // Sorting gives a stable order for config and UI regardless of the level indices.
            All.Sort((a, b) => string.Compare(a.Key, b.Key, StringComparison.OrdinalIgnoreCase));
            Ready = All.Count > 0;
            return Ready;
        }

        // The config key drops the leading number ("41 Experimentation" becomes "Experimentation") and the
        // characters that can't go into a config section name.
        public static string ConfigKey(string planetName)
        {
            var s = (planetName ?? "").Trim();
            int sp = s.IndexOf(' ');
            // "41 Experimentation" becomes "Experimentation"; "Gordion" has no leading digit and
            // is kept whole.
            if (sp > 0 && char.IsDigit(s[0])) s = s.Substring(sp + 1).Trim();
            var sb = new StringBuilder(s.Length);
            foreach (var ch in s)
            {
                switch (ch)
                {
                    // These would break a BepInEx section header or key line, so they are dropped.
                    case '=': case '[': case ']': case '\n': case '\r': case '\t': case '\\': case '"': case '\'': case '\u200B':
                        continue;
                }
                sb.Append(ch);
            }
            return sb.ToString().Trim();
        }

        public static bool SetPrice(Moon m, int price)
        {
            // For example, -5 becomes 0 and 2,000,000 becomes 1,000,000.
            price = Mathf.Clamp(price, 0, 1000000);
            try
            {
                // The ExtendedLevel is written first; m.Extended is only non-null when all three
                // reflection members were found.
                if (m.Extended != null && _lllRoutePrice != null && _lllRoutePrice.CanWrite)
                    _lllRoutePrice.SetValue(m.Extended, price);
                if (m.Route != null) m.Route.itemCost = price;
                if (m.Confirm != null) m.Confirm.itemCost = price;
                // Returns true even when there was nothing to write to; false only when a write
                // throws.
                return true;
            }
            catch (Exception ex) { DiagnosticsTelemetry.Errors++; Plugin.Log.LogWarning("Couldn't set the price of " + m.Key + ": " + ex.Message); return false; }
        }

        private static PropertyInfo _lllRoutePrice;
        private static bool _lllTried;
        private static System.Collections.IList _lllLevels;
        private static PropertyInfo _lllSelectable;
        private static object FindExtendedLevel(SelectableLevel level)
        {
            // The reflection lookup runs once; its result is reused for every later moon and
            // discovery.
            if (!_lllTried) {
                _lllTried = true;
                try {
                    if (Chainloader.PluginInfos.TryGetValue("imabatby.lethallevelloader", out var info) && info.Instance != null) {
                        var asm = info.Instance.GetType().Assembly;
                        var pc = asm.GetType("LethalLevelLoader.PatchedContent");
                        var el = asm.GetType("LethalLevelLoader.ExtendedLevel");
                        _lllLevels = pc?.GetProperty("ExtendedLevels", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)?.GetValue(null) as System.Collections.IList;
                        _lllSelectable = el?.GetProperty("SelectableLevel", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                        _lllRoutePrice = el?.GetProperty("RoutePrice", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                        // If any member is missing, the level list is cleared, so every moon gets
                        // a null Extended and only the terminal nodes are written.
                        if (_lllLevels == null || _lllSelectable == null || _lllRoutePrice == null)
                        {
                            _lllLevels = null;
                            Plugin.Log.LogInfo("LethalLevelLoader found, but not a version this mod understands. Prices are set on the terminal pages directly instead.");
                        }
                    }
                } catch { _lllLevels = null; }
            }
            if (_lllLevels == null) return null;
            try {
                // The comparison is by reference: the ExtendedLevel whose SelectableLevel is this
                // exact level object.
                foreach (var ext in _lllLevels)
                    if (ext != null && _lllSelectable.GetValue(ext) == level) return ext;
            } catch { }
            return null;
        }

    }
}
