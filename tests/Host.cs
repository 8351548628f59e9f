using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using LethalConfig;
using LethalLevelLoader;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;
using UniversalMoonCostConfig;
using Xunit;

// The plug-in keeps its state in statics, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UniversalMoonCostConfig.Tests
{
    // Another mod whose config prices some moons, and holds settings that must not count as prices.
    [BepInPlugin("tests.othermod", "Other Mod", "1.0.0")]
    public sealed class OtherMod : BaseUnityPlugin
    {
        private void Awake()
        {
            Config.Bind("General", "Enabled", true, "");
            Config.Bind("Moons", "Dunes Price", 400, "");
            Config.Bind("Moons", "Ember Cost", 1.5f, "");
            Config.Bind("Ridge", "Price", 5, "");
            Config.Bind("Moons", "Valerie Cost", 5, "");
            Config.Bind("Weather", "Pike", 5, "");
            Config.Bind("Moons", "Moss Price", "5", "");
        }
    }

    // The host's part: every plug-in is loaded once, before the first round, since the plug-in
    // caches what it finds of other mods on its first discovery.
    internal static class Host
    {
        public const string MessageName = "gardero.UniversalMoonCostConfig.Prices";

        static Host()
        {
            Paths.ConfigPath = Directory.CreateTempSubdirectory("umcc").FullName;
            // A user's edits, made before the game starts.
            File.WriteAllText(Path.Combine(Paths.ConfigPath, Plugin.Guid + ".cfg"),
                "[Experimentation]\nPrice = 123\n\n[Experimentation (1)]\nPrice = 456\n\n[Marsh]\nPrice = 250\n");
            Chainloader.Load(typeof(LethalLevelLoaderPlugin), typeof(LethalConfigPlugin), typeof(OtherMod), typeof(Plugin));
            LethalLevelLoader.Tools.ConfigLoader.configFile.Bind("Custom Level: Vow", "Route Price", 700, "");
            LethalLevelLoader.Tools.ConfigLoader.configFile.Bind("Custom Level: Ashfall", "Route Price", 700, "");
        }

        // A round's scene whose terminal has a route page for each level; returns the pages.
        public static TerminalNode[] Round(params (string Name, int Price)[] levels)
        {
            NetworkManager.Singleton?.Shutdown();
            NetworkManager.Singleton = null;
            SceneManager.LoadScene("Round");
            StartOfRound.Instance = new GameObject("StartOfRound").AddComponent<StartOfRound>();
            StartOfRound.Instance.levels = new SelectableLevel[levels.Length];
            var pages = new TerminalNode[levels.Length];
            var route = new TerminalKeyword { compatibleNouns = new CompatibleNoun[levels.Length] };
            for (int i = 0; i < levels.Length; i++)
            {
                StartOfRound.Instance.levels[i] = new SelectableLevel { PlanetName = levels[i].Name };
                var confirm = new TerminalNode { buyRerouteToMoon = i, itemCost = levels[i].Price };
                pages[i] = new TerminalNode { buyRerouteToMoon = -2, itemCost = levels[i].Price, terminalOptions = new[] { new CompatibleNoun { result = confirm } } };
                route.compatibleNouns[i] = new CompatibleNoun { result = pages[i] };
            }
            new GameObject("Terminal").AddComponent<Terminal>().terminalNodes = new TerminalNodesList { allKeywords = new[] { route } };
            return pages;
        }

        public static void Frames(float seconds)
        {
            for (float t = 0; t < seconds; t += 0.1f) Frame.Step(0.1f);
        }

        public static void Send(NetworkManager from, string text)
        {
            using (var writer = new FastBufferWriter(FastBufferWriter.GetWriteSize(text), Allocator.Temp))
            {
                writer.WriteValueSafe(text);
                from.CustomMessagingManager.SendNamedMessageToAll(MessageName, writer, NetworkDelivery.Reliable);
            }
            Frames(0.5f);
        }
    }
}
