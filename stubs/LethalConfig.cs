// Stand-in for LethalConfig, a menu mod: the plug-in, and a menu that is only a list of the
// fields mods add to it (LethalConfigManager.Items, for the host).
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using LethalConfig.ConfigItems;
using LethalConfig.ConfigItems.Options;

namespace LethalConfig
{
    [BepInPlugin("ainavt.lc.lethalconfig", "LethalConfig", "1.0.0")]
    public sealed class LethalConfigPlugin : BaseUnityPlugin { }

    public static class LethalConfigManager
    {
        public static List<IntInputFieldConfigItem> Items { get; } = new List<IntInputFieldConfigItem>();

        /// <summary>
        /// This stub accepts only the int field type and just lists the item; LethalConfig takes
        /// any config item and shows it in its in-game menu.
        /// </summary>
        public static void AddConfigItem(IntInputFieldConfigItem item) { Items.Add(item); }
    }
}

namespace LethalConfig.ConfigItems
{
    public sealed class IntInputFieldConfigItem
    {
        public IntInputFieldConfigItem(ConfigEntry<int> configEntry, IntInputFieldOptions options) { Entry = configEntry; Options = options; }
        public ConfigEntry<int> Entry { get; }
        public IntInputFieldOptions Options { get; }
    }
}

namespace LethalConfig.ConfigItems.Options
{
    public sealed class IntInputFieldOptions
    {
        public bool RequiresRestart { get; set; } = true;
        public int Min { get; set; }
        public int Max { get; set; } = 100;
        public Func<CanModifyResult> CanModifyCallback { get; set; }
    }

    public sealed class CanModifyResult
    {
        private CanModifyResult(bool result, string reason) { Result = result; Reason = reason; }
        public bool Result { get; }
        public string Reason { get; }
        public static CanModifyResult True() { return new CanModifyResult(true, null); }
        public static CanModifyResult False(string reason) { return new CanModifyResult(false, reason); }
    }
}
