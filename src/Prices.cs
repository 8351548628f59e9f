using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace UniversalMoonCostConfig
{
    // Each moon's price setting, and the terminal kept on the wanted price.
    internal static class Prices
    {
        private const string Setting = "Price";
        // How often the pages are checked for a price that something else changed.
        private const float CheckEvery = 1f;
        // Corrections before the plug-in stops fighting whatever keeps changing a price.
        private const int MaxCorrections = 3;

        // By Moon.Key; LethalConfigSupport gives each of these a field.
        public static readonly Dictionary<string, ConfigEntry<int>> Price = new Dictionary<string, ConfigEntry<int>>(StringComparer.OrdinalIgnoreCase);

        private static bool _dirty;
        private static float _nextCheck;

        public static void MarkDirty() { _dirty = true; }

        public static void Bind(ConfigFile cfg, List<Moon> moons)
        {
            foreach (var m in moons)
            {
                // Bound on an earlier discovery: the entry and its change handler are kept.
                if (Price.ContainsKey(m.Key)) continue;
                // The default changes nothing: the price first seen, or -1 where another mod sets it.
                var description = m.SetElsewhere != null
                    ? $"Route price of {m.Display} (originally {m.Original}). Also set in {m.SetElsewhere}; -1 leaves it to that mod."
                    : $"Route price of {m.Display} (originally {m.Original}). -1 leaves it alone.";
                var entry = cfg.Bind(m.Key, Setting, m.SetElsewhere != null ? -1 : m.Original, description);
                // LethalConfig changes the value while the game runs.
                entry.SettingChanged += (s, e) => MarkDirty();
                Price[m.Key] = entry;
            }
        }

        // This player's own prices for the moons of this round, which the host sends to the others.
        public static Dictionary<string, int> Wanted()
        {
            var wanted = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var m in Moons.All)
                if (Price.TryGetValue(m.Key, out var entry) && entry.Value != -1) wanted[m.Key] = entry.Value;
            return wanted;
        }

        public static void Update()
        {
            if (!Moons.Ready) return;
            bool check = Time.realtimeSinceStartup >= _nextCheck;
            if (check) _nextCheck = Time.realtimeSinceStartup + CheckEvery;
            var host = Net.HostPrices;
            foreach (var m in Moons.All)
            {
                // A connected host's prices win; a moon the host left out is left alone.
                int want = -1;
                if (host != null) { if (!host.TryGetValue(m.Key, out want)) want = -1; }
                else if (Price.TryGetValue(m.Key, out var own)) want = own.Value;
                if (want == -1)
                {
                    if (m.Applied != null) { Moons.SetPrice(m, m.Original); m.Applied = null; }
                    continue;
                }
                // Compared as SetPrice writes it.
                want = Mathf.Clamp(want, 0, 1000000);
                if (m.Applied != want) { m.Corrections = 0; m.GaveUp = false; }
                else if (m.GaveUp) continue;

                if (_dirty || m.Applied != want)
                {
                    if (Moons.SetPrice(m, want)) m.Applied = want;
                }
                else if (check && m.Current != m.Applied)
                {
                    if (++m.Corrections > MaxCorrections)
                    {
                        m.GaveUp = true;
                        Plugin.Log.LogWarning($"Something else keeps changing the price of {m.Key}; leaving it alone.");
                    }
                    else Moons.SetPrice(m, want);
                }
            }
            _dirty = false;
        }

        public static string Summary()
        {
            var elsewhere = new List<string>();
            foreach (var m in Moons.All)
                if (m.SetElsewhere != null) elsewhere.Add(m.Key + " in " + m.SetElsewhere.Short);
            return $"Found {Moons.All.Count} moons." + (elsewhere.Count > 0 ? " Left alone, as set elsewhere: " + string.Join(", ", elsewhere) + "." : "");
        }
    }
}
