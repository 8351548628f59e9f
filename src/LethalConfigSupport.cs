using System.Collections.Generic;
using BepInEx.Configuration;
using LethalConfig;
using LethalConfig.ConfigItems;
using LethalConfig.ConfigItems.Options;

namespace UniversalMoonCostConfig
{
    // LethalConfig input fields for the moon prices.
    internal static class LethalConfigSupport
    {
        /// <summary>
        /// Keys already given a field, so a repeated discovery never adds a second field for the
        /// same moon.
        /// </summary>
        private static readonly HashSet<string> Added = new HashSet<string>();

        public static void AddMoons(List<Moon> moons)
        {
            foreach (var m in moons) {
                // A moon with no bound price entry gets no field.
                if (!Prices.Price.TryGetValue(m.Key, out ConfigEntry<int> price)) continue;
                if (!Added.Add("p:" + m.Key)) continue;
                // -1 means "leave this alone" and is only offered when the moon is already set elsewhere
                // (Elsewhere.cs); otherwise the field starts at 0.
                var opts = new IntInputFieldOptions { RequiresRestart = false, Min = m.SetElsewhere != null ? -1 : 0, Max = 1000000,
                    CanModifyCallback = HostOnly };
                // The 1000000 maximum matches the clamp in Moons.SetPrice and Net.OnPrices.
                LethalConfigManager.AddConfigItem(new IntInputFieldConfigItem(price, opts));
            }
        }

        // Prices are the host's: a client can't edit them here.
        private static CanModifyResult HostOnly()
        {
            return Net.IsClient ? CanModifyResult.False("Moon prices are set by the host.") : CanModifyResult.True();
        }
    }
}
