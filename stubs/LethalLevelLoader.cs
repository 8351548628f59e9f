// Stand-in for LethalLevelLoader, a level-loading mod: the plug-in, its list of the levels it
// added, and its level config, which the host fills as that mod would.
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;

namespace LethalLevelLoader
{
    [BepInPlugin("imabatby.lethallevelloader", "LethalLevelLoader", "1.0.0")]
    public sealed class LethalLevelLoaderPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            Tools.ConfigLoader.configFile = new ConfigFile(Path.Combine(Paths.ConfigPath, "LethalLevelLoader.cfg"));
        }
    }

    public static class PatchedContent
    {
        public static List<ExtendedLevel> ExtendedLevels { get; } = new List<ExtendedLevel>();
    }

    public sealed class ExtendedLevel
    {
        public SelectableLevel SelectableLevel { get; set; }
        public int RoutePrice { get; set; }
    }
}

namespace LethalLevelLoader.Tools
{
    public static class ConfigLoader
    {
        public static ConfigFile configFile;
    }
}
